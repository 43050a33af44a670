/*
 * Drives the exchange station end to end, the way a player would. Each test's constructor spawns a
 * shop with seed 7 and points the highlighter at the station. Input is simulated by pressing and
 * releasing actions around engine frames. Select opens the gear window and picks a module.
 * Exchange then holds Interact past the hold time and runs engine time so the exchange can finish
 * or be cut short. Assertions read state that all steps share: the hover hint, the player's
 * currency, the captured log, the station's hint text, and its tray, LED and sound.
 */
using System.Linq;
using HarmonyLib;
using Horse.Floppy;
using Pigeon.Movement;
using Pigeon.UI;
using UnityEngine;
using Xunit;

namespace Floppy.Tests
{
    public class ExchangeTests : Host
    {
        readonly OuroObjective objective;
        /// <summary>
        /// These properties read the live singletons on every access, so each assertion sees the
        /// state after the latest frame.
        /// </summary>
        static UnityEngine.InputSystem.InputAction Interact => PlayerInput.Controls.Player.Interact;
        static int Currency => PlayerData.Instance.GetResource(GameStartup.Currency);
        static string Hint => HoverInfoDisplay.Instance.Text;

        public ExchangeTests()
        {
            objective = SpawnShop();
            LookAtStation();
        }

        /// <summary>
        /// Marking the station as selected and in range routes an Interact press to it without
        /// moving the player.
        /// </summary>
        internal static void LookAtStation()
        {
            Highlighter.Instance.SelectedTarget = Station; Highlighter.Instance.IsSelectedTargetInInteractRange = true;
        }

        internal static void Select(UpgradeInstance module)
        {
            // One frame of Interact on the station opens the gear window. The module is then
            // picked there, and a further frame lets the station take the selection.
            Interact.Press(); Engine.Frame(); Interact.Release();
            GameManager.Instance.GearWindow.Pick(module);
            Engine.Frame();
        }

        static void Cancel()
        {
            PlayerInput.Controls.Menu.Cancel.Press(); Engine.Frame(); PlayerInput.Controls.Menu.Cancel.Release();
        }

        internal static void Exchange(UpgradeInstance module, float seconds = 8)
        {
            Select(module);
            // The 0.7 second hold is longer than the 0.65 second hold the hint asks for, so the
            // hold completes. The extra seconds (default 8) let the exchange run; tests pass 1 or
            // 1.5 to stop partway.
            Interact.Press(); Engine.Run(.7F); Interact.Release();
            Engine.Run(seconds);
        }

        /// <summary>
        /// Takes the instance with the highest InstanceID over every upgrade of every collected
        /// gear, which is the latest one created if IDs only grow. It throws when no instance
        /// exists.
        /// </summary>
        static UpgradeInstance Newest => PlayerData.Instance.collectedGear.Values.SelectMany(g => g.Gear.Info.Upgrades.SelectMany(u => PlayerData.GetUpgradeInfo(g.Gear, u).Instances)).OrderBy(i => i.InstanceID).Last();

        [Fact]
        public void ExchangeSwapsTheModuleForASeededOneOfTheSameRarityAndGear()
        {
            var input = GameStartup.Give(GameStartup.Rifle, "Hot Barrel", true);
            // The expected result uses the shop seed 7 plus the instance's ID. For example, ID 3
            // gives seed 10, so the station must derive its roll the same way.
            var expected = ExchangeRules.Prepare(input, 7 + input.InstanceID).Upgrade;
            // With no target and one frame, the hover hint must clear to an empty string.
            Highlighter.Instance.SelectedTarget = null; Engine.Frame();
            Assert.Equal("", Hint);
            Highlighter.Instance.SelectedTarget = Station;

            Select(input);
            // The count is taken after selection, so the later check shows the exchange itself
            // reapplied gear exactly once.
            int reapplied = GearUtil.Reapplied;
            Assert.Contains("Hot Barrel", Hint);
            Assert.Contains("Attempts: 3/3", Hint);
            // Carriage returns are removed so the hint compares the same with either line ending.
            Assert.Contains("[E] Exchange\n[Esc] Cancel\nHold [E] 0.65s: 25 Ouro", Hint.Replace("\r", ""));
            Exchange(input);

            var received = Newest;
            Assert.False(input.IsCollected);
            Assert.Equal(expected, received.Upgrade);
            Assert.NotEqual(input.Upgrade, received.Upgrade);
            Assert.Equal(Rarity.Rare, received.Upgrade.Rarity);
            Assert.Same(GameStartup.Rifle, received.Gear);
            Assert.True(received.RemoveAfterMission);
            // The balance starts at 200, and the 25 Ouro cost shown in the hint leaves 175.
            Assert.Equal(175, Currency);
            Assert.Equal(reapplied + 1, GearUtil.Reapplied);
            Assert.Contains("Exchange before: input=" + input.InstanceID, Log);
            Assert.Contains("Exchange after: input=" + input.InstanceID, Log);
            Assert.Contains("Received: " + received.Upgrade.Name + ".", Log);
            Assert.Contains("Attempts: 2/3", Hint);
        }

        [Fact]
        public void CharacterModulesComeBackOnTheGlobalGearOrTheCharacterOnly()
        {
            var input = GameStartup.Give(GameStartup.Character, "Thick Skin", true);
            // Thirty seeds are rolled and reduced to their distinct gear/upgrade pairs. Only these
            // two pairs may ever appear for a character module.
            var drawn = Enumerable.Range(0, 30).Select(seed => ExchangeRules.Prepare(input, seed)).Select(o => o.Gear.Info.APIName + "/" + o.Upgrade.Name).Distinct().OrderBy(n => n);
            Assert.Equal(new[] { "Character/Light Step", "Global/Lucky Coin" }, drawn);
        }

        [Fact]
        public void ThreeExchangesExhaustTheVisit()
        {
            for (int i = 0; i < 3; i++) Exchange(GameStartup.Give(GameStartup.Rifle, "Quick Bolt", true));
            // After three exchanges the station powers down: the tray is at 0, the LED is black
            // and the last sound posted is the power-off event.
            Assert.Equal(0, TrayZ);
            Assert.Equal(Color.black, Led("PowerLED_Mesh"));
            Assert.Equal("Play_Floppy_power_off", AkUnitySoundEngine.Posted.Last().Event);
            Interact.Press(); Engine.Frame(); Interact.Release();
            Assert.False(PlayerInput.IsMenuEnabled);

            // Spawning the shop again with the same seed must not restore power or attempts.
            objective.SpawnShop_ClientRpc(7, true);
            Engine.Run(3);
            Assert.Equal(Color.black, Led("PowerLED_Mesh"));
            Assert.Equal("Attempts: 0/3", Station.HintText);
        }

        [Fact]
        public void HarmlessMistakesAreRefusedAndChangeNothing()
        {
            var permanent = GameStartup.Give(GameStartup.Rifle, "Hot Barrel", false);
            Select(permanent);
            Assert.Null(Station.SelectedModule);
            Assert.Contains("Only temporary Ouroboros modules are accepted.", Log);

            // For this module there is no other one of its rarity on the rifle, so the exchange is
            // refused.
            var lonely = GameStartup.Give(GameStartup.Rifle, "Sling", true);
            Exchange(lonely, 1);
            Assert.Contains("No other module of this rarity is available for this gear.", Log);
            Cancel();

            // Taking 190 from 200 leaves 10, below the 25 cost.
            PlayerData.Instance.AddResource(GameStartup.Currency, -190, false);
            var poor = GameStartup.Give(GameStartup.Rifle, "Quick Bolt", true);
            Exchange(poor, 1);
            Assert.Contains("Not enough currency for this exchange.", Log);
            Assert.True(permanent.IsCollected && lonely.IsCollected && poor.IsCollected);
            Assert.Equal(10, Currency);
            Assert.Equal("Attempts: 3/3", Station.HintText);
        }

        [Fact]
        public void FailedCommitReturnsModulePlacementsAndPayment()
        {
            var input = GameStartup.Give(GameStartup.Rifle, "Hot Barrel", true);
            input.Equip(GameStartup.Rifle, 1, 2, 1, true, false);
            var harmony = new Harmony("floppy.tests");
            // A Harmony prefix that returns false skips the original CollectInstance. The reward
            // is then not collected and the commit has to roll back.
            harmony.Patch(AccessTools.Method(typeof(PlayerData), nameof(PlayerData.CollectInstance)), new HarmonyMethod(typeof(ExchangeTests), nameof(Refuse)));
            // Unpatching in finally keeps the patch from leaking into later tests, even if the
            // exchange throws.
            try { Exchange(input); }
            finally { harmony.UnpatchAll("floppy.tests"); }

            sbyte x = 0, y = 0; byte rotation = 0;
            Assert.True(input.IsCollected);
            Assert.True(input.GetPosition(GameStartup.Rifle, ref x, ref y, ref rotation));
            Assert.Equal((1, 2, 1), (x, y, (int)rotation));
            Assert.Equal(200, Currency);
            // Newest is still the input, so no replacement instance was kept.
            Assert.Same(input, Newest);
            Assert.Contains("Exchange rolled back: System.InvalidOperationException: Reward not collected", Log);
            Assert.Contains("Exchange cancelled. Your module and payment were returned.", Log);
            Assert.Equal("Attempts: 3/3", Station.HintText);
            // The tray must be back at its rest depth, 0.7697, within three decimal places.
            Assert.Equal(.7697F, TrayZ, 3);
        }

        static bool Refuse() => false;

        [Fact]
        public void StageEndingDuringTheReadCancelsWithoutSpendingAnAttempt()
        {
            var input = GameStartup.Give(GameStartup.Rifle, "Hot Barrel", true);
            // Running only 1.5 seconds leaves the exchange in progress, so the stage can end
            // during the read.
            Exchange(input, 1.5F);
            objective.HasEnded = true;
            Engine.Run(5);
            Assert.Contains("Exchange cancelled: the stage has ended.", Log);
            Assert.True(input.IsCollected);
            Assert.Equal(200, Currency);
            Assert.Equal("Attempts: 3/3", Station.HintText);
        }

        [Fact]
        public void CancelDropsTheSelection()
        {
            var module = GameStartup.Give(GameStartup.Rifle, "Long Mag", true);
            Select(module);
            Assert.Same(module, Station.SelectedModule);
            Cancel();
            Assert.Null(Station.SelectedModule);
            Assert.DoesNotContain("Long Mag", Hint);

            // After a cancel, interacting again must still list the module. Closing the menu must
            // clear the static selection handler. A menu opened the normal way must not list it.
            Interact.Press(); Engine.Frame(); Interact.Release();
            Assert.Contains(module, GameManager.Instance.GearWindow.Listed);
            GameManager.Instance.CloseMenu();
            Assert.Null(OuroGearWindow.OnUpgradeSelected);
            GameManager.Instance.OpenMenu(true); Engine.Frame();
            Assert.DoesNotContain(module, GameManager.Instance.GearWindow.Listed);
        }
    }
}

/*
 * Validates and performs a module exchange, which trades a temporary mission module from the
 * inventory for a different random temporary module of the same rarity at a resource cost. Prepare
 * calls PlayerData.FindRandomUpgrade only so that it fills the game's static candidate buffers. It
 * then reads those buffers by reflection, filters and deduplicates them, and picks one entry with
 * a seeded random. Commit rechecks both modules, charges the cost, removes the input and collects
 * the reward. If any of those steps throws, Commit undoes them. Both Prepare and Commit recheck
 * CanSubmit, so an input that changed after it was chosen is rejected.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;

namespace Horse.Floppy
{
    internal static class ExchangeRules
    {
        /// <summary>
        /// Reflection handles to PlayerData buffers that FindRandomUpgrade fills. They are read
        /// with a null target, and if either is null, Prepare logs an error and gives up.
        /// </summary>
        private static readonly FieldInfo UpgradeBufferField =
            AccessTools.Field(typeof(PlayerData), "upgradeBuffer");
        private static readonly FieldInfo UpgradeDupeBufferField =
            AccessTools.Field(typeof(PlayerData), "upgradeDupeBuffer");

        /// <summary>
        /// Only a collected, non-skin module with RemoveAfterMission set passes. Otherwise reason
        /// holds the message to show. A null input or a null Upgrade gets the first message.
        /// </summary>
        internal static bool CanSubmit(UpgradeInstance input, out string reason)
        {
            reason = null;
            if (input?.Upgrade == null || !input.IsCollected || input.Upgrade.IsSkin())
                reason = "Select a module from your inventory.";
            else if (!input.RemoveAfterMission)
                reason = "Only temporary Ouroboros modules are accepted.";
            return reason == null;
        }

        /// <summary>
        /// Copies the upgrade's cost into a new list, which Commit both charges and refunds from.
        /// </summary>
        internal static List<ResourceCost> Cost(UpgradeInstance input) =>
            new List<ResourceCost>(input.Upgrade.GetOuroborosCost());

        /// <summary>
        /// Returns null if the input fails CanSubmit, has no gear, the buffers can't be read, or no
        /// candidate survives filtering. The seed drives both the game's search and the final pick.
        /// </summary>
        internal static UpgradeInstance Prepare(UpgradeInstance input, int seed)
        {
            if (!CanSubmit(input, out _) || input.Gear == null)
                return null;

            // Character gear searches with no gear filter. IsAllowedGear later narrows those
            // results to the global gear or the local character.
            bool anyType = input.Gear.GearType == GearType.Character;
            // The return value is discarded; the call matters only because it refills the buffers
            // read below.
            PlayerData.FindRandomUpgrade(new PlayerData.UpgradeFilterParams(
                input.Upgrade.Rarity,
                anyType ? null : input.Gear,
                PlayerData.DuplicateMode.AllowDupes,
                0,
                false) { isTempMissionUpgrade = true }, false, seed);

            if (!(UpgradeBufferField?.GetValue(null) is List<PlayerData.FilterResult> pool)
                || !(UpgradeDupeBufferField?.GetValue(null) is List<PlayerData.FilterResult> dupePool))
            {
                FloppyPlugin.Log.LogError("Floppy could not read the game's eligible module pool.");
                return null;
            }

            List<PlayerData.FilterResult> eligible = new List<PlayerData.FilterResult>();
            // Keyed by gear ID and upgrade, so the same module found in both buffers for the same
            // gear counts once, and the first buffer's entry is kept.
            HashSet<Tuple<int, Upgrade>> seen = new HashSet<Tuple<int, Upgrade>>();
            Add(pool);
            Add(dupePool);
            if (eligible.Count == 0)
                return null;

            // The seeded random picks an index. With 5 eligible entries, Next(5) gives 0 to 4, and
            // the same seed over the same list gives the same pick.
            PlayerData.FilterResult selected = eligible[new System.Random(seed).Next(eligible.Count)];
            UpgradeInstance output = PlayerData.CreateUpgradeInstance(selected.gear, selected.info.Upgrade, false);
            // Marks the reward as temporary, which Commit requires.
            output.RemoveAfterMission = true;
            return output;

            void Add(List<PlayerData.FilterResult> source)
            {
                foreach (PlayerData.FilterResult result in source)
                {
                    Upgrade upgrade = result.info?.Upgrade;
                    // Skips entries that have no gear or upgrade, repeat the input module, differ
                    // in rarity, are skins, or sit on disallowed gear. seen.Add runs last, so only
                    // entries that passed every other check are recorded.
                    if (result.gear == null || upgrade == null || upgrade == input.Upgrade
                        || upgrade.Rarity != input.Upgrade.Rarity || upgrade.IsSkin()
                        || !IsAllowedGear(input.Gear, result.gear)
                        || !seen.Add(Tuple.Create(result.gear.Info.ID, upgrade)))
                        continue;
                    eligible.Add(result);
                }
            }
        }

        /// <summary>
        /// Compares gear by Info.ID rather than by reference. A null on either side never matches.
        /// </summary>
        private static bool SameGear(IUpgradable first, IUpgradable second) =>
            first != null && second != null && first.Info.ID == second.Info.ID;

        /// <summary>
        /// Non-character gear must stay on the same gear. Character gear may go to Global.Instance
        /// or to the local player's character; with no local player, only Global matches.
        /// </summary>
        private static bool IsAllowedGear(IUpgradable input, IUpgradable output)
        {
            if (input == null || output == null)
                return false;
            if (input.GearType != GearType.Character)
                return SameGear(input, output);
            Character local = Player.LocalPlayer != null ? Player.LocalPlayer.Character : null;
            return SameGear(output, Global.Instance) || SameGear(output, local);
        }

        /// <summary>
        /// Returns true only after the input is destroyed and the reward collected. A reward that
        /// is already collected fails the check below, so committing the same reward twice is
        /// refused.
        /// </summary>
        internal static bool Commit(UpgradeInstance input, UpgradeInstance output, out string reason)
        {
            if (!CanSubmit(input, out reason))
                return false;

            if (output?.Upgrade == null || output.Gear == null || output.IsCollected || !output.RemoveAfterMission
                || !IsAllowedGear(input.Gear, output.Gear)
                || output.Upgrade == input.Upgrade
                || output.Upgrade.IsSkin() || output.Upgrade.Rarity != input.Upgrade.Rarity)
            {
                reason = "No eligible module of the same rarity could be selected.";
                return false;
            }

            // These snapshots are taken before anything changes so that the catch block can undo
            // the exchange: the payment, the reward's collected count, and every slot where the
            // input is equipped.
            List<ResourceCost> payment = Cost(input);
            UpgradeInfo reward = PlayerData.GetUpgradeInfo(output.Gear, output.Upgrade);
            int collected = reward.TotalInstancesCollected;
            List<EquippedSlot> placements = new List<EquippedSlot>();
            sbyte x = 0, y = 0;
            byte rotation = 0;
            // For each collected gear, GetPosition fills x, y and rotation when the input is
            // equipped there, and each hit is recorded for re-equipping.
            foreach (PlayerData.GearData gear in PlayerData.Instance.collectedGear.Values)
            {
                if (input.GetPosition(gear.Gear, ref x, ref y, ref rotation))
                    placements.Add(new EquippedSlot { Gear = gear.Gear, X = x, Y = y, Rotation = rotation });
            }

            // Resources are taken before any module changes, so a failure here needs no rollback.
            if (!PlayerData.Instance.TryRemoveResources(payment))
            {
                reason = "Not enough currency for this exchange.";
                return false;
            }

            try
            {
                // A false result from Destroy is turned into an exception so that it goes through
                // the same rollback as a thrown error.
                input.UnequipFromAll();
                if (!input.Destroy())
                    throw new InvalidOperationException("Input not removed");
                PlayerData.CollectInstance(output, 0);
                if (!output.IsCollected)
                    throw new InvalidOperationException("Reward not collected");
                Reapply();
                return true;
            }
            catch (Exception exception)
            {
                // Restores the collected count, puts the input back if it is no longer collected,
                // and removes the reward if it was collected. It then re-equips the input in its
                // recorded slots and refunds each cost. The IsCollected checks undo only what
                // actually happened.
                reward.SetTotalInstancesCollected(collected);
                if (!input.IsCollected)
                    PlayerData.GetUpgradeInfo(input.Gear, input.Upgrade).Instances.Add(input);
                if (output.IsCollected)
                {
                    output.UnequipFromAll();
                    PlayerData.GetUpgradeInfo(output.Gear, output.Upgrade).Instances.Remove(output);
                }
                foreach (EquippedSlot slot in placements)
                    input.Equip(slot.Gear, slot.X, slot.Y, slot.Rotation, true, false);
                foreach (ResourceCost cost in payment)
                    PlayerData.Instance.AddResource(cost.resource, cost.count, false);

                Reapply();
                FloppyPlugin.Log.LogError("Exchange rolled back: " + exception);
                reason = "Exchange cancelled. Your module and payment were returned.";
                return false;
            }
        }

        /// <summary>
        /// Swallows refresh errors. Without this, a failure on the success path would jump into the
        /// catch block and roll back a completed exchange, and a failure inside the catch block
        /// would escape it.
        /// </summary>
        private static void Reapply()
        {
            try { GearUtil.ReapplyUpgrades(); }
            catch (Exception exception) { FloppyPlugin.Log.LogError("Could not refresh equipment after exchange: " + exception); }
        }

        /// <summary>
        /// One recorded placement of the input module, used to re-equip it on rollback.
        /// </summary>
        private sealed class EquippedSlot
        {
            internal IUpgradable Gear;
            internal sbyte X, Y;
            internal byte Rotation;
        }
    }
}

/*
 * Tests for replacing a spawned shop with the Floppy station, using SpawnShop, Station, TrayZ, Led
 * and Log from Host. They check the station's placement, tray and light, and the vanilla shop
 * returning when Floppy is off, when setup throws or when the plugin unloads. Spawning the same
 * shop again must reuse its station without replaying sounds.
 */
using BepInEx.Bootstrap;
using Horse.Floppy;
using UnityEngine;
using Xunit;

namespace Floppy.Tests
{
    public class ShopTests : Host
    {
        [Fact]
        public void SpawnedShopBecomesPoweredStationOnTheFloor()
        {
            var objective = SpawnShop();
            var station = Station;
            Assert.True(station.isActiveAndEnabled);
            // The station stands at (10, .1, 4) and faces +X, both checked to three decimals.
            Assert.Equal(0, (new Vector3(10, .1F, 4) - station.transform.position).magnitude, 3);
            Assert.Equal(0, (new Vector3(1, 0, 0) - station.transform.rotation * Vector3.forward).magnitude, 3);
            Assert.False(objective.StoreRoom.ShelvesShown);
            Assert.False(objective.StoreRoom.UpgradesShown);
            // The store room stays pinged while its shelves and upgrades are hidden.
            Assert.True(Highlighter.Instance.Pings.ContainsKey(objective.StoreRoom.transform));
            Assert.Equal(.7697F, TrayZ, 3);
            Assert.Equal(new Color(.19F, .84F, .39F), Led("PowerLED_Mesh"));
            Assert.Equal(0, objective.Voicelines);
        }

        [Fact]
        public void FloppyOffHidesTheStationAndBuildsTheVanillaShop()
        {
            var objective = SpawnShop();
            FloppyPlugin.Instance.Enabled.Value = false;
            // With Floppy off, a second spawn RPC deactivates the station rather than destroying
            // it, builds shelves and upgrades, and plays one voiceline.
            objective.SpawnShop_ClientRpc(7, true);
            Assert.False(Station.gameObject.activeSelf);
            Assert.True(objective.StoreRoom.ShelvesShown);
            Assert.True(objective.StoreRoom.UpgradesShown);
            Assert.Equal(1, objective.Voicelines);
        }

        [Fact]
        public void SetupFailureLogsAndBuildsTheVanillaShop()
        {
            // Clearing the loaded shaders makes setup throw. The exception is logged and the
            // upgrades are shown with no station.
            Shader.Clear();
            var objective = SpawnShop();
            Assert.Contains("Floppy setup failed; restoring vanilla shop: System.InvalidOperationException: No supported loaded shader found.", Log);
            Assert.Null(Station);
            Assert.True(objective.StoreRoom.UpgradesShown);
        }

        [Fact]
        public void SameShopKeepsItsStationAndUnloadRestoresVanilla()
        {
            var objective = SpawnShop();
            var station = Station;
            int posted = AkUnitySoundEngine.Posted.Count;
            objective.SpawnShop_ClientRpc(7, true);
            Engine.Frame();
            Assert.Same(station, Station);
            // The tray position and the posted-sound count are unchanged, so respawning did not
            // rerun the station's startup.
            Assert.Equal(.7697F, TrayZ, 3);
            Assert.Equal(posted, AkUnitySoundEngine.Posted.Count);

            Chainloader.Unload();
            Assert.Null(Station);
            Assert.True(objective.StoreRoom.ShelvesShown);
            // Unload removes the station and its ping and shows the shelves again.
            Assert.False(Highlighter.Instance.Pings.ContainsKey(objective.StoreRoom.transform));
        }
    }
}

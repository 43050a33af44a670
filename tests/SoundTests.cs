/*
 * Tests for the station's Wwise events, read from AkUnitySoundEngine.Posted. Events cuts each
 * event name by the length of "Play_Floppy_". Tests check event order, the User_Volume RTPC, the
 * emitter's height, stopping sounds on disable, and silence before the sound engine starts.
 */
using System.Linq;
using Horse.Floppy;
using UnityEngine;
using Xunit;

namespace Floppy.Tests
{
    public class SoundTests : Host
    {
        static string[] Events => AkUnitySoundEngine.Posted.Select(p => p.Event["Play_Floppy_".Length..]).ToArray();

        [Fact]
        public void StationPostsItsEventsAboveItAtTheConfiguredVolume()
        {
            SpawnShop();
            ExchangeTests.LookAtStation();
            ExchangeTests.Exchange(GameStartup.Give(GameStartup.Rifle, "Hot Barrel", true));
            // Spawning alone posts at least power_on, idle and a tray event, and the exchange adds
            // the rest of this sequence.
            Assert.Equal(new[] { "power_on", "idle", "tray", "tray", "disk_read", "complete", "tray" }, Events);
            Assert.All(AkUnitySoundEngine.Posted, p => Assert.Equal(.6F, p.Rtpc["User_Volume"]));
            var emitter = AkUnitySoundEngine.Posted[0].GameObject.transform.position - Station.transform.position;
            // Emitter sits .9011 above the station origin.
            Assert.Equal(0, (emitter - Vector3.up * .9011F).magnitude, 3);

            // A volume change reaches the still-playing idle event, Posted[1], within .25 seconds.
            FloppyPlugin.Instance.Volume.Value = .3F;
            Engine.Run(.25F);
            Assert.Equal(.3F, AkUnitySoundEngine.Posted[1].Rtpc["User_Volume"]);
        }

        [Fact]
        public void DisablingStopsWhatPlaysButNotWhatEnded()
        {
            SpawnShop();
            var tray = AkUnitySoundEngine.Posted[2];
            // Ending the tray event first means disabling stops only idle, not an event that
            // already finished.
            AkUnitySoundEngine.End(tray.Id);
            Station.gameObject.SetActive(false);
            Assert.True(AkUnitySoundEngine.Posted[1].Stopped);
            Assert.False(tray.Stopped);
        }

        [Fact]
        public void NothingPlaysUntilTheSoundEngineIsUp()
        {
            // With the engine down, spawning posts nothing and logs nothing about Wwise. After
            // Init, a disable and respawn posts only power_on.
            AkUnitySoundEngine.Term();
            var objective = SpawnShop();
            Assert.Empty(AkUnitySoundEngine.Posted);
            Assert.DoesNotContain("Wwise", Log);

            AkUnitySoundEngine.Init();
            Station.gameObject.SetActive(false);
            objective.SpawnShop_ClientRpc(7, true);
            Assert.Equal(new[] { "power_on" }, Events);
        }
    }
}

using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Floppy.Tests
{
    public class LoadTests : Host
    {
        public LoadTests() : base(load: false) { }

        [Fact]
        public void LoadsWithConfigAndUnloadsToVanilla()
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(ConfigFile, "[Audio]\nVolume = 5\n");
            Load();
            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("Enabled = true", config);
            Assert.Contains("Volume = 1", config);
            Assert.Contains("Floppy loaded. Three exchanges per player per shop appearance.", Log);
            Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Horse.Floppy.FloppyPlugin.Guid)));

            BepInEx.Bootstrap.Chainloader.Unload();
            Assert.False(Harmony.HasAnyPatches(Horse.Floppy.FloppyPlugin.Guid));
            var objective = SpawnShop();
            Assert.Equal(1, objective.Voicelines);
            Assert.Null(Station);
        }
    }
}

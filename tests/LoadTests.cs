/*
 * Checks how the plugin loads and unloads. The host is built without loading, so each test can
 * write config or patch the game first and then call Load. One test loads with a config that
 * already exists, checks the rewritten file, the log and the count of patches the plugin owns, and
 * then unloads it. The other changes a game method with a transpiler before loading. Both finish
 * by expecting vanilla behavior: no patches owned by the plugin, one voiceline on a new shop, and
 * no station.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Pigeon.UI;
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
            // The file holds Volume = 5, but after loading it must hold Volume = 1 and also gain
            // Enabled = true.
            File.WriteAllText(ConfigFile, "[Audio]\nVolume = 5\n");
            Load();
            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("Enabled = true", config);
            Assert.Contains("Volume = 1", config);
            Assert.Contains("Floppy loaded. Three exchanges per player per shop appearance.", Log);
            // Counts patched methods whose patch owners include the plugin's ID; exactly five are
            // expected.
            Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Horse.Floppy.FloppyPlugin.Guid)));

            BepInEx.Bootstrap.Chainloader.Unload();
            Assert.False(Harmony.HasAnyPatches(Horse.Floppy.FloppyPlugin.Guid));
            // After unloading, a new shop must behave as in the unmodified game.
            var objective = SpawnShop();
            Assert.Equal(1, objective.Voicelines);
            Assert.Null(Station);
        }
    

        [Fact]
        public void ChangedGameMethodLeavesTheGameVanilla()
        {
            var harmony = new Harmony("floppy.tests");
            harmony.Patch(AccessTools.Method(typeof(OuroGearWindow), nameof(OuroGearWindow.AddUpgrade)), transpiler: new HarmonyMethod(typeof(LoadTests), nameof(ReadCanStackTwice)));
            try { Load(); }
            finally { harmony.UnpatchAll("floppy.tests"); }
            Assert.Contains("Floppy could not load; vanilla shops remain available: ", Log);
            Assert.Contains("OuroGearWindow stack filter changed; Floppy patch was not applied.", Log);
            Assert.False(Harmony.HasAnyPatches(Horse.Floppy.FloppyPlugin.Guid));
            Assert.Equal(1, SpawnShop().Voicelines);
            Assert.Null(Station);
        }

        /// <summary>
        /// After each call to the CanStack getter, its result is popped and the getter is called
        /// again on argument 1. The method's IL changes, yet it still leaves one value on the
        /// stack. The plugin must notice the change and refuse to patch.
        /// </summary>
        static IEnumerable<CodeInstruction> ReadCanStackTwice(IEnumerable<CodeInstruction> instructions)
        {
            var getter = AccessTools.PropertyGetter(typeof(UpgradeInstance), nameof(UpgradeInstance.CanStack));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(getter))
                {
                    yield return new CodeInstruction(OpCodes.Pop);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Callvirt, getter);
                }
            }
        }
    }
}

/*
 * Sets up one game session per test: it sends console output to a string writer, starts the game
 * and loads the plugin through the loader with a config folder unique to the test. Dispose unloads
 * the plugin, restores the console and deletes that folder. Parallel test runs are disabled for
 * the assembly, because the console, the loader and the game singletons are shared.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Horse.Floppy;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Floppy.Tests
{
    /// <summary>Plays the host for one test: starts the game, loads Floppy through the loader, captures the log.</summary>
    public abstract class Host : IDisposable
    {
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new();
        /// <summary>
        /// A new GUID per instance keeps one test's config from being read by another.
        /// </summary>
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "floppy-tests-" + Guid.NewGuid().ToString("N"));
        protected string ConfigFile => Path.Combine(ConfigFolder, FloppyPlugin.Guid + ".cfg");
        protected string Log => log.ToString();

        protected Host(bool load = true)
        {
            // The console is redirected before startup, so startup output also lands in Log.
            Console.SetOut(log);
            GameStartup.Start();
            // Tests that pass false call Load themselves after preparing config or patches.
            if (load) Load();
        }

        protected void Load()
        {
            Chainloader.Load(typeof(FloppyPlugin).Assembly, ConfigFolder);
            Engine.Frame();
        }

        /// <summary>
        /// Gives null when no station exists and throws if there is more than one.
        /// </summary>
        protected static FloppyStation Station => UnityEngine.Object.FindObjectsByType<FloppyStation>(FindObjectsInactive.Include).SingleOrDefault();

        protected static OuroObjective SpawnShop(int seed = 7)
        {
            var objective = GameStartup.SpawnShop(seed, new Vector3(10, 1.5F, 4), new Vector3(1, 0, 0));
            // Two and a half seconds of engine time let the shop and any station finish appearing
            // before tests use them.
            Engine.Run(2.5F);
            return objective;
        }

        protected static Color Led(string name)
        {
            var block = new MaterialPropertyBlock();
            Station.GetComponentsInChildren<Renderer>(true).Single(r => r.name == name).GetPropertyBlock(block);
            // The color is read from the renderer's property block, where the LED color is
            // checked, and not from its material.
            return block.GetColor("_BaseColor");
        }

        protected static float TrayZ => Station.transform.Find("Tray").localPosition.z;

        public void Dispose()
        {
            Chainloader.Unload();
            Console.SetOut(console);
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}

// The host's part: starts the game stand-in, loads Floppy as BepInEx would, spawns one Ouroboros
// shop and plays a visit of three exchanges at the station, then unloads the plugin.
// Arguments: [seed] [module to offer first].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Horse.Floppy;
using Pigeon.Movement;
using Pigeon.UI;
using UnityEngine;

// Between input changes the script calls Engine.Run or Engine.Frame so that components get to run,
// such as the highlighter, whose Update hands an Interact press to the selected station. Each
// exchange presses Interact for one frame, picks one offered rifle module in the gear window,
// holds Interact for 0.7 seconds, then samples the read LED for 30 frames. After that it takes the
// rifle module instance with the highest id as the one received. The report covers the station's
// placement and LEDs, the vanilla shop state, hint text, currency, posted sounds and what is left
// after unloading.
int seed = args.Length > 0 ? int.Parse(args[0]) : 7;
// int.Parse above throws FormatException when the first argument is not an integer, so a module
// name can only be given after a seed.
string first = args.Length > 1 ? args[1] : "Hot Barrel";

GameStartup.Start();
// The instances are kept in this order and offered one per exchange; the Sling and Thick Skin
// given next are never picked.
var offered = new[] { first, "Quick Bolt", "Slick Stock" }.Select(name => GameStartup.Give(GameStartup.Rifle, name, true)).ToList();
GameStartup.Give(GameStartup.Rifle, "Sling", false);
GameStartup.Give(GameStartup.Character, "Thick Skin", false);

// Load sets Paths.ConfigPath before adding the plugin components, so each plugin's constructor
// opens its GUID-named .cfg in this folder under the working directory.
Chainloader.Load(typeof(FloppyPlugin).Assembly, Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
Engine.Run(.1F);

Console.WriteLine("== Shop spawns (seed " + seed + ")");
var objective = GameStartup.SpawnShop(seed, new Vector3(10, 1.5F, 4), new Vector3(1, 0, 0));
Engine.Run(2.5F);
// Single throws unless exactly one active station exists, so one spawned shop must yield exactly
// one station.
var station = UnityEngine.Object.FindObjectsByType<FloppyStation>(FindObjectsInactive.Exclude).Single();
// Inactive renderers are searched too, and Single throws when the name is missing or appears
// twice.
Renderer Led(string name) => station.GetComponentsInChildren<Renderer>(true).Single(r => r.name == name);
// Reads the color from the renderer's property block, so it sees only a color set per renderer,
// not one held in the material.
Color LedColor(string name) { var block = new MaterialPropertyBlock(); Led(name).GetPropertyBlock(block); return block.GetColor("_BaseColor"); }
Console.WriteLine("station at " + station.transform.position + " facing " + (station.transform.rotation * Vector3.forward));
Console.WriteLine("tray at " + station.transform.Find("Tray").localPosition + ", power LED " + LedColor("PowerLED_Mesh") + ", read LED " + LedColor("ReadLED_Mesh"));
Console.WriteLine("vanilla shelves shown: " + objective.StoreRoom.ShelvesShown + ", upgrades shown: " + objective.StoreRoom.UpgradesShown + ", voiceline played: " + (objective.Voicelines > 0)
    + ", waypoint ping: " + Highlighter.Instance.Pings.ContainsKey(objective.StoreRoom.transform));

var interact = PlayerInput.Controls.Player.Interact;
// Highlighter.Update forwards an Interact press only to this target, and only while it is in
// range, is an IInteractable with highlighting enabled, and player input is on.
Highlighter.Instance.SelectedTarget = station; Highlighter.Instance.IsSelectedTargetInInteractRange = true;
foreach (var input in offered)
{
    Console.WriteLine();
    Console.WriteLine("== Exchange: " + input.Upgrade.Name + " (#" + input.InstanceID + ")");
    int before = PlayerData.Instance.GetResource(GameStartup.Currency);
    // The press lasts exactly one frame because Highlighter checks WasPressedThisFrame.
    interact.Press(); Engine.Frame(); interact.Release();
    // Pick does nothing unless the window is in upgrade-select mode and lists this instance. On
    // success it calls OnUpgradeSelected and closes the menu, which turns player input back on for
    // the hold below.
    GameManager.Instance.GearWindow.Pick(input);
    Engine.Frame();
    Console.WriteLine("hint:\n  " + HoverInfoDisplay.Instance.Text.Replace("\n", "\n  "));
    interact.Press(); Engine.Run(.7F); interact.Release();
    Engine.Run(1.2F);
    int lit = 0;
    // A frame counts as lit when any channel of the read LED's color is above zero.
    for (int frame = 0; frame < 30; frame++) { Engine.Frame(); if (LedColor("ReadLED_Mesh").maxColorComponent > 0) lit++; }
    Console.WriteLine("read LED while the disk is read: lit in " + lit + " of 30 frames");
    Engine.Run(7F);
    // Instance ids come from an increasing counter, so the highest id among the rifle's
    // still-collected instances is the one created last.
    var received = GameStartup.Rifle.Info.Upgrades.SelectMany(u => PlayerData.GetUpgradeInfo(GameStartup.Rifle, u).Instances).OrderBy(i => i.InstanceID).Last();
    // IsCollected is false once the given instance has been removed from its UpgradeInfo list.
    Console.WriteLine("given " + input.Upgrade.Name + " (still held: " + input.IsCollected + "), received " + received.Upgrade.Name + " " + received.Upgrade.Rarity
        + " (temporary: " + received.RemoveAfterMission + "); currency " + before + " -> " + PlayerData.Instance.GetResource(GameStartup.Currency));
    Console.WriteLine("hint:\n  " + HoverInfoDisplay.Instance.Text.Replace("\n", "\n  "));
}
Console.WriteLine("power LED after the visit: " + LedColor("PowerLED_Mesh"));

Console.WriteLine();
Console.WriteLine("== Sounds posted");
foreach (var sound in AkUnitySoundEngine.Posted)
    Console.WriteLine("  " + sound.Event + " at " + sound.GameObject.transform.position + ", User_Volume " + sound.Rtpc.GetValueOrDefault("User_Volume") + (sound.Stopped ? ", stopped" : sound.Ended ? ", ended" : ""));

Console.WriteLine();
Console.WriteLine("== Unload");
// Destroys the manager object that carries the plugin components; the next line reports what stays
// behind: stations, shelf visibility and the waypoint ping.
Chainloader.Unload();
Console.WriteLine("stations left: " + UnityEngine.Object.FindObjectsByType<FloppyStation>(FindObjectsInactive.Include).Length
    + ", vanilla shelves shown: " + objective.StoreRoom.ShelvesShown + ", waypoint ping: " + Highlighter.Instance.Pings.ContainsKey(objective.StoreRoom.transform));

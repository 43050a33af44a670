/*
 * Writes one info log line describing an exchange at a named phase. The line covers the input and
 * reward modules, the auto-apply flag, and, for the local character and each gear prefab, its grid
 * size and how many equipped modules match the objective's grid-stealer upgrade. That upgrade is
 * read by reflection from a private field. Nothing is logged when there is no local player. Any
 * exception is logged at debug level instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;

namespace Horse.Floppy
{
    internal static class FloppyExchangeDiagnostics
    {
        private static readonly FieldInfo GridStealerField =
            AccessTools.Field(typeof(OuroObjective), "gridStealerUpgrade");

        internal static void LogState(string phase, UpgradeInstance input, UpgradeInstance output)
        {
            try
            {
                Player player = Player.LocalPlayer;
                if (player == null)
                    return;

                OuroObjective objective = MissionManager.Instance != null
                    ? MissionManager.Instance.GetObjective<OuroObjective>() : null;
                Upgrade gridStealer = objective != null ? GridStealerField?.GetValue(objective) as Upgrade : null;
                // Tracks gear IDs so a gear reached twice is listed once.
                HashSet<int> seen = new HashSet<int>();
                StringBuilder grids = new StringBuilder();
                Visit(player.Character);
                if (player.Gear != null)
                    foreach (IGear gear in player.Gear)
                        if (gear != null)
                            Visit(gear.Prefab);

                FloppyPlugin.Log.LogInfo("Exchange " + phase + ": input=" + Describe(input)
                    + "; reward=" + Describe(output)
                    + "; autoApply=" + OuroObjective.AutoApplyUpgrades
                    + "; grids=[" + grids + "]");

                void Visit(IUpgradable gear)
                {
                    if (gear == null || !gear.Info.HasUpgradeGrid || !seen.Add(gear.Info.ID))
                        return;
                    gear.Info.GetUpgradeGridSize(out int width, out int height);
                    int stealerCount = 0;
                    // Equipped modules are counted only when the grid-stealer upgrade was found;
                    // otherwise the count stays 0.
                    if (gridStealer != null)
                    {
                        PlayerData.EquippedUpgradeEnumerator equipped = new PlayerData.EquippedUpgradeEnumerator(gear, true);
                        while (equipped.MoveNext())
                            if (equipped.Upgrade != null && equipped.Upgrade.Upgrade == gridStealer)
                                stealerCount++;
                    }
                    if (grids.Length > 0)
                        grids.Append("; ");
                    // Each entry reads APIName#ID=WxH/gridStealers=N, for example a 4 by 5 grid
                    // with one stealer gives #ID=4x5/gridStealers=1, and entries are separated by
                    // "; ".
                    grids.Append(gear.Info.APIName).Append('#').Append(gear.Info.ID).Append('=')
                        .Append(width).Append('x').Append(height)
                        .Append("/gridStealers=").Append(stealerCount);
                }

                // Formats a module as InstanceID/NumberID/name/gear=ID, or "none" when the module
                // or its Upgrade is null. A null Gear leaves the ID empty.
                string Describe(UpgradeInstance module) => module?.Upgrade != null
                    ? module.InstanceID + "/" + module.Upgrade.NumberID + "/"
                        + module.Upgrade.GetInstanceName(module) + "/gear=" + module.Gear?.Info.ID
                    : "none";
            }
            catch (Exception exception)
            {
                FloppyPlugin.Log.LogDebug("Exchange grid diagnostics unavailable: " + exception.Message);
            }
        }
    }
}

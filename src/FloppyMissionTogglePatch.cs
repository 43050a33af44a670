/*
 * A Harmony prefix and postfix on MissionInfoWindow.Setup manage a FloppyMissionToggle component.
 * The prefix restores the native layout before the game's Setup runs. The postfix then adds or
 * reuses the toggle on windows showing an OuroMission and hides it on any other window. If the
 * toggle can't be set up, it is hidden and the error is logged once.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Pigeon.UI;
using UnityEngine;

namespace Horse.Floppy
{
    [HarmonyPatch(typeof(MissionInfoWindow), nameof(MissionInfoWindow.Setup))]
    internal static class FloppyMissionTogglePatch
    {
        /// <summary>
        /// The window's private toggleButton. If it is missing or not a DefaultButton, the postfix
        /// takes its error path.
        /// </summary>
        private static readonly FieldInfo ToggleField = AccessTools.Field(typeof(MissionInfoWindow), "toggleButton");
        private static bool reportedError;

        private static void Prefix(MissionInfoWindow __instance)
        {
            __instance.GetComponent<FloppyMissionToggle>()?.RestoreNativeLayout();
        }

        private static void Postfix(MissionInfoWindow __instance)
        {
            FloppyMissionToggle toggle = __instance.GetComponent<FloppyMissionToggle>();
            if (FloppyPlugin.Instance == null || !(__instance.Mission.Mission is OuroMission))
            {
                toggle?.Hide();
                return;
            }
            try
            {
                if (!(ToggleField?.GetValue(__instance) is DefaultButton nativeToggle))
                    throw new InvalidOperationException("The mission options toggle is unavailable.");
                if (toggle == null)
                    toggle = __instance.gameObject.AddComponent<FloppyMissionToggle>();
                toggle.Setup(__instance, nativeToggle);
            }
            catch (Exception exception)
            {
                toggle?.Hide();
                // Static flag, so repeated Setup calls log at most one error per session.
                if (!reportedError)
                {
                    reportedError = true;
                    FloppyPlugin.Log.LogError("Could not add the Floppy mission option: " + exception);
                }
            }
        }
    }
}

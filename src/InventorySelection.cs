/*
 * Turns the game's gear window into a module picker. Open sets the window's static select mode and
 * callback to a stored delegate and records the station and callback. Receive hands the chosen
 * module over once and clears the picker state. A transpiler replaces the single CanStack check in
 * AddUpgrade with AllowNonStackable, so non-stackable modules appear while picking. Closing any
 * Menu cancels the picker.
 */
using System;
using HarmonyLib;
using Pigeon.UI;
using UnityEngine;

namespace Horse.Floppy
{
    internal static class FloppyInventorySelection
    {
        private static FloppyStation owner;
        private static Action<UpgradeInstance> selected;
        /// <summary>
        /// One stored delegate, so comparisons against OnUpgradeSelected can tell whether this
        /// class's callback is still installed.
        /// </summary>
        private static readonly Action<UpgradeInstance> receive = Receive;

        internal static bool Active => owner != null && OuroGearWindow.OpenAsUpgradeSelect
            && OuroGearWindow.OnUpgradeSelected == receive;

        internal static void Open(FloppyStation station, Action<UpgradeInstance> callback)
        {
            // Clears any earlier picker session before opening the menu and setting the window's
            // mode.
            Cancel();
            GameManager.Instance.OpenMenu(true);
            owner = station;
            selected = callback;
            OuroGearWindow.OpenAsUpgradeSelect = true;
            OuroGearWindow.OnUpgradeSelected = receive;
        }

        private static void Receive(UpgradeInstance upgrade)
        {
            if (!Active)
                return;
            // The callback is copied and cleared before it is invoked, so it can call Open again
            // without that new state being wiped.
            Action<UpgradeInstance> target = selected;
            Cancel();
            target?.Invoke(upgrade);
        }

        /// <summary>
        /// Outside a picker session, this returns the original CanStack result.
        /// </summary>
        internal static bool AllowNonStackable(UpgradeInstance upgrade) => Active || upgrade.CanStack;

        internal static void Cancel(FloppyStation station = null)
        {
            // A station can cancel only its own session, while a null station cancels any. The
            // window's statics are reset only if they still hold this class's delegate.
            if (station != null && owner != station)
                return;
            if (OuroGearWindow.OnUpgradeSelected == receive)
            {
                OuroGearWindow.OnUpgradeSelected = null;
                OuroGearWindow.OpenAsUpgradeSelect = false;
            }
            owner = null;
            selected = null;
        }
    }

    [HarmonyPatch(typeof(OuroGearWindow), nameof(OuroGearWindow.AddUpgrade))]
    internal static class FloppyInventoryStackFilter
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo getter = HarmonyLib.AccessTools.PropertyGetter(typeof(UpgradeInstance), "CanStack");
            System.Reflection.MethodInfo replacement = HarmonyLib.AccessTools.Method(
                typeof(FloppyInventorySelection), nameof(FloppyInventorySelection.AllowNonStackable));
            int replaced = 0;
            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                // Redirects the instance getter call to the static method, which takes the same
                // UpgradeInstance argument and also returns a bool. The opcode is set to call
                // because the original may be callvirt.
                if (instruction.Calls(getter))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = replacement;
                    replaced++;
                }
                yield return instruction;
            }
            // Throws unless exactly one call was rewritten: 0 if the getter no longer appears, or
            // 2 or more if AddUpgrade has more CanStack checks.
            if (replaced != 1)
                throw new System.InvalidOperationException("OuroGearWindow stack filter changed; Floppy patch was not applied.");
        }
    }

    [HarmonyPatch(typeof(Menu), "OnClose")]
    internal static class FloppyInventoryClose
    {
        /// <summary>
        /// Any menu close ends a picker session.
        /// </summary>
        private static void Postfix() => FloppyInventorySelection.Cancel();
    }
}

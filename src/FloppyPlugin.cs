/*
 * Entry point for a client-side BepInEx plugin that swaps Ouroboros store rooms for a Floppy
 * station. Awake binds config, loads models and audio, then applies every Harmony patch in the
 * assembly; if any step throws, the patches are removed and the vanilla shop stays. The store room
 * patch either defers setup until availability is synchronized, hands the room back to vanilla
 * when disabled, or builds and reuses a FloppyStation. FloppyShopHint drives the shared hover
 * display by hand while the station is highlighted, offering hold-to-exchange and cancel bindings.
 * OnDestroy tears things down in a fixed order and clears Instance last.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon;
using Pigeon.Movement;
using Pigeon.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Horse.Floppy
{
    [BepInPlugin(Guid, "Floppy", "0.4.1")]
    [MycoMod(null, ModFlags.ClientSide)]
    public sealed class FloppyPlugin : BaseUnityPlugin
    {
        public const string Guid = "horse.mycopunk.floppy";
        internal static FloppyPlugin Instance;
        internal static ManualLogSource Log;

        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<float> Volume;
        private Harmony harmony;

        private void Awake()
        {
            // Instance is set first, and other code checks it for null to tell whether the plugin
            // is loaded.
            Instance = this; Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Replace Ouroboros shops with Floppy.");
            // The volume is limited to the range 0 to 1.
            Volume = Config.Bind("Audio", "Volume", 0.6F, new ConfigDescription("Spatial retro PC sound volume.", new AcceptableValueRange<float>(0F, 1F)));
            try
            {
                ModelAssets.Load();
                PcAudio.Load();
                harmony = new(Guid);
                harmony.PatchAll(typeof(FloppyPlugin).Assembly);
                Logger.LogInfo("Floppy loaded. Three exchanges per player per shop appearance.");
            }
            catch (Exception e)
            {
                // Any patches already applied before the failure are removed, so no half-loaded
                // state remains.
                harmony?.UnpatchSelf();
                Logger.LogError("Floppy could not load; vanilla shops remain available: " + e);
            }
        }

        private void OnDestroy()
        {
            // Stations are hidden and restored to vanilla before their objects are destroyed;
            // model and audio assets are released only after the stations and deferred shops that
            // use them are gone.
            FloppyMissionToggle.DisposeAll();
            FloppyAvailability.Dispose();
            harmony?.UnpatchSelf();
            FloppyInventorySelection.Cancel(null);
            foreach (var station in FindObjectsByType<FloppyStation>(FindObjectsInactive.Include))
            {
                station.gameObject.SetActive(false); station.RestoreVanilla();
                Destroy(station.gameObject);
            }
            FloppyDeferredShop.DisposeAll();
            ModelAssets.Dispose(); PcAudio.Dispose();
            Instance = null;
        }

        /// <summary>
        /// Unscaled time keeps availability ticking even when the game's time scale is zero.
        /// </summary>
        private void Update() => FloppyAvailability.Tick(Time.unscaledTime);
    }

    // ---------------------------------------------------------------------
    // Harmony patches
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(OuroStoreRoom), nameof(OuroStoreRoom.Setup))]
    internal static class ReplaceShop
    {
        /// <summary>
        /// Returning true lets the game's own Setup run the vanilla shop; returning false skips it.
        /// </summary>
        private static bool Prefix(OuroStoreRoom __instance, OuroObjective objective, OuroItemPositions itemPositions, OuroRoom room, int seed)
        {
            if (FloppyPlugin.Instance == null || !ModelAssets.Ready) return true;
            var existing = __instance.GetComponentInChildren<FloppyStation>(true);
            var deferred = __instance.GetComponent<FloppyDeferredShop>();
            // Before availability is synchronized, any existing station is hidden and the setup
            // arguments are kept in a FloppyDeferredShop, and the vanilla setup is skipped for
            // now.
            if (!FloppyAvailability.IsSynchronized)
            {
                if (existing != null) existing.gameObject.SetActive(false);
                if (deferred == null) deferred = __instance.gameObject.AddComponent<FloppyDeferredShop>();
                deferred.Defer(__instance, objective, itemPositions, room, seed);
                return false;
            }
            // Once synchronized, any pending deferral is cleared so it cannot run later.
            deferred?.Clear();
            if (!FloppyAvailability.Enabled)
            {
                // When disabled, a station left from an earlier setup is hidden and restored, and
                // the vanilla shop runs.
                if (existing != null)
                {
                    existing.gameObject.SetActive(false); existing.RestoreVanilla();
                }
                return true;
            }
            try
            {
                // The station model is created once under the room and reused by later Setup calls
                // on the same room.
                if (existing == null)
                    existing = ModelAssets.Instantiate(__instance.transform).AddComponent<FloppyStation>();
                existing.Setup(__instance, objective, itemPositions, room, seed);
                return false;
            }
            catch (Exception e)
            {
                // If setup throws, the partly built station is restored and destroyed, and the
                // vanilla shop runs instead.
                FloppyPlugin.Log.LogError("Floppy setup failed; restoring vanilla shop: " + e);
                if (existing != null)
                {
                    existing.RestoreVanilla();
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
                return true;
            }
        }
    }

    // The shop voiceline is silenced while Floppy replaces the shop.
    [HarmonyPatch(typeof(OuroObjective), nameof(OuroObjective.SpawnShop_ClientRpc))]
    internal static class FloppyShopAnnouncement
    {
        private static void Prefix(ref bool playVoiceline)
        {
            // The voiceline is muted only under the same conditions that make the shop patch build
            // a Floppy station.
            if (FloppyPlugin.Instance != null && ModelAssets.Ready && FloppyAvailability.IsSynchronized && FloppyAvailability.Enabled)
                playVoiceline = false;
        }
    }

    internal sealed class FloppyShopHint : HoverInfo
    {
        internal FloppyStation Owner;
        string shownText;
        UpgradeInstance shownModule;
        bool shownCanConfirm;

        InputAction cancelAction;
        /// <summary>
        /// The Cancel action is a clone, so enabling and disabling it here leaves the shared menu
        /// action unchanged.
        /// </summary>
        internal bool CancelPressed => cancelAction != null && cancelAction.WasPressedThisFrame();
        void OnEnable()
        {
            cancelAction ??= PlayerInput.Controls.Menu.Cancel.Clone();
            cancelAction.Enable();
        }

        public override bool CenterText => false;
        /// <summary>
        /// The display context is the selected module if there is one, otherwise the station, or
        /// the hint itself when it has no owner.
        /// </summary>
        public override object Context => Owner != null ? Owner.SelectedModule ?? (object)Owner : this;

        public override bool HasAnchor(out HoverInfo.AnchorParams anchor)
        {
            // The panel hangs from its top centre, 110 units below the anchor.
            anchor = new HoverInfo.AnchorParams
            {
                Pivot = new Vector2(0.5F, 1F),
                Offset = new Vector2(0F, -110F),
                GamepadOnly = false
            };
            return true;
        }

        public override string GetInfo(HoverInfoDisplay display)
            => Owner != null ? Owner.HintText : string.Empty;

        public override bool GetTitle(out string title, out Color color)
        {
            title = "Floppy"; color = Global.Instance.WhiteUIColor; return true;
        }

        public override bool GetSubtitle(out string subtitle, out Color color)
        {
            var module = Owner != null ? Owner.SelectedModule : null;
            subtitle = module != null ? module.Upgrade.GetInstanceName(module) : null;
            color = module != null ? module.Upgrade.Color : Color.white;
            return module != null;
        }

        public override Color GetOutlineColor(out Material material)
        {
            var module = Owner != null ? Owner.SelectedModule : null;
            material = FloppyUiMaterial.Resolve(module != null ? module.UIMaterial : null);
            return module != null ? module.Upgrade.Color : Color.white;
        }

        public override bool GetPrimaryBinding(out InputAction binding, out string label)
        {
            binding = PlayerInput.Controls.Player.Interact; label = "Exchange";
            return Owner != null && Owner.CanConfirmExchange;
        }

        public override bool GetSecondaryBinding(out InputAction binding, out string label)
        {
            binding = cancelAction; label = "Cancel";
            return Owner != null && Owner.CanCancelSelection && cancelAction != null;
        }

        public override bool HasUnlockAction(out HoverInfo.UnlockActionParams data)
        {
            data = default;
            if (Owner == null || !Owner.CanConfirmExchange) return false;
            // Hold time comes from the station and the cost from ExchangeRules for the selected
            // module.
            data.Duration = Owner.HoldToInteractDuration; data.Cost = ExchangeRules.Cost(Owner.SelectedModule);
            data.Action = PlayerInput.Controls.Player.Interact;
            data.UnlockLoop = (HoverInfo.WwiseEvent)Global.Instance.UnlockLoop;
            data.OnComplete = Confirm;
            return true;
        }

        private void Confirm()
        {
            // Checked again when the hold finishes, since the state may change while the button is
            // held.
            if (Owner != null && Owner.CanConfirmExchange)
                Owner.Interact(Player.LocalPlayer);
        }

        void Update()
        {
            var display = HoverInfoDisplay.Instance;
            if (display == null) return;
            // The hint is shown only while its station is the highlighted target within interact
            // range, player controls are on, no menu is open and an anchor camera exists.
            if (!(Owner != null && Highlighter.Instance != null &&
                  ReferenceEquals(Highlighter.Instance.SelectedTarget, Owner) &&
                  Highlighter.Instance.IsSelectedTargetInInteractRange &&
                  PlayerInput.IsPlayerEnabled && !PlayerInput.IsMenuEnabled) ||
                !PositionAnchor(display))
            {
                // The display is closed only if it is showing this hint, so another object's panel
                // is left alone.
                if (ReferenceEquals(display.SelectedInfo, this) && display.gameObject.activeSelf)
                    display.Deactivate();
                return;
            }
            var text = Owner.HintText;
            var module = Owner.SelectedModule;
            bool confirm = Owner.CanConfirmExchange;
            // The panel is opened if it is not showing this hint, otherwise refreshed only when
            // the text, module or confirm state changed since the last frame.
            if (!ReferenceEquals(display.SelectedInfo, this) || !display.gameObject.activeSelf)
                display.ShowInfo(this);
            else if (shownText != text || !ReferenceEquals(shownModule, module) || shownCanConfirm != confirm)
                display.Refresh();
            shownText = text; shownModule = module; shownCanConfirm = confirm;
        }

        void LateUpdate()
        {
            var display = HoverInfoDisplay.Instance;
            if (display == null || !ReferenceEquals(display.SelectedInfo, this) || !display.gameObject.activeSelf) return;
            // Checked again after Update so a menu opening later in the frame closes the panel at
            // once.
            if (!PlayerInput.IsPlayerEnabled || PlayerInput.IsMenuEnabled || !PositionAnchor(display))
                display.Deactivate();
        }

        bool PositionAnchor(HoverInfoDisplay display)
        {
            var canvas = display.GetComponentInParent<UnityEngine.Canvas>();
            var camera = canvas != null ? canvas.worldCamera : null;
            // The canvas camera is preferred; if it is missing or inactive, the local UI camera is
            // used.
            if (camera == null || !camera.isActiveAndEnabled) camera = PlayerLook.LocalUICamera;
            if (camera == null || !camera.isActiveAndEnabled) return false;
            // The anchor goes to the screen centre at least 1 unit deep; with a near clip of 0.3
            // the depth is max(1, 1.3) = 1.3.
            transform.position = camera.ViewportToWorldPoint(new Vector3(
                0.5F, 0.5F, Mathf.Max(1F, camera.nearClipPlane + 1F)));
            return true;
        }

        protected override void OnDisable()
        {
            // Disabling stops the cloned action and closes the panel if it is showing this hint.
            cancelAction?.Disable();
            var display = HoverInfoDisplay.Instance;
            if (display != null && ReferenceEquals(display.SelectedInfo, this)) display.Deactivate();
            base.OnDisable();
        }

        /// <summary>
        /// The cloned action belongs to this component and is disposed with it.
        /// </summary>
        void OnDestroy() => cancelAction?.Dispose();
    }
}

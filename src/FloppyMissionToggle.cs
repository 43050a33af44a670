/*
 * Adds a second toggle, cloned from a mission info window's own toggle, that switches Floppy
 * availability on or off. Setup records where the native toggle sits, builds the clone once, then
 * places the two side by side; Hide, DisposeAll and OnDestroy put the native toggle back where it
 * was. A click flips FloppyAvailability.Enabled. Each frame, LateUpdate redraws the label,
 * dimming, icon, colour and slider only when availability, editability, authority or language has
 * changed. A companion hover hint explains why the toggle may be locked.
 */
using HarmonyLib;
using Pigeon;
using Pigeon.Movement;
using Pigeon.UI;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Horse.Floppy
{
    internal sealed class FloppyMissionToggle : MonoBehaviour
    {
        MissionInfoWindow window;
        DefaultButton nativeToggle, button;
        RectTransform nativeRect, buttonRect;
        TMPro.TextMeshProUGUI label;
        Image icon; CanvasGroup appearance;
        Vector2 nativePosition;
        bool hasNativePosition, visible;
        bool lastEnabled, lastCanEdit, lastAuthority;
        int lastLanguage = -1;

        /// <summary>
        /// Editable only while the plugin is loaded, availability allows this client to edit, and
        /// no drop pod is launching.
        /// </summary>
        internal bool CanEdit =>
            FloppyPlugin.Instance != null && FloppyAvailability.CanEdit &&
            (DropPod.Instance == null || !DropPod.Instance.IsLaunching);

        /// <summary>
        /// Setup may run more than once: the native position is captured again on every call, but
        /// the clone is built only the first time.
        /// </summary>
        internal void Setup(MissionInfoWindow owner, DefaultButton template)
        {
            window = owner; nativeToggle = template;
            nativeRect = (RectTransform)template.transform;
            nativePosition = nativeRect.anchoredPosition; hasNativePosition = true;
            if (button == null) CreateButton(template);
            visible = true; PositionControls(); RefreshState(true); button.gameObject.SetActive(true);
        }

        void CreateButton(DefaultButton template)
        {
            // Fresh event objects replace the cloned ones so that none of the template's listeners
            // fire from the clone.
            button = Instantiate(template, template.transform.parent, false);
            button.name = "FloppyMissionToggle"; button.gameObject.SetActive(false);
            buttonRect = (RectTransform)button.transform;
            button.OnHoverEnter = new(); button.OnHoverExit = new();
            button.OnClickDown = new(); button.OnClickUp = new();
            button.OnClickUp.AddListener(OnClick);
            label = button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            icon = button.SecondaryGraphic as Image;
            // Throws unless the clone has a text label, an Image as its secondary graphic and a
            // main graphic, since RefreshState writes to all three.
            if (label == null || icon == null || button.MainGraphic == null)
                throw new InvalidOperationException("The mission options toggle has an unsupported layout.");
            appearance = button.gameObject.AddComponent<CanvasGroup>();
            button.gameObject.AddComponent<FloppyMissionToggleHint>().Owner = this;
            button.GetComponent<UnityEngine.UI.Graphic>().raycastTarget = true;
        }

        void PositionControls()
        {
            if (!visible || nativeRect == null || buttonRect == null) return;
            if (nativeRect.parent is not RectTransform panel) return;
            // With a panel 400 wide the offset is 100, so the clone sits at x = -100 and the
            // native toggle at x = 100, both keeping the native y.
            float offset = panel.rect.width * 0.25F;
            buttonRect.anchoredPosition = new Vector2(-offset, nativePosition.y);
            if (nativeToggle.gameObject.activeSelf)
                nativeRect.anchoredPosition = new Vector2(offset, nativePosition.y);
        }

        internal void RestoreNativeLayout()
        {
            if (hasNativePosition && nativeRect != null)
                nativeRect.anchoredPosition = nativePosition;
            // Clearing the flag makes later restores do nothing until Setup captures the position
            // again.
            hasNativePosition = false;
        }

        internal void Hide()
        {
            visible = false;
            RestoreNativeLayout();
            if (button != null) button.gameObject.SetActive(false);
        }

        void OnClick()
        {
            // The click is ignored unless the toggle is shown, the window is active, the mission
            // is an OuroMission, editing is allowed and the left button was used.
            if (!visible || !isActiveAndEnabled || window == null || !window.gameObject.activeInHierarchy ||
                window.Mission.Mission is not OuroMission || !CanEdit ||
                button.LastPressButton != PointerEventData.InputButton.Left) return;
            FloppyAvailability.SetEnabled(!FloppyAvailability.Enabled);
            RefreshState(true);
        }

        void LateUpdate()
        {
            if (!visible || button == null) return;
            if (FloppyPlugin.Instance == null) { Hide(); return; }
            RefreshState(false);
        }

        void OnRectTransformDimensionsChange() => PositionControls();

        void RefreshState(bool force)
        {
            bool enabled = FloppyAvailability.Enabled, canEdit = CanEdit, authority = FloppyAvailability.CanEdit;
            var language = TextBlocks.LanguageIndex;
            // Without force, nothing is redrawn unless one of the four tracked values differs from
            // the last redraw.
            if (!force && lastEnabled == enabled && lastCanEdit == canEdit && lastAuthority == authority &&
                lastLanguage == language) return;
            lastEnabled = enabled; lastCanEdit = canEdit; lastAuthority = authority; lastLanguage = language;
            label.text = authority ? "Floppy" : "Floppy · HOST";
            button.IgnoreEvents = !canEdit;
            // Non-editable state blocks input and fades the button to 55% opacity, but it stays
            // visible.
            appearance.alpha = canEdit ? 1F : 0.55F;
            icon.sprite = enabled ? Global.Instance.CheckmarkIcon : Global.Instance.CrossIcon;
            button.SetDefaultColor(enabled ? Global.Instance.RedUIColor : Global.Instance.WhiteUIColor);
            float outline = button.TryGetComponent(out RectOutline rectOutline) ? rectOutline.thickness : 1.5F;
            var indicator = button.MainGraphic.rectTransform;
            // The slider indicator moves to one inner edge; a parent 100 wide, an indicator 20
            // wide and an outline of 1.5 give 50 - 10 - 1.5 = 38.5, so x = 38.5 when enabled and
            // -38.5 when disabled.
            float indicatorOffset = ((RectTransform)indicator.parent).rect.width * 0.5F - indicator.rect.width * 0.5F - outline;
            indicator.anchoredPosition = new Vector2(enabled ? indicatorOffset : -indicatorOffset, indicator.anchoredPosition.y);
            // An open hover panel is refreshed so its text matches the new state.
            if (button.Hovering && HoverInfoDisplay.Instance != null)
                HoverInfoDisplay.Instance.Refresh();
        }

        void OnDestroy()
        {
            RestoreNativeLayout();
            if (button == null) return;
            button.OnClickUp.RemoveListener(OnClick);
            button.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(button.gameObject);
        }

        internal static void DisposeAll()
        {
            // Inactive toggles are included so that hidden ones are also removed.
            foreach (var toggle in FindObjectsByType<FloppyMissionToggle>(FindObjectsInactive.Include))
            {
                toggle.Hide(); Destroy(toggle);
            }
        }
    }

    internal sealed class FloppyMissionToggleHint : HoverInfo
    {
        internal FloppyMissionToggle Owner;

        public override string GetInfo(HoverInfoDisplay display)
        {
            // Lack of authority is checked first, so non-host players see the host message even
            // during deployment.
            if (!FloppyAvailability.CanEdit) return "The lobby host chooses whether Floppy appears.";
            if (Owner == null || !Owner.CanEdit) return "Deployment has already started.";
            return "Replace Ouroboros shops with Floppy. Change this before starting or continuing a run.";
        }

        public override bool GetTitle(out string title, out Color color)
        {
            title = "Floppy"; color = Global.Instance.WhiteUIColor; return true;
        }

        public override bool CanChangeCursor(out CursorData cursor)
        {
            cursor = Global.Instance.GetPointCursor();
            // The pointer cursor is reported only while the toggle can be edited.
            return Owner != null && Owner.CanEdit;
        }
    }
}

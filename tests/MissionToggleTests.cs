/*
 * Tests for a mission-window button that lets the lobby host switch Floppy on or off. Each test
 * opens the mission window through GameStartup and finds the button by object name. It then checks
 * the button's label, anchored positions, state icon, hover text and the config file written on
 * click. Further tests check that a client or a launching drop pod locks the button, and that
 * another mission or a plugin unload puts OptionsToggle back at x 0.
 */
using System.IO;
using System.Linq;
using Pigeon.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Floppy.Tests
{
    public class MissionToggleTests : Host
    {
        /// <summary>
        /// Inactive objects are included so a hidden toggle is still found. Single throws on zero
        /// or several matches, so a duplicated button fails the test.
        /// </summary>
        static DefaultButton Toggle(string name) => Object.FindObjectsByType<DefaultButton>(FindObjectsInactive.Include).Single(b => b.name == name);
        static DefaultButton Floppy => Toggle("FloppyMissionToggle");
        /// <summary>
        /// The cast throws if the component's transform is not a RectTransform.
        /// </summary>
        static float X(Component component) => ((RectTransform)component.transform).anchoredPosition.x;
        static string Label => Floppy.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text;

        /// <summary>
        /// Hovering rewrites the shared HoverInfoDisplay, so the text returned reflects the
        /// toggle's state at the moment of the call.
        /// </summary>
        static string Hover()
        {
            Floppy.Hover(true);
            return HoverInfoDisplay.Instance.Text;
        }

        [Fact]
        public void HostSwitchesFloppyFromTheMissionWindow()
        {
            GameStartup.OpenMissionWindow(new OuroMission());
            Assert.Equal("Floppy", Label);
            // The two buttons split the row: Floppy sits 100 left of centre and OptionsToggle 100
            // right.
            Assert.Equal(-100, X(Floppy));
            Assert.Equal(100, X(Toggle("OptionsToggle")));
            Assert.Equal(Global.Instance.CheckmarkIcon, ((Image)Floppy.SecondaryGraphic).sprite);
            // The main graphic's x follows the state: 18.5 while the checkmark shows, -18.5 once
            // the cross shows.
            Assert.Equal(18.5F, X(Floppy.MainGraphic));
            Assert.Equal(0, X(Toggle("OptionsToggle").MainGraphic));

            // After a right click the config reads Enabled = true. The left click that follows
            // writes Enabled = false.
            Floppy.Click(PointerEventData.InputButton.Right);
            Assert.Contains("Enabled = true", File.ReadAllText(ConfigFile));
            Floppy.Click(PointerEventData.InputButton.Left);
            Assert.Contains("Enabled = false", File.ReadAllText(ConfigFile));
            Assert.Equal(Global.Instance.CrossIcon, ((Image)Floppy.SecondaryGraphic).sprite);
            Assert.Equal(-18.5F, X(Floppy.MainGraphic));
            Assert.Contains("Replace Ouroboros shops with Floppy. Change this before starting or continuing a run.", Hover());
            Assert.True(HoverInfoDisplay.Instance.PointerCursor);

            ((RectTransform)Toggle("OptionsToggle").transform.parent).sizeDelta = new Vector2(600, 300);
            Assert.Equal(-150, X(Floppy));
        }

        [Fact]
        public void OnlyTheHostBeforeDeploymentMayClick()
        {
            // A fresh manager started as a client makes this instance a non-host. Engine.Frame
            // lets the button refresh into its dimmed, labelled state.
            NetworkManager.Singleton = new NetworkManager();
            NetworkManager.Singleton.StartClient();
            GameStartup.OpenMissionWindow(new OuroMission());
            Engine.Frame();
            Assert.Equal("Floppy · HOST", Label);
            Assert.Equal(.55F, Floppy.GetComponent<CanvasGroup>().alpha);
            Assert.Contains("The lobby host chooses whether Floppy appears.", Hover());
            Assert.False(HoverInfoDisplay.Instance.PointerCursor);
            // This click and the one after deployment starts are both ignored, as the final
            // assertion that Enabled is still true shows.
            Floppy.Click(PointerEventData.InputButton.Left);

            // With networking shut down, the launching drop pod alone still locks the button, with
            // a different hover reason.
            NetworkManager.Singleton.Shutdown();
            DropPod.Instance.IsLaunching = true;
            Engine.Frame();
            Assert.Equal("Floppy", Label);
            Assert.Contains("Deployment has already started.", Hover());
            Floppy.Click(PointerEventData.InputButton.Left);
            Assert.True(Horse.Floppy.FloppyPlugin.Instance.Enabled.Value);
        }

        [Fact]
        public void OtherMissionsAndUnloadPutTheNativeToggleBack()
        {
            GameStartup.OpenMissionWindow(new OuroMission());
            // A plain Mission hides the Floppy button and recentres OptionsToggle.
            GameStartup.OpenMissionWindow(new Mission());
            Assert.False(Floppy.gameObject.activeSelf);
            Assert.Equal(0, X(Toggle("OptionsToggle")));

            GameStartup.OpenMissionWindow(new OuroMission());
            Assert.True(Floppy.gameObject.activeSelf);
            // Unload destroys the button, not just hides it, since the search includes inactive
            // objects.
            BepInEx.Bootstrap.Chainloader.Unload();
            Assert.Equal(0, X(Toggle("OptionsToggle")));
            Assert.DoesNotContain(Object.FindObjectsByType<DefaultButton>(FindObjectsInactive.Include), b => b.name == "FloppyMissionToggle");
        }
    }
}

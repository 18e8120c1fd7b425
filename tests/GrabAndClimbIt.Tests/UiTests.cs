/*
 * Builds the UI controls without a running game and drives them with UI Toolkit events, sent the
 * way pointer and click input would arrive. TabBar and DetailsView are checked for their element
 * trees and colours. ModelViewportView is built around a ModelViewerRig that uses the local Model
 * factory, and is then resized, dragged, zoomed, reset and detached. The camera's render count
 * shows which inputs produced a new frame. ViewerMath, ViewerOrbit and ViewerSettings.Clamp are
 * checked with worked numbers, including NaN and out-of-range inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrabAndClimbIt.Ui;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GrabAndClimbIt.Tests
{
    /// <summary>J12: the UI controls through their entry points, with events sent as a person's input would be.</summary>
    public class UiTests
    {
        [Fact]
        public void TabBar_SelectsAClickedTabOnce_PaintsHover_AndIgnoresANumberThatIsNoTab()
        {
            // Records every index passed to the change callback.
            var calls = new List<int>();
            // Index 1 is selected at construction, so its tab is painted PanelLight with a Gold
            // bottom border.
            var bar = new TabBar(new[] { "Settings", "Climb", "About" }, 1, calls.Add);
            Button[] tabs = bar.Root.Children().Cast<Button>().ToArray();
            Assert.Equal(new[] { "Settings", "Climb", "About" }, tabs.Select(t => t.text));
            Assert.Equal(UiKit.PanelLight, tabs[1].style.backgroundColor);
            Assert.Equal(UiKit.Gold, tabs[1].style.borderBottomColor);
            // The same tab is clicked twice, but the callback must fire only once because the
            // second click changes nothing.
            tabs[2].SendEvent(new ClickEvent());
            tabs[2].SendEvent(new ClickEvent());
            Assert.Equal(new[] { 2 }, calls);
            Assert.Equal(2, bar.Selected);
            // The deselected tab loses both its fill and its bottom border.
            Assert.Equal(Color.clear, tabs[1].style.backgroundColor);
            Assert.Equal(Color.clear, tabs[1].style.borderBottomColor);
            tabs[0].SendEvent(new PointerEnterEvent());
            Assert.Equal(UiKit.PanelHover, tabs[0].style.backgroundColor);
            tabs[0].SendEvent(new PointerLeaveEvent());
            Assert.Equal(Color.clear, tabs[0].style.backgroundColor);
            // An index with no tab returns false and leaves both the selection and the callback
            // untouched.
            Assert.False(bar.Select(7));
            Assert.Equal(2, bar.Selected);
            Assert.Single(calls);
            // A start index of 9 with three tabs ends up as 2, the last tab, and a null callback
            // is accepted.
            Assert.Equal(2, new TabBar(new[] { "A", "B", "C" }, 9, null).Selected);
        }

        [Fact]
        public void DetailsView_HeadsEachGroup_WithAColumnHeaderOnlyWhereARowHasAMax()
        {
            var reach = new DetailGroup("Reach");
            reach.Add("Ground", "3.0 m", "3.8 m");
            reach.Add("Air", "2.5 m");
            var timing = new DetailGroup("Timing");
            timing.Add("Reach", "0.25 s/m");
            // Six lines are expected: the Reach title, a column header because Ground has a max,
            // the two rows, then the Timing title and its row with no header, since no Timing row
            // has a max.
            VisualElement[] lines = DetailsView.Build(new[] { reach, timing }, "Now", "Max").Children().ToArray();
            Assert.Equal(6, lines.Length);
            Assert.Equal("Reach", ((Label)lines[0]).text);
            Assert.Equal(new[] { "", "Now", "Max" }, Texts(lines[1]));
            Assert.Equal(new[] { "Ground", "3.0 m", "3.8 m" }, Texts(lines[2]));
            Assert.Equal(new[] { "Air", "2.5 m" }, Texts(lines[3]));
            // A row without a max lets its value label grow to fill the missing column.
            Assert.Equal(1f, lines[3].Children()[1].style.flexGrow);
            Assert.Equal("Timing", ((Label)lines[4]).text);
            Assert.Equal(new[] { "Reach", "0.25 s/m" }, Texts(lines[5]));
        }

        private static string[] Texts(VisualElement row) => row.Children().Cast<Label>().Select(l => l.text).ToArray();

        /// <summary>
        /// The test model has a visible child scaled 1 x 3 x 0.5 with a renderer and a collider,
        /// plus an inactive child with its own renderer. The rig counts 2 renderers, while the
        /// logged size matches the visible mesh.
        /// </summary>
        private static GameObject Model(string id)
        {
            var model = new GameObject(id);
            var mesh = new GameObject("mesh");
            mesh.transform.SetParent(model.transform, false);
            mesh.transform.localScale = new Vector3(1f, 3f, 0.5f);
            mesh.AddComponent<MeshRenderer>();
            mesh.AddComponent<BoxCollider>();
            var hidden = new GameObject("hidden");
            hidden.transform.SetParent(model.transform, false);
            hidden.AddComponent<MeshRenderer>();
            hidden.SetActive(false);
            return model;
        }

        [Fact]
        public void Viewport_ShowsTheModelLaidFlat_RendersOnEveryChange_AndDisposesTheRigWhenLeft()
        {
            EngineLoop.Reset();
            var log = new List<string>();
            var settings = new ViewerSettings();
            VisualElement frame = ModelViewportView.Build("Boat", "boat",
                () => new ModelViewerRig(Model, 8, settings, Color.clear, log.Add), settings, "drag to turn", "Reset", "unavailable");
            GameObject rig = GameObject.Find("Kydl_ViewerRig");
            Camera cam = rig.GetComponentInChildren<Camera>();
            // The mesh is 3 m tall in its own scale, yet its renderer bounds span 3 m along x, so
            // the rig has laid the model on its side.
            Assert.Equal(3f, GameObject.Find("boat").GetComponentInChildren<Renderer>().bounds.size.x, 3);
            Assert.Contains(log, l => l.StartsWith("ModelViewerRig: showing 'boat': 2 renderer(s), size (1, 3, 0.5) m"));
            var image = (Image)frame.Children()[0];
            Button[] buttons = frame.Children()[3].Children().Cast<Button>().ToArray();

            // A zero size gives no render texture. The first real size creates a 400 x 300 texture
            // and renders once.
            frame.SetLayout(0f, 0f);
            Assert.Null(image.image);
            frame.SetLayout(400f, 300f);
            Assert.Equal((400, 300), (image.image.width, image.image.height));
            Assert.Equal(1, cam.renderCount);
            Vector3 start = cam.transform.position;

            // A drag with button 0 moves the camera and costs one render.
            Drag(image, 0, 10f, 0f);
            Assert.Equal(2, cam.renderCount);
            Assert.NotEqual(start.ToString(), cam.transform.position.ToString());
            Drag(image, 1, 40f, 0f);
            Assert.Equal(3, cam.renderCount);
            // The first 4000-pixel drag with button 1 renders, but the repeat does not, so the
            // first drag already reached a limit.
            Drag(image, 1, 4000f, 0f);
            Drag(image, 1, 4000f, 0f);
            Assert.Equal(4, cam.renderCount);
            // The wheel step and the first button's click render once each, taking the count from
            // 4 to 6.
            frame.SendEvent(new WheelEvent { delta = new Vector3(0f, 1f, 0f) });
            buttons[0].SendEvent(new ClickEvent());
            Assert.Equal(6, cam.renderCount);
            // Twelve clicks on the second button add only four renders, 6 to 10, so only four of
            // those clicks change anything.
            for (int i = 0; i < 12; i++) buttons[1].SendEvent(new ClickEvent());
            Assert.Equal(10, cam.renderCount);
            // Reset brings the camera back to its position after the first render, which is render
            // 11.
            buttons[2].SendEvent(new ClickEvent());
            Assert.Equal(start.ToString(), cam.transform.position.ToString());
            // The resize creates a new texture and renders once more, reaching the 12 renders
            // reported on disposal.
            frame.SetLayout(800f, 600f);
            Assert.Equal((800, 600), (image.image.width, image.image.height));

            // Detaching from the panel drops the texture, destroys the rig object and logs the
            // render total.
            frame.SendEvent(new DetachFromPanelEvent());
            Assert.Null(image.image);
            Assert.Null(GameObject.Find("Kydl_ViewerRig"));
            Assert.Contains(log, l => l.StartsWith("ModelViewerRig: disposed after 12 render(s)"));
        }

        /// <summary>
        /// One press, move and release with pointer 1, starting at (100, 100) and moving by (dx,
        /// dy), so each call is a single complete drag.
        /// </summary>
        private static void Drag(Image image, int button, float dx, float dy)
        {
            image.SendEvent(new PointerDownEvent { button = button, pointerId = 1, position = new Vector3(100f, 100f, 0f) });
            image.SendEvent(new PointerMoveEvent { button = button, pointerId = 1, position = new Vector3(100f + dx, 100f + dy, 0f) });
            image.SendEvent(new PointerUpEvent { button = button, pointerId = 1, position = new Vector3(100f + dx, 100f + dy, 0f) });
        }

        [Fact]
        public void Viewport_WithoutAScene_LeavesTheTitledUnavailablePanel()
        {
            // A factory that throws and a factory that returns null must both leave the same
            // fallback, the title plus the unavailable text, at the default height even though
            // settings are null.
            foreach (Func<IModelScene> make in new Func<IModelScene>[] { () => throw new InvalidOperationException("no renderer"), () => null })
            {
                VisualElement frame = ModelViewportView.Build("Boat", "boat", make, null, "hint", "Reset", "3D view unavailable");
                Assert.Equal(new[] { "Boat", "3D view unavailable" }, Texts(frame));
                Assert.Equal(ViewerSettings.FrameHeightDefault, frame.style.height);
            }
        }

        [Fact]
        public void ViewerMath_FitsWrapsClampsAndOrbits()
        {
            // A NaN fourth argument gives the same distance as 30, and very small sizes still give
            // 1.5.
            Assert.Equal(4.105f, ViewerMath.FitDistance(0.5f, 1f, 1f, 30f, 1.5f, 0.1f), 3);
            Assert.Equal(1.5f, ViewerMath.FitDistance(0.01f, 0.01f, 1f, 30f, 1f, 0f));
            Assert.Equal(ViewerMath.FitDistance(0.5f, 1f, 1f, 30f, 1f, 0f), ViewerMath.FitDistance(0.5f, 1f, 1f, float.NaN, 1f, 0f));
            // Yaw wraps into the range -180 to 180, with 180 kept for both 540 and -180. NaN
            // becomes 0.
            Assert.Equal(new[] { -170f, 170f, 180f, 180f, 0f }, new[] { 190f, -190f, 540f, -180f, float.NaN }.Select(ViewerMath.WrapYaw));
            // Results: (100, 120) gives 89, (10, -5) gives 0, and a NaN first argument gives 0.
            Assert.Equal(89f, ViewerMath.ClampPitch(100f, 120f));
            Assert.Equal(0f, ViewerMath.ClampPitch(10f, -5f));
            Assert.Equal(0f, ViewerMath.ClampPitch(float.NaN, 45f));
            // Two steps down with factor 1.25 give 1 / 1.25² = 0.64. Twenty steps up stop at the
            // max 8. A factor below 1 leaves the zoom at 1. A min of 0 still floors the result at
            // 0.01.
            Assert.Equal(0.64f, ViewerMath.StepZoom(1f, -2f, 1.25f, 0.5f, 8f), 4);
            Assert.Equal(8f, ViewerMath.StepZoom(1f, 20f, 1.2f, 0.5f, 8f));
            Assert.Equal(1f, ViewerMath.StepZoom(1f, 3f, 0.9f, 0.5f, 8f));
            Assert.Equal(0.01f, ViewerMath.StepZoom(1f, -60f, 1.2f, 0f, 8f));
            // The vector (3, 4, 0) has length 5 and is scaled to 2.5, giving (1.5, 2, 0) and true.
            // A second call finds it within the limit and returns false. A NaN component resets
            // the vector to zero and reports a change.
            float x = 3f, y = 4f, z = 0f;
            Assert.True(ViewerMath.ClampLength(ref x, ref y, ref z, 2.5f));
            Assert.Equal((1.5f, 2f, 0f), (x, y, z));
            Assert.False(ViewerMath.ClampLength(ref x, ref y, ref z, 2.5f));
            x = float.NaN;
            Assert.True(ViewerMath.ClampLength(ref x, ref y, ref z, 2.5f));
            Assert.Equal((0f, 0f, 0f), (x, y, z));
            // With distance 2 and pitch 30, y = 2·sin 30 = 1 and z = -2·cos 30 ≈ -1.732. Yaw 90
            // swings the camera to x = -2.
            ViewerMath.Orbit(0f, 30f, 2f, out x, out y, out z);
            Assert.Equal((0f, 1f, -1.732f), ((float)Math.Round(x, 3), (float)Math.Round(y, 3), (float)Math.Round(z, 3)));
            ViewerMath.Orbit(90f, 0f, 2f, out x, out y, out z);
            Assert.Equal((-2f, 0f, 0f), ((float)Math.Round(x, 3), (float)Math.Round(y, 3), (float)Math.Round(z, 3)));
        }

        [Fact]
        public void ViewerOrbit_ReportsOnlyRealChanges_WithinItsLimits()
        {
            var orbit = new ViewerOrbit(new ViewerSettings());
            // A fresh orbit already sits at its reset pose, so Reset reports no change.
            Assert.False(orbit.Reset());
            // At 0.4 degrees per pixel, a 10-pixel drag takes yaw from 20 to 16.
            Assert.True(orbit.Drag(10f, 0f));
            Assert.Equal(16f, orbit.Yaw, 3);
            // A huge vertical drag stops at pitch 80, so a further drag the same way reports no
            // change.
            Assert.True(orbit.Drag(0f, 1000f));
            Assert.Equal(80f, orbit.Pitch);
            Assert.False(orbit.Drag(0f, 10f));
            // One wheel step divides the zoom by 1.2, and a zero step reports nothing.
            Assert.True(orbit.Wheel(1f));
            Assert.Equal(1f / 1.2f, orbit.Zoom, 4);
            Assert.False(orbit.Wheel(0f));
            // The pan length is capped at 0.8, so repeating the same push reports no change.
            Assert.True(orbit.Pan(1000f, 0f, 420f));
            Assert.Equal(0.8f, (float)Math.Sqrt(orbit.PanX * orbit.PanX + orbit.PanY * orbit.PanY + orbit.PanZ * orbit.PanZ), 4);
            Assert.False(orbit.Pan(1000f, 0f, 420f));
            Assert.False(orbit.Pan(-5f, 0f, 0.5f));
            // Twenty steps reach the maximum zoom of 8, after which StepZoom returns false.
            for (int i = 0; i < 20; i++) orbit.StepZoom(1f);
            Assert.False(orbit.StepZoom(1f));
            Assert.Equal(8f, orbit.Zoom, 3);
            // Reset now reports a change and restores yaw 20, pitch 12, zoom 1 and no pan.
            Assert.True(orbit.Reset());
            Assert.Equal((20f, 12f, 1f, 0f), (orbit.Yaw, orbit.Pitch, orbit.Zoom, orbit.PanX));
        }

        [Fact]
        public void ViewerSettingsClamp_PutsBadValuesIntoRange_AndHoldsTheStartPitchToTheLimit()
        {
            // Five fields are fixed: the NaN speed becomes 0.4, ZoomMax 50 becomes 20, ZoomMin 0
            // becomes 0.2 and FrameHeight 100 becomes 200. PitchLimit 10 is kept, and StartPitch
            // is pulled down to it.
            var settings = new ViewerSettings { RotateSpeed = float.NaN, ZoomMax = 50f, ZoomMin = 0f, PitchLimit = 10f, FrameHeight = 100f };
            Assert.Equal(5, settings.Clamp());
            Assert.Equal((0.4f, 20f, 0.2f, 200f), (settings.RotateSpeed, settings.ZoomMax, settings.ZoomMin, settings.FrameHeight));
            Assert.Equal((10f, 10f), (settings.PitchLimit, settings.StartPitch));
            // The second call returns 0 because every value is already in range.
            Assert.Equal(0, settings.Clamp());
        }
    }
}

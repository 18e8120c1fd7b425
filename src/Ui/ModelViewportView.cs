using System;
using System.Globalization;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

#nullable enable

namespace GrabAndClimbIt.Ui;

/// <summary>
/// The viewport a mod's window shows in front of the game's 3D model viewer: a framed
/// window showing its active model, with drag/wheel/zoom-button controls and a Reset.
/// The left mouse button rotates, a right-drag pans and the wheel zooms.
/// The frame height, the drag mapping and the clamps come from the <see cref="ViewerSettings"/>
/// the page hands over. Every event is traced at Verbose.
/// </summary>
internal static class ModelViewportView
{
    /// <summary>Smallest texture worth rendering (a hidden tab reports 0x0).</summary>
    private const int MinTexturePixels = 16;

    /// <summary>Lower clamp for the screen-pixels-per-UI-point correction.</summary>
    private const float MinPixelsPerPoint = 0.25f;

    /// <summary>Upper clamp for the screen-pixels-per-UI-point correction.</summary>
    private const float MaxPixelsPerPoint = 8f;

    // Frame geometry: margins and insets of the frame, its labels and its buttons.
    private const float FrameTop = 10f;
    private const float FrameRadius = 4f;
    private const float TextInset = 10f;
    private const float TitleTop = 6f;
    private const float HintBottom = 8f;
    private const float ButtonsRight = 6f;
    private const float ButtonsBottom = 4f;

    /// <summary>
    /// Builds one viewport element for a page.
    /// <paramref name="settings"/> is clamped here (a default set is used when none is given).
    /// A scene that cannot be made leaves a plain panel with the title and the
    /// "unavailable" text in the same box, so the page's other sections keep their place.
    /// </summary>
    internal static VisualElement Build(string? title, string modelId, Func<IModelScene?> makeScene,
        ViewerSettings? settings, string? hint, string? reset, string? unavailable)
    {
        // Clamped before anything reads it, so the frame height and the orbit below only ever see
        // clamped values.
        settings ??= new ViewerSettings();
        settings.Clamp(UiLog.Verbose);

        var frame = new VisualElement { name = "fensaro-viewport" };
        frame.style.flexShrink = 0f;
        frame.style.height = settings.FrameHeight;
        frame.style.marginTop = FrameTop;
        frame.style.backgroundColor = UiKit.Track;
        UiKit.Borders(frame, 1f, UiKit.Border);
        UiKit.Radius(frame, FrameRadius);
        // Clips the image and the labels to the rounded frame.
        frame.style.overflow = Overflow.Hidden;

        IModelScene? scene = null;
        try
        {
            // A throwing factory is caught below, so the page still gets a frame instead of losing
            // the whole section.
            scene = makeScene?.Invoke();
        }
        catch (Exception ex)
        {
            UiLog.Error("ModelViewportView: making the 3D scene failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        // Covers both a null from the factory and an exception; the frame keeps the height set
        // above.
        if (scene == null)
        {
            // No scene (none available, or making it failed): a static area with the title,
            // same box, so the page layout never moves.
            frame.style.justifyContent = Justify.Center;
            frame.style.alignItems = Align.Center;
            frame.Add(UiKit.TextLabel(title ?? "", TextRole.Section));
            frame.Add(UiKit.TextLabel(unavailable ?? "", TextRole.Muted));
            UiLog.Verbose("ModelViewportView: no 3D scene, showing the title '" + title + "' only");
            return frame;
        }

        // The instance is not stored, but the callbacks it registers on the frame and the image
        // refer to it, so it lives as long as those elements do.
        _ = new Viewport(title, modelId, scene, settings, frame, hint, reset);
        return frame;
    }

    /// <summary>
    /// The controls around the 3D scene for one model: drag on the frame, wheel zoom,
    /// +/- buttons, a Reset button - and a texture sized to the frame.
    /// </summary>
    private sealed class Viewport
    {
        private readonly VisualElement _frame;
        private readonly Image _image;
        private readonly string _modelId;
        private readonly ViewerOrbit _orbit;
        private readonly IModelScene _scene;

        /// <summary>Whether a drag is in progress (a button is down on the frame).</summary>
        private bool _dragging;
        /// <summary>Last known pointer position, in UI points.</summary>
        private Vector2 _last;
        /// <summary>Which drag is in progress: true = pan, false = turn.</summary>
        private bool _panning;

        /// <summary>The button that began the drag (-1 = none).</summary>
        private int _dragButton = -1;

        /// <summary>Pointer the drag is tracking (-1 = none), so two pointers do not fight over one drag.</summary>
        private int _pointer = -1;

        internal Viewport(string? title, string modelId, IModelScene scene, ViewerSettings settings,
            VisualElement frame, string? hint, string? reset)
        {
            _scene = scene;
            _frame = frame;
            _modelId = modelId;
            // The orbit gets the same clamped settings that sized the frame.
            _orbit = new ViewerOrbit(settings, UiLog.Verbose);

            // The image fills the frame and receives the pointer events; the labels above it
            // ignore picking, the buttons on top take their own clicks.
            _image = new Image { name = "fensaro-viewport-image", scaleMode = ScaleMode.StretchToFill };
            _image.style.position = Position.Absolute;
            _image.style.left = 0;
            _image.style.top = 0;
            _image.style.right = 0;
            _image.style.bottom = 0;
            // Added first so it sits behind the labels and buttons; later children are drawn over
            // it and are hit-tested before it.
            frame.Add(_image);

            var titleLabel = UiKit.TextLabel(title ?? "", TextRole.Small);
            titleLabel.style.position = Position.Absolute;
            titleLabel.style.left = TextInset;
            titleLabel.style.top = TitleTop;
            // Without this, a drag that starts over the title would hit the label instead of the
            // image and never begin.
            titleLabel.pickingMode = PickingMode.Ignore;
            frame.Add(titleLabel);
            var hintLabel = UiKit.TextLabel(hint ?? "", TextRole.Hint);
            hintLabel.style.position = Position.Absolute;
            hintLabel.style.left = TextInset;
            hintLabel.style.bottom = HintBottom;
            hintLabel.pickingMode = PickingMode.Ignore;
            frame.Add(hintLabel);

            var buttons = new VisualElement { name = "fensaro-viewport-buttons" };
            buttons.style.position = Position.Absolute;
            buttons.style.right = ButtonsRight;
            buttons.style.bottom = ButtonsBottom;
            buttons.style.flexDirection = FlexDirection.Row;
            // Each button goes through Changed, so it redraws only when the orbit reports an
            // actual change.
            buttons.Add(UiControls.Button("+", () => Changed(_orbit.StepZoom(1f), "zoom in button"), small: false));
            buttons.Add(UiControls.Button("-", () => Changed(_orbit.StepZoom(-1f), "zoom out button"), small: false));
            buttons.Add(UiControls.Button(reset ?? "Reset", () => Changed(_orbit.Reset(), "reset button"), small: false));
            frame.Add(buttons);

            // Pointer handling lives on the image, while the wheel is on the frame, so it also
            // zooms over the labels and buttons.
            _image.RegisterCallback<PointerDownEvent>(OnDown);
            _image.RegisterCallback<PointerMoveEvent>(OnMove);
            _image.RegisterCallback<PointerUpEvent>(OnUp);
            // The capture going away without a usable PointerUp would otherwise leave a
            // dangling drag.
            _image.RegisterCallback<PointerCaptureOutEvent>(_ => EndDrag("capture lost"));
            frame.RegisterCallback<WheelEvent>(OnWheel);
            // The only place a texture is sized and the first frame is rendered; until the frame
            // has a usable size nothing is drawn.
            frame.RegisterCallback<GeometryChangedEvent>(_ => OnResized(frame));
            // Leaving the panel tears the viewport down and disposes the scene.
            frame.RegisterCallback<DetachFromPanelEvent>(_ => Teardown());

            // Show before the first draw, so the first texture already has the model on it;
            // the view starts in the Reset pose.
            var shown = _scene.Show(_modelId);
            // The returned flag is not used; the next draw reads the pose from the orbit anyway.
            _orbit.Reset();
            UiLog.Verbose("ModelViewportView: 3D viewport built for '" + _modelId + "', model "
                          + (shown ? "shown" : "NOT shown (see the ModelViewerRig lines above)") + " (" + settings + ")");
        }

        /// <summary>Left or right button down: start a rotate (left) or pan (right) drag and capture the pointer; a second button during a drag is ignored.</summary>
        private void OnDown(PointerDownEvent e)
        {
            // 0 is the left button, 1 the right; others pass through untouched and reach the page.
            if (e.button != 0 && e.button != 1)
            {
                return;
            }
            if (_dragging)
            {
                UiLog.Verbose("ModelViewportView: button " + e.button + " pressed during a " + (_panning ? "pan" : "rotate")
                              + " drag (button " + _dragButton + ") - ignored");
                return;
            }

            _dragging = true;
            _panning = e.button == 1;
            _dragButton = e.button;
            _pointer = e.pointerId;
            _last = new Vector2(e.position.x, e.position.y);
            // Capturing keeps moves and the release coming to the image when the pointer leaves
            // the frame.
            PointerCaptureHelper.CapturePointer(_image, e.pointerId);
            // Stops the page under the viewport from reacting to the same press.
            e.StopPropagation();
            UiLog.Verbose("ModelViewportView: " + (_panning ? "pan" : "rotate") + " drag started at " + P(_last)
                          + " (button " + e.button + ", pointer " + e.pointerId
                          + ", frame " + FrameHeightPx().ToString("0", CultureInfo.InvariantCulture) + " UI px high)");
        }

        /// <summary>Pointer move during a drag: turn or pan; the model is redrawn only when the state actually changed.</summary>
        private void OnMove(PointerMoveEvent e)
        {
            // Moves from any other pointer are ignored, so a second pointer cannot steer this
            // drag.
            if (!_dragging || e.pointerId != _pointer)
            {
                return;
            }

            var p = new Vector2(e.position.x, e.position.y);
            var delta = p - _last;
            // _last is updated even for a zero delta, so the next move measures from the current
            // point.
            _last = p;
            if (delta.sqrMagnitude <= 0f)
            {
                return;
            }

            // Both deltas are in UI points; the frame height, also in points, lets the pan scale
            // points to world units.
            var changed = _panning ? _orbit.Pan(delta.x, delta.y, FrameHeightPx()) : _orbit.Drag(delta.x, delta.y);
            if (changed)
            {
                Draw(null);
            }
            e.StopPropagation();
        }

        /// <summary>The button that began the drag released on the tracked pointer: release the capture and end the drag.</summary>
        private void OnUp(PointerUpEvent e)
        {
            // Only the button that started the drag on the tracked pointer ends it; releasing any
            // other button leaves the drag running.
            if (e.button != _dragButton || e.pointerId != _pointer)
            {
                return;
            }
            // The capture may already be gone, so it is released only while still held.
            if (PointerCaptureHelper.HasPointerCapture(_image, e.pointerId))
            {
                PointerCaptureHelper.ReleasePointer(_image, e.pointerId);
            }
            EndDrag("button " + e.button + " released");
            e.StopPropagation();
        }

        /// <summary>Ends a drag in progress; whichever of a capture-out or the button-up comes first is the only one that logs it.</summary>
        private void EndDrag(string why)
        {
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            _pointer = -1;
            // Logs before _panning is cleared, because the message reads it.
            UiLog.Verbose("ModelViewportView: " + (_panning ? "pan" : "rotate") + " drag ended (" + why + "), view " + _orbit);
            _panning = false;
            _dragButton = -1;
        }

        /// <summary>The frame's height in UI points, used to turn a pan's pixels into world units (<see cref="ViewerOrbit.Pan"/>).</summary>
        private float FrameHeightPx() => _frame.contentRect.height;

        /// <summary>Wheel: zoom via the orbit, and stop the event.</summary>
        private void OnWheel(WheelEvent e)
        {
            // Only the vertical wheel delta zooms.
            var changed = _orbit.Wheel(e.delta.y);
            Changed(changed, "wheel " + e.delta.y.ToString("0.##", CultureInfo.InvariantCulture));
            e.StopPropagation();
        }

        /// <summary>
        /// The frame (re)sized: a texture sized to it and one redraw - nothing while its
        /// area is too small (a hidden tab reports an empty rect).
        /// </summary>
        private void OnResized(VisualElement frame)
        {
            var rect = frame.contentRect;
            var ppp = PixelsPerPoint();
            // Example: a 400x300 point frame at 2 pixels per point gives an 800x600 texture.
            var width = Mathf.RoundToInt(rect.width * ppp);
            var height = Mathf.RoundToInt(rect.height * ppp);
            // A hidden tab reports 0x0; both sides below 16 pixels skip the resize and the draw,
            // and the last texture stays.
            if (width < MinTexturePixels || height < MinTexturePixels)
            {
                UiLog.Verbose("ModelViewportView: frame " + rect.width + "x" + rect.height + " UI px is too small (hidden tab?), no texture");
                return;
            }

            UiLog.Verbose("ModelViewportView: frame " + rect.width.ToString("0", CultureInfo.InvariantCulture)
                          + "x" + rect.height.ToString("0", CultureInfo.InvariantCulture) + " UI px x "
                          + ppp.ToString("0.###", CultureInfo.InvariantCulture) + " = " + width + "x" + height + " screen px");
            // When the scene makes a new texture it has to be handed to the image again, or the
            // image keeps showing the old one.
            if (_scene.Resize(width, height))
            {
                _image.image = _scene.Texture;
            }
            // Always drawn, even when the size stayed the same, so a tab shown again gets a fresh
            // frame.
            Draw("resized");
        }

        /// <summary>
        /// Ratio between screen pixels and UI points for the current panel settings: 1 unless
        /// the panel scales with the screen size, then the target height over the reference
        /// height, clamped.
        /// </summary>
        private static float PixelsPerPoint()
        {
            var settings = UiKit.Settings;
            // A reference height of 0 or below would divide by zero, so it also counts as an
            // unscaled panel.
            if (settings == null || settings.scaleMode != PanelScaleMode.ScaleWithScreenSize || settings.referenceResolution.y <= 0)
            {
                return 1f;
            }
            // Example: a 2160-pixel screen over a 1080 reference height gives 2; the result is
            // held within [0.25, 8].
            return Mathf.Clamp(
                (float)(settings.targetTexture != null ? settings.targetTexture.height : Screen.height)
                / settings.referenceResolution.y,
                MinPixelsPerPoint,
                MaxPixelsPerPoint);
        }

        /// <summary>After a view change request: redraw if <paramref name="changed"/>, otherwise log that the view stayed unchanged.</summary>
        private void Changed(bool changed, string why)
        {
            if (changed)
            {
                Draw(why);
            }
            else
            {
                UiLog.Verbose("ModelViewportView: " + why + " - view unchanged (" + _orbit + ")");
            }
        }

        /// <summary>
        /// Renders the current orbit state into the texture and marks the image for repaint;
        /// logs the reason when one is given.
        /// </summary>
        private void Draw(string why)
        {
            // Renders with the whole orbit state every time; nothing here carries over between
            // draws.
            var rendered = _scene.Render(_orbit.Yaw, _orbit.Pitch, _orbit.Zoom, _orbit.PanX, _orbit.PanY, _orbit.PanZ);
            // The image keeps the same texture object, so it would not repaint on its own after
            // the contents change.
            _image.MarkDirtyRepaint();
            // Drag moves pass null, so a drag does not log every frame.
            if (why != null)
            {
                UiLog.Verbose("ModelViewportView: drawn after " + why + " (" + _orbit + ")" + (rendered ? "" : " - scene did not render"));
            }
        }

        /// <summary>Panel left: drop the texture from the image, then dispose the scene.</summary>
        private void Teardown()
        {
            // The image lets go of the texture before the scene that owns it is disposed.
            _image.image = null;
            _scene.Dispose();
            UiLog.Verbose("ModelViewportView: viewport closed, 3D scene of '" + _modelId + "' disposed");
        }

        private static string P(Vector2 v) => "(" + v.x.ToString("0", CultureInfo.InvariantCulture)
                                              + ", " + v.y.ToString("0", CultureInfo.InvariantCulture) + ")";
    }
}

// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): elements with a style that holds what
// the code sets, children, callbacks per event type and SendEvent to an element's own callbacks.
// SetLayout stands in for the layout pass: it sets contentRect and sends GeometryChangedEvent.
// Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public delegate void EventCallback<in T>(T evt);

    /// <summary>
    /// IStyle is a class of plain values here, while Unity's IStyle is an interface whose members
    /// are wrappers such as StyleFloat and StyleColor.
    /// </summary>
    public sealed class IStyle
    {
        public FlexDirection flexDirection { get; set; }
        public float flexShrink { get; set; } = 1f;
        public float flexGrow { get; set; }
        public float marginLeft { get; set; }
        public float marginRight { get; set; }
        public float marginTop { get; set; }
        public float marginBottom { get; set; }
        public float paddingLeft { get; set; }
        public float paddingRight { get; set; }
        public float paddingTop { get; set; }
        public float paddingBottom { get; set; }
        public float borderTopWidth { get; set; }
        public float borderBottomWidth { get; set; }
        public float borderLeftWidth { get; set; }
        public float borderRightWidth { get; set; }
        public Color borderTopColor { get; set; }
        public Color borderBottomColor { get; set; }
        public Color borderLeftColor { get; set; }
        public Color borderRightColor { get; set; }
        public float borderTopLeftRadius { get; set; }
        public float borderTopRightRadius { get; set; }
        public float borderBottomLeftRadius { get; set; }
        public float borderBottomRightRadius { get; set; }
        public Color backgroundColor { get; set; }
        public Color color { get; set; }
        public float fontSize { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float left { get; set; }
        public float top { get; set; }
        public float right { get; set; }
        public float bottom { get; set; }
        public Position position { get; set; }
        public Overflow overflow { get; set; }
        public Justify justifyContent { get; set; }
        public Align alignItems { get; set; }
        public WhiteSpace whiteSpace { get; set; }
        public List<string> transitionProperty { get; set; } = new List<string>();
    }

    public class VisualElement
    {
        private readonly Dictionary<Type, List<Delegate>> _callbacks = new Dictionary<Type, List<Delegate>>();
        private readonly List<VisualElement> _children = new List<VisualElement>();

        public string name { get; set; }
        public IStyle style { get; } = new IStyle();
        public PickingMode pickingMode { get; set; }
        public Rect contentRect { get; private set; }
        public IReadOnlyList<VisualElement> Children() => _children;

        public void Add(VisualElement child) => _children.Add(child);
        public void MarkDirtyRepaint() { }

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase
        {
            if (!_callbacks.TryGetValue(typeof(T), out List<Delegate> list)) _callbacks[typeof(T)] = list = new List<Delegate>();
            list.Add(callback);
        }

        /// <summary>
        /// Only this element's callbacks for the event's exact type run, at once and in
        /// registration order; Unity dispatches through the panel, trickling down and bubbling up
        /// through the element's ancestors.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            if (!_callbacks.TryGetValue(e.GetType(), out List<Delegate> list)) return;
            foreach (Delegate d in list.ToArray()) d.DynamicInvoke(e);
        }

        /// <summary>The layout pass's result for this element.</summary>
        public void SetLayout(float width, float height)
        {
            contentRect = new Rect(0f, 0f, width, height);
            SendEvent(new GeometryChangedEvent());
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button(Action clicked)
        {
            if (clicked != null) RegisterCallback<ClickEvent>(_ => clicked());
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public sealed class PanelSettings
    {
        public PanelScaleMode scaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public RenderTexture targetTexture { get; set; }
    }

    public abstract class EventBase
    {
        /// <summary>An event goes only to its element's own callbacks here, so there is nothing further to stop.</summary>
        public void StopPropagation() { }
    }

    public abstract class PointerEventBase : EventBase
    {
        public int button { get; set; }
        public int pointerId { get; set; }
        public Vector3 position { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { }
    public sealed class PointerLeaveEvent : PointerEventBase { }
    public sealed class PointerCaptureOutEvent : EventBase { }
    public sealed class ClickEvent : EventBase { }
    public sealed class GeometryChangedEvent : EventBase { }
    public sealed class DetachFromPanelEvent : EventBase { }

    public sealed class WheelEvent : EventBase
    {
        public Vector3 delta { get; set; }
    }

    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, VisualElement> Captures = new Dictionary<int, VisualElement>();

        /// <summary>
        /// Taking the pointer sends no event here, and a holder it replaces hears nothing, while
        /// Unity sends PointerCaptureEvent to the new holder and PointerCaptureOutEvent to the old
        /// one.
        /// </summary>
        public static void CapturePointer(VisualElement element, int pointerId) => Captures[pointerId] = element;

        public static bool HasPointerCapture(VisualElement element, int pointerId) =>
            Captures.TryGetValue(pointerId, out VisualElement e) && e == element;

        /// <summary>Lets go of the pointer; the element that held it gets a PointerCaptureOutEvent.</summary>
        public static void ReleasePointer(VisualElement element, int pointerId)
        {
            if (!HasPointerCapture(element, pointerId)) return;
            Captures.Remove(pointerId);
            element.SendEvent(new PointerCaptureOutEvent());
        }
    }
}

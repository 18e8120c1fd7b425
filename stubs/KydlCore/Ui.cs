// Stand-in for the maker's core library, part KydlCore.Ui: the UI kit's colours, style helpers and
// controls, and the UI log (through ModLog). It styles elements; nothing is drawn.
using System;
using System.Linq;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    public enum TextRole { Body, Label, Hint, Accent, Section, Muted, Small }

    public static class UiKit
    {
        public static readonly Color Border = new Color(0.35f, 0.3f, 0.22f);
        public static readonly Color Track = new Color(0.08f, 0.08f, 0.09f);
        public static readonly Color PanelLight = new Color(0.24f, 0.22f, 0.19f);
        public static readonly Color PanelHover = new Color(0.17f, 0.16f, 0.14f);
        public static readonly Color Gold = new Color(0.93f, 0.76f, 0.35f);
        public static readonly Color Text = new Color(0.92f, 0.9f, 0.86f);
        public static readonly Color Muted = new Color(0.6f, 0.58f, 0.55f);

        /// <summary>The panel settings the UI is drawn with; null when the page draws at one pixel per point.</summary>
        public static PanelSettings Settings { get; set; }

        public static void Pad(VisualElement e, float vertical, float horizontal)
        {
            e.style.paddingTop = e.style.paddingBottom = vertical;
            e.style.paddingLeft = e.style.paddingRight = horizontal;
        }

        public static void Radius(VisualElement e, float radius)
        {
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = radius;
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = radius;
        }

        public static void Borders(VisualElement e, float width, Color color)
        {
            e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = width;
            e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = color;
        }

        /// <summary>The style properties that change gradually.</summary>
        public static void Fade(VisualElement e, params string[] properties) => e.style.transitionProperty = properties.ToList();

        public static void TabText(Button tab, bool active, bool hover) => tab.style.color = active ? Gold : hover ? Text : Muted;

        public static Label TextLabel(string text, TextRole role)
        {
            var label = new Label(text);
            label.style.color = role == TextRole.Accent || role == TextRole.Section ? Gold
                : role == TextRole.Hint || role == TextRole.Muted ? Muted : Text;
            label.style.fontSize = role == TextRole.Section ? 18f : role == TextRole.Small || role == TextRole.Hint ? 12f : 14f;
            return label;
        }
    }

    public static class UiControls
    {
        public static Label Heading(string title) => UiKit.TextLabel(title, TextRole.Section);

        public static Button Button(string text, Action clicked, bool small)
        {
            var button = new Button(clicked) { text = text };
            UiKit.Pad(button, small ? 2f : 4f, small ? 6f : 10f);
            UiKit.Borders(button, 1f, UiKit.Border);
            return button;
        }
    }

    public static class UiLog
    {
        public static void Verbose(string line) => ModLog.Verbose("UI: " + line);
        public static void Error(string line) => ModLog.Error("UI: " + line);
    }
}

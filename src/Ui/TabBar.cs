using System;
using System.Collections.Generic;
using System.Linq;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace GrabAndClimbIt.Ui;

/// <summary>
/// A tab row: one button per tab name given (in order - button 0 gets names[0]), flat,
/// the selected one filled, the others highlighted while hovered, a gold underline under
/// the selection.
/// </summary>
internal sealed class TabBar
{
    private const float RailMargin = 18f;

    private const float RailTop = 8f;

    private const float TabGap = 4f;

    private const float TabPadVertical = 8f;

    private const float TabPadHorizontal = 22f;

    private const float UnderlineWidth = 3f;

    private readonly Action<int> _changed;
    private readonly List<Button> _buttons = new List<Button>();

    /// <summary>
    /// Creates the row with the given tab names (one button each, in order) and selects
    /// <paramref name="selected"/>, clamped into the range of tabs.
    /// </summary>
    internal TabBar(IList<string> names, int selected, Action<int> changed)
    {
        _changed = changed;
        Root = new VisualElement { name = "fensaro-tabs" };
        Root.style.flexDirection = FlexDirection.Row;
        Root.style.flexShrink = 0f;
        Root.style.marginLeft = RailMargin;
        Root.style.marginRight = RailMargin;
        Root.style.marginTop = RailTop;
        Root.style.borderBottomWidth = 1f;
        Root.style.borderBottomColor = UiKit.Border;

        for (var i = 0; i < names.Count; i++)
        {
            // Each lambda needs its own copy of the index; the loop variable is shared by every
            // pass of the loop.
            var captured = i;
            var button = new Button(() => Select(captured)) { text = names[i] };
            button.style.flexShrink = 0f;
            button.style.marginLeft = 0f;
            button.style.marginRight = TabGap;
            button.style.marginTop = 0f;
            button.style.marginBottom = 0f;
            UiKit.Pad(button, TabPadVertical, TabPadHorizontal);
            button.style.borderTopWidth = 0f;
            button.style.borderLeftWidth = 0f;
            button.style.borderRightWidth = 0f;
            // Every tab has the same underline width, coloured clear unless selected, so a change
            // of selection does not shift the row.
            button.style.borderBottomWidth = UnderlineWidth;
            UiKit.Radius(button, 0f);
            // The fill and the text colour change gradually on hover and selection.
            UiKit.Fade(button, "background-color", "color");
            // Hover only repaints that one button; the selection stays the same.
            button.RegisterCallback<PointerEnterEvent>(_ => Paint(captured, true));
            button.RegisterCallback<PointerLeaveEvent>(_ => Paint(captured, false));
            _buttons.Add(button);
            Root.Add(button);
        }

        // Show, not Select, so the first selection does not call the callback. With no names the
        // index becomes 0 while there are no buttons.
        Show(Mathf.Clamp(selected, 0, Math.Max(0, names.Count - 1)));
        UiLog.Verbose("TabBar: built with " + names.Count + " tab(s) [" + string.Join(", ", names) + "], selected " + Selected);
    }

    /// <summary>The row to add into a page.</summary>
    internal VisualElement Root { get; }

    /// <summary>The selected tab number (the order the names were given in, 0-based).</summary>
    internal int Selected { get; private set; } = -1;

    /// <summary>
    /// Switches to tab <paramref name="index"/> (restyling every button and calling the
    /// callback). Returns false - nothing changed - when that number is not one of this
    /// row's tabs.
    /// </summary>
    internal bool Select(int index)
    {
        if (index < 0 || index >= _buttons.Count)
        {
            UiLog.Verbose("TabBar: tab " + index + " does not exist (" + _buttons.Count + " tabs), selection stays " + Selected);
            // Nothing changes and no callback is made; the result is whether index is already the
            // selection.
            return Selected == index;
        }
        if (index == Selected)
        {
            // Choosing the current tab again makes no callback and returns true.
            return Selected == index;
        }
        UiLog.Verbose("TabBar: tab " + Selected + " -> " + index + " ('" + _buttons[index].text + "')");
        // Selected and the styles are updated before the callback, so the callback sees the new
        // tab.
        Show(index);
        _changed?.Invoke(index);
        return Selected == index;
    }

    /// <summary>Sets the selection and repaints every button un-hovered.</summary>
    private void Show(int index)
    {
        Selected = index;
        for (var i = 0; i < _buttons.Count; i++)
        {
            Paint(i, false);
        }
    }

    /// <summary>The button's fill: selected PanelLight, hovered PanelHover, clear otherwise.</summary>
    private static Color TabBackground(bool active, bool hover)
        => active ? UiKit.PanelLight : hover ? UiKit.PanelHover : Color.clear;

    /// <summary>Writes <paramref name="index"/>'s styles from its selection and hover state.</summary>
    private void Paint(int index, bool hover)
    {
        var item = _buttons[index];
        var active = index == Selected;
        item.style.backgroundColor = TabBackground(active, hover);
        UiKit.TabText(item, active, hover);
        // The underline is gold only on the selected tab, whether or not it is hovered.
        item.style.borderBottomColor = active ? UiKit.Gold : Color.clear;
    }
}

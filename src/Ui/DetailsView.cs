/*
 * Builds a UI Toolkit panel that shows groups of labelled values, where a row may also carry a
 * second "max" value. Build walks the groups in order, and AddGroup gives each group a heading,
 * then one horizontal row per entry. A group gets a two-column header only when at least one of
 * its rows has a max value. Rows are made of cells that either have a fixed width, to line up the
 * label and the two value columns, or stretch to fill the rest of the row. The total row count is
 * logged once the panel is built.
 */
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace GrabAndClimbIt.Ui
{
    internal sealed class DetailGroup
    {
        internal readonly string Title;
        internal readonly List<DetailRow> Rows = new List<DetailRow>();

        internal DetailGroup(string title)
        {
            // A null title becomes an empty string, so the heading and ToString never get null.
            Title = title ?? "";
        }

        /// <summary>
        /// Rows are appended in call order, which is the order they are displayed in. The row is
        /// returned so the caller can keep it.
        /// </summary>
        internal DetailRow Add(string label, string value, string maxValue = "")
        {
            var row = new DetailRow(label, value, maxValue);
            Rows.Add(row);
            return row;
        }

        public override string ToString()
        {
            return Title + " (" + Rows.Count + " rows)";
        }
    }

    internal sealed class DetailRow
    {
        internal readonly string Label;
        internal readonly string MaxValue;
        internal readonly string Value;

        /// <summary>
        /// Null parts become empty strings, so HasMax only has to test the length.
        /// </summary>
        internal DetailRow(string label, string value, string maxValue = "")
        {
            Label = label ?? "";
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        /// <summary>
        /// An omitted, null or empty max all mean the row has no max column.
        /// </summary>
        internal bool HasMax { get { return MaxValue.Length > 0; } }

        public override string ToString()
        {
            return Label + " = " + Value + (HasMax ? " -> " + MaxValue : "");
        }
    }

    internal static class DetailsView
    {
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;
        private const float RowGap = 2f;

        /// <summary>
        /// A null group list is treated as empty, and the empty container is still returned. Both
        /// header texts are used only by groups that have a max row.
        /// </summary>
        internal static VisualElement Build(IList<DetailGroup> groups,
            string qualityHeader, string maxQualityHeader)
        {
            var box = new VisualElement { name = "kydl-details" };
            box.style.flexShrink = 0f;
            int rows = 0;
            foreach (var g in groups ?? new List<DetailGroup>())
                rows += AddGroup(box, g, qualityHeader, maxQualityHeader);
            UiLog.Verbose("DetailsView: " + (groups != null ? groups.Count : 0) + " group(s), " + rows
                + " row(s)");
            return box;
        }

        private static int AddGroup(VisualElement box, DetailGroup g, string qualityHeader,
            string maxQualityHeader)
        {
            box.Add(UiControls.Heading(g.Title));

            // This is decided for each group separately: one row with a max value turns the column
            // header on for the whole group.
            bool blockHasMax = false;
            foreach (var row in g.Rows) blockHasMax = blockHasMax || row.HasMax;
            if (blockHasMax) box.Add(ColumnHeader(qualityHeader, maxQualityHeader));

            int rows = 0;
            foreach (var row in g.Rows)
            {
                box.Add(StatRow(row, blockHasMax));
                rows++;
            }
            return rows;
        }

        private static VisualElement ColumnHeader(string q, string max)
        {
            var row = RowBox();
            // The empty first cell has the label width, so the two header captions sit above the
            // value and max columns.
            row.Add(Cell("", LabelWidth, TextRole.Label));
            row.Add(Cell(q ?? "", ValueWidth, TextRole.Label));
            row.Add(Cell(max ?? "", ValueWidth, TextRole.Label));
            return row;
        }

        private static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            var line = RowBox();
            line.Add(Cell(row.Label, LabelWidth, TextRole.Hint));
            // The value cell gets a fixed width only when a max cell follows it. Otherwise -1
            // makes it stretch. In a group with max values, a row without one shows a wide value
            // cell and no third cell.
            line.Add(Cell(row.Value, blockHasMax && row.HasMax ? ValueWidth : -1f, TextRole.Body));
            if (blockHasMax && row.HasMax)
                line.Add(Cell(row.MaxValue, ValueWidth, TextRole.Accent));
            return line;
        }

        private static VisualElement RowBox()
        {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.FlexStart;
            line.style.flexShrink = 0f;
            line.style.marginTop = RowGap;
            line.style.marginBottom = RowGap;
            return line;
        }

        /// <summary>
        /// A negative width means the cell grows and shrinks with the row. Any width of zero or
        /// more is fixed and will not shrink. Normal white-space lets long text wrap inside the
        /// cell.
        /// </summary>
        private static Label Cell(string content, float width, TextRole role)
        {
            var label = UiKit.TextLabel(content, role);
            label.style.whiteSpace = WhiteSpace.Normal;
            if (width >= 0f)
            {
                label.style.width = width;
                label.style.flexShrink = 0f;
            }
            else
            {
                label.style.flexGrow = 1f;
                label.style.flexShrink = 1f;
            }
            return label;
        }
    }
}

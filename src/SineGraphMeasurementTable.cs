/*
 * Shows a two-column overlay table of angle and value strings, with a header row above a
 * virtualised ListView and a placeholder label that stands in for the list while it is empty. Rows
 * live in a private list that is the ListView's items source. Add appends to that list and
 * ClearAll empties it, and each then calls RefreshItems so the view rebinds. The ListView builds
 * row elements with CreateRowElement and fills them with BindRowElement, which finds the two cells
 * by their fixed names. ShowPlaceholder and EnsurePlaceholderHidden switch display between
 * placeholder and list, and a flag makes repeated calls do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Overlay list used by Sine Graph mode to display measured value/angle pairs.
/// </summary>
public class SineGraphMeasurementTable : VisualElement
{
    private const string BaseStyleResource = "ListMeasurement";
    private const string OverlayStyleResource = "SineGraphMeasurementTable";
    private const string OverlayClass = "sine-graph-measurement-table";
    private const string RootClass = "list-measurement";
    private const string RootVisibleClass = "visible";
    private const string HeaderClass = "header";
    private const string RowClass = "cell-row";
    private const string CellClass = "cell";
    private const string ValueCellClass = "cell--value";
    private const string ScrollClass = "scroll-items";
    private const string PlaceholderClass = "sine-graph-measurement-table__placeholder";
    private const string LeftPlacementClass = "sine-graph-measurement-table--left";
    private const string RightPlacementClass = "sine-graph-measurement-table--right";
    private const string LeftCellName = "sine-graph-measurement-table__left-cell";
    private const string RightCellName = "sine-graph-measurement-table__right-cell";

    /// <summary>
    /// Only selects which placement class the constructor adds to the root element.
    /// </summary>
    public enum TablePlacement
    {
        Left,
        Right
    }

    /// <summary>
    /// Immutable angle/value pair kept as display text; neither string is parsed.
    /// </summary>
    private readonly struct MeasurementRow
    {
        public MeasurementRow(string angle, string value)
        {
            Angle = angle;
            Value = value;
        }

        public string Angle { get; }
        public string Value { get; }
    }

    private readonly List<MeasurementRow> _measurements = new();
    private readonly ListView _listView;
    private readonly Label _placeholder;
    private readonly string _valueHeaderLabel;
    /// <summary>
    /// Starts false, so the first ShowPlaceholder call, made in the constructor, passes its guard
    /// and applies the display styles.
    /// </summary>
    private bool _isPlaceholderVisible;

    public SineGraphMeasurementTable(string valueHeaderLabel, TablePlacement placement)
    {
        // A null label falls back to "Value", which feeds both the value column header and the
        // placeholder text.
        _valueHeaderLabel = valueHeaderLabel ?? "Value";

        // Each sheet is added only when Resources.Load finds it; a missing resource is skipped.
        var baseStyle = Resources.Load<StyleSheet>(BaseStyleResource);
        if (baseStyle != null)
        {
            styleSheets.Add(baseStyle);
        }

        var overlayStyle = Resources.Load<StyleSheet>(OverlayStyleResource);
        if (overlayStyle != null)
        {
            styleSheets.Add(overlayStyle);
        }

        pickingMode = PickingMode.Position;
        AddToClassList(OverlayClass);
        AddToClassList(RootClass);
        AddToClassList(RootVisibleClass);
        AddToClassList(placement == TablePlacement.Left
            ? LeftPlacementClass
            : RightPlacementClass);
        style.flexDirection = FlexDirection.Column;
        // With minHeight 0 here and on the list, and flexGrow 1 on the list, the list takes the
        // height left under the header instead of forcing the column taller.
        style.minHeight = 0;

        Add(CreateHeader());

        // DynamicHeight virtualisation lets rows differ in height. itemsSource is the live
        // _measurements list, and the view picks up changes only after RefreshItems.
        _listView = new ListView
        {
            pickingMode = PickingMode.Position,
            selectionType = SelectionType.None,
            virtualizationMethod = CollectionVirtualizationMethod.DynamicHeight,
            itemsSource = _measurements,
            makeItem = CreateRowElement,
            bindItem = BindRowElement
        };
        _listView.AddToClassList(ScrollClass);
        _listView.style.flexGrow = 1;
        _listView.style.minHeight = 0;
        Add(_listView);

        _placeholder = new Label($"No {_valueHeaderLabel} measurements")
        {
            pickingMode = PickingMode.Ignore
        };
        _placeholder.AddToClassList(CellClass);
        _placeholder.AddToClassList(PlaceholderClass);
        Add(_placeholder);

        // The table starts in the empty state, with the placeholder shown and the list hidden.
        ShowPlaceholder();
    }

    /// <summary>
    /// Empties the rows and returns to the placeholder; on an empty table nothing visible changes.
    /// </summary>
    public void ClearAll()
    {
        _measurements.Clear();
        _listView.RefreshItems();
        ShowPlaceholder();
    }

    /// <summary>
    /// This overload takes two strings, so it sits beside VisualElement.Add(VisualElement), which
    /// the constructor uses to attach children. The placeholder is hidden before the row is
    /// appended. Example: Add("90", "1.2") on an empty table shows one row with 90 in the left cell
    /// and 1.2 in the right.
    /// </summary>
    public void Add(string angle, string value)
    {
        EnsurePlaceholderHidden();
        _measurements.Add(new MeasurementRow(angle, value));
        _listView.RefreshItems();
    }

    private VisualElement CreateHeader()
    {
        var header = new VisualElement
        {
            pickingMode = PickingMode.Ignore
        };
        header.AddToClassList(HeaderClass);
        header.Add(CreateHeaderCell("Angle"));
        header.Add(CreateHeaderCell(_valueHeaderLabel, isValueCell: true));
        return header;
    }

    /// <summary>
    /// Header and row cells share the cell class, and the value column also gets the value class;
    /// flexGrow 1 lets both cells grow to fill the row.
    /// </summary>
    private Label CreateHeaderCell(string text, bool isValueCell = false)
    {
        var label = new Label(text)
        {
            pickingMode = PickingMode.Ignore
        };
        label.AddToClassList(CellClass);
        if (isValueCell)
        {
            label.AddToClassList(ValueCellClass);
        }

        label.style.flexGrow = 1;
        return label;
    }

    private Label CreateRowCell(string text, bool isValueCell = false)
    {
        var label = new Label(text)
        {
            pickingMode = PickingMode.Ignore
        };
        label.AddToClassList(CellClass);
        if (isValueCell)
        {
            label.AddToClassList(ValueCellClass);
        }

        label.style.flexGrow = 1;
        return label;
    }

    /// <summary>
    /// Cells start empty and are named so BindRowElement can find them again when the ListView
    /// reuses this element for another index.
    /// </summary>
    private VisualElement CreateRowElement()
    {
        var row = new VisualElement
        {
            pickingMode = PickingMode.Ignore
        };
        row.AddToClassList(RowClass);
        row.style.flexDirection = FlexDirection.Row;

        var leftCell = CreateRowCell(string.Empty);
        leftCell.name = LeftCellName;
        row.Add(leftCell);

        var rightCell = CreateRowCell(string.Empty, isValueCell: true);
        rightCell.name = RightCellName;
        row.Add(rightCell);

        return row;
    }

    private void BindRowElement(VisualElement element, int index)
    {
        // An out-of-range index leaves the row's previous text untouched.
        if (index < 0 || index >= _measurements.Count)
        {
            return;
        }

        var data = _measurements[index];
        var leftCell = element.Q<Label>(LeftCellName);
        var rightCell = element.Q<Label>(RightCellName);

        if (leftCell != null)
        {
            leftCell.text = data.Angle;
        }

        if (rightCell != null)
        {
            rightCell.text = data.Value;
        }
    }

    /// <summary>
    /// The flag skips redundant style writes; after either method, exactly one of placeholder and
    /// list is displayed.
    /// </summary>
    private void ShowPlaceholder()
    {
        if (_isPlaceholderVisible)
        {
            return;
        }

        _isPlaceholderVisible = true;
        _placeholder.style.display = DisplayStyle.Flex;
        _listView.style.display = DisplayStyle.None;
    }

    private void EnsurePlaceholderHidden()
    {
        if (!_isPlaceholderVisible)
        {
            return;
        }

        _isPlaceholderVisible = false;
        _placeholder.style.display = DisplayStyle.None;
        _listView.style.display = DisplayStyle.Flex;
    }
}

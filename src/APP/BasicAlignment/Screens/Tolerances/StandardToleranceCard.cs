/*
 * Builds a selectable card for one tolerance: a header with the name, the RPM text and, for
 * personalized tolerances only, a remove button, above a two-row table of four metric cells. The
 * cells are created in a fixed order, index 0 to 3: excellent offset, excellent angle, acceptable
 * offset, acceptable angle. Their unit and value labels are kept in two parallel arrays at those
 * indices, and SetContent refills them through UpdateMetric. A click anywhere on the card reports
 * its current tolerance to the selection callback, while the selected style changes only through
 * SetSelected.
 */
using System;
using System.Globalization;
using Libraries;
using Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Tolerances
{
internal sealed class StandardToleranceCard : VisualElement
{
    /// <summary>
    /// Chooses only the excellent or acceptable cell class name; it has no other effect.
    /// </summary>
    private enum MetricAccent
    {
        Excellent,
        Acceptable
    }

    private enum MetricType
    {
        Offset,
        Angle
    }
    private const string USSRoot = "standard-card";
    private const string USSSelected = "standard-card--selected";

    private const string USSHeader = USSRoot + "__header";
    private const string USSHeaderRight = USSHeader + "-right";
    private const string USSTitle = USSRoot + "__title";
    private const string USSRpm = USSRoot + "__rpm";
    private const string USSMenu = USSRoot + "__menu";

    private const string USSMetrics = USSRoot + "__metrics";
    private const string USSMetricTableRow = USSRoot + "__table-row";
    private const string USSMetricRowHeader = USSMetricTableRow + "--header";
    private const string USSMetricRowValues = USSMetricTableRow + "--values";
    private const string USSMetricCell = USSRoot + "__table-cell";
    private const string USSMetricCellHeader = USSMetricCell + "--header";
    private const string USSMetricCellExcellent = USSMetricCell + "--excellent";
    private const string USSMetricCellAcceptable = USSMetricCell + "--acceptable";
    private const string USSMetricLabel = USSRoot + "__metric-label";
    private const string USSMetricValue = USSRoot + "__metric-value";
    private const string USSMetricIcon = USSRoot + "__metric-icon";
    private const string USSMetricIconOffset = USSMetricIcon + "--offset";
    private const string USSMetricIconAngle = USSMetricIcon + "--angle";
    private const string USSNoRightBorderRadius = "no-right-border-radius";
    private const string USSNoLeftBorderRadius = "no-left-border-radius";
    private const string USSMetricCellSeparator = USSRoot + "__cell--separator";

    private readonly Action<Tolerance> _onSelected;
    private readonly Action<Tolerance> _onRemove;
    /// <summary>
    /// Indexed 0..3 in the same order as the CreateMetricCell calls, so the size must match the
    /// four cells.
    /// </summary>
    private readonly Label[] _unitLabels = new Label[4];
    private readonly Label _titleLabel;
    private readonly Label _rpmLabel;
    private readonly Label[] _valueLabels = new Label[4];
    private readonly Button _menuButton;
    private readonly VisualElement _headerRow;
    private readonly VisualElement _valueRow;

    /// <summary>
    /// Replaced on each SetContent, so the click and remove callbacks pass the tolerance that was
    /// last shown.
    /// </summary>
    public Tolerance Tolerance { get; private set; }
    public bool IsPersonalized { get; }

    public StandardToleranceCard(Tolerance tolerance, bool IsPersonalized, string offsetUnits, string fissureUnits, Action<Tolerance> onSelected, Action<Tolerance> onRemove)
    {
        _onSelected = onSelected;
        _onRemove = onRemove;
        // The parameter has the same name as the property, so this. is needed to assign the
        // get-only property rather than the parameter.
        this.IsPersonalized = IsPersonalized;

        AddToClassList(USSRoot);

        // Header
        VisualElement header = new VisualElement();
        header.AddToClassList(USSHeader);

        _titleLabel = new Label();
        _titleLabel.AddToClassList(USSTitle);
        header.Add(_titleLabel);

        VisualElement headerRight = new VisualElement();
        headerRight.AddToClassList(USSHeaderRight);

        _rpmLabel = new Label();
        _rpmLabel.AddToClassList(USSRpm);
        headerRight.Add(_rpmLabel);

        if (IsPersonalized)
        {
            _menuButton = new Button();
            _menuButton.AddToClassList(USSMenu);
            // The lambda reads Tolerance at click time, so it reports the tolerance set by the
            // latest SetContent.
            _menuButton.clicked += () => _onRemove?.Invoke(Tolerance);
            // Stops the click from bubbling up to the card, so pressing remove does not also fire
            // the card's selection callback.
            _menuButton.RegisterCallback<ClickEvent>(static evt => evt.StopPropagation());
            headerRight.Add(_menuButton);
        }

        header.Add(headerRight);
        Add(header);

        // Metrics table
        VisualElement metricsContainer = new VisualElement();
        metricsContainer.AddToClassList(USSMetrics);

        _headerRow = new VisualElement();
        _headerRow.AddToClassList(USSMetricTableRow);
        _headerRow.AddToClassList(USSMetricRowHeader);

        _valueRow = new VisualElement();
        _valueRow.AddToClassList(USSMetricTableRow);
        _valueRow.AddToClassList(USSMetricRowValues);

        metricsContainer.Add(_headerRow);
        metricsContainer.Add(_valueRow);

        // The call order fixes both the array indices and the visual column order. Index 2, the
        // first acceptable cell, gets the separator.
        CreateMetricCell(MetricAccent.Excellent, MetricType.Offset, offsetUnits, 0);
        CreateMetricCell(MetricAccent.Excellent, MetricType.Angle, fissureUnits, 1);
        CreateMetricCell(MetricAccent.Acceptable, MetricType.Offset, offsetUnits, 2);
        CreateMetricCell(MetricAccent.Acceptable, MetricType.Angle, fissureUnits, 3);

        Add(metricsContainer);

        RegisterCallback<ClickEvent>(OnCardClicked);
        // Fills Tolerance and all labels at once, replacing the placeholder values set during cell
        // creation.
        SetContent(tolerance, offsetUnits, fissureUnits);
    }

    public void SetSelected(bool selected)
    {
        EnableInClassList(USSSelected, selected);
    }

    public void SetContent(Tolerance tolerance, string offsetUnits, string fissureUnits)
    {
        Tolerance = tolerance;

        _titleLabel.text = tolerance.Name;
        // Wraps the RPM figure in bold rich-text tags and follows it with the localized RPM word.
        // For example, MinRpm 1500 and MaxRpm 3000 give <b>1500 - 3000</b> and then that word.
        _rpmLabel.text = "<b>" + PrintRpm(tolerance) + "</b> " + I18n.Current.Rpm;

        UpdateMetric(0, tolerance.ExcellentOffset, offsetUnits, MetricType.Offset);
        UpdateMetric(1, tolerance.ExcellentFissure, fissureUnits, MetricType.Angle);
        UpdateMetric(2, tolerance.AcceptableOffset, offsetUnits, MetricType.Offset);
        UpdateMetric(3, tolerance.AcceptableFissure, fissureUnits, MetricType.Angle);
    }

    private void OnCardClicked(ClickEvent _)
    {
        _onSelected?.Invoke(Tolerance);
    }

    private void CreateMetricCell(MetricAccent accent, MetricType type, string units, int index)
    {
        // Header cell with icon + units
        VisualElement headerCell = new VisualElement();
        headerCell.AddToClassList(USSMetricCell);
        headerCell.AddToClassList(USSMetricCellHeader);
        // The header cell and the value cell of a column share the same accent class, so both are
        // coloured alike.
        headerCell.AddToClassList(accent == MetricAccent.Excellent
            ? USSMetricCellExcellent
            : USSMetricCellAcceptable);


        VisualElement icon = new VisualElement();
        icon.AddToClassList(USSMetricIcon);
        icon.AddToClassList(type == MetricType.Offset
            ? USSMetricIconOffset
            : USSMetricIconAngle);

        // A null unit becomes an empty label here. Later SetContent calls assign the units
        // directly, without this fallback.
        Label unitsLabel = new Label(units ?? string.Empty);
        unitsLabel.AddToClassList(USSMetricLabel);

        headerCell.Add(icon);
        headerCell.Add(unitsLabel);

        // Value cell
        VisualElement valueCell = new VisualElement();
        valueCell.AddToClassList(USSMetricCell);
        valueCell.AddToClassList(accent == MetricAccent.Excellent
            ? USSMetricCellExcellent
            : USSMetricCellAcceptable);

        // Placeholder text, kept until UpdateMetric writes the formatted value.
        Label valueLabel = new Label("--");
        valueLabel.AddToClassList(USSMetricValue);
        valueCell.Add(valueLabel);

        _unitLabels[index] = unitsLabel;
        _valueLabels[index] = valueLabel;

        // Border radius classes
        if (type == MetricType.Offset)
        {
            // Offset cells sit to the left of their angle partner, so they drop the right corner
            // radius and angle cells drop the left one. This joins each offset/angle pair into a
            // single block.
            headerCell.AddToClassList(USSNoRightBorderRadius);
            valueCell.AddToClassList(USSNoRightBorderRadius);
        }
        else
        {
            headerCell.AddToClassList(USSNoLeftBorderRadius);
            valueCell.AddToClassList(USSNoLeftBorderRadius);
        }

        // Index 2 starts the acceptable pair, so the separator falls between the excellent and
        // acceptable pairs.
        if (index == 2)
        {
            headerCell.AddToClassList(USSMetricCellSeparator);
            valueCell.AddToClassList(USSMetricCellSeparator);
        }

        _headerRow.Add(headerCell);
        _valueRow.Add(valueCell);
    }

    private void UpdateMetric(int index, float value, string units, MetricType type)
    {
        // Both arrays are filled by CreateMetricCell in the constructor, so these checks only
        // matter for an index that was never created.
        if (_unitLabels[index] != null)
        {
            _unitLabels[index].text = units;
        }

        if (_valueLabels[index] != null)
        {
            _valueLabels[index].text = FormatValue(value, type);
        }
    }

    private static string FormatValue(float value, MetricType type)
    {
        // Angles always show two decimals, so 0.5 becomes "0.50". Offsets show up to two decimals
        // with trailing zeros dropped, so 0.5 becomes "0.5", 2 becomes "2" and 1.234 becomes
        // "1.23". The invariant culture keeps a dot as the separator whatever the device locale.
        if (type == MetricType.Angle)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string PrintRpm(Tolerance tolerance)
    {
        // A positive MaxRpm means a range, printed as MinRpm - MaxRpm, for example 1000 - 3000.
        // Zero or a negative value falls back to the single Rpm value.
        if (tolerance.MaxRpm > 0)
        {
            return $"{tolerance.MinRpm} - {tolerance.MaxRpm}";
        }

        return tolerance.Rpm.ToString(CultureInfo.InvariantCulture);
    }
}
}

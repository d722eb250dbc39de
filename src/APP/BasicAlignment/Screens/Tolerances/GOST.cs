/*
 * Builds a GOST tolerance table. The header holds the title, a filled three-star indicator and the
 * current RPM. Below it are a column header and one row for each of the Minimal, Standard and High
 * accuracies. Each row shows the offset and fissure values from ToleranceGOST.CreateTolerance for
 * the RPM, unit type and coupling type read at construction, so the values do not follow later
 * setting changes. Clicking a row forwards the accuracy to Models.Tolerances. SetAccuracy
 * highlights one row and remembers it in _currentAccuracy so the next call can undo that
 * highlight.
 */
using System;
using System.Globalization;
using Libraries;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Tolerances
{
    [UxmlElement]
    public partial class GOST : VisualElement
    {
        /// <summary>
        /// Name passed to Resources.Load for the style sheet the constructor attaches.
        /// </summary>
        public static string StyleResource = "GOST";
        /// <summary>
        /// Header indicator with three stars; SetAccuracy sets how many of them are active.
        /// </summary>
        AccuracyStars _accuracyStars;
        (VisualElement, AccuracyStars) _minimalAccuracy;
        (VisualElement, AccuracyStars) _standardAccuracy;
        (VisualElement, AccuracyStars) _highAccuracy;
        (VisualElement, AccuracyStars) _currentAccuracy;

        /// <summary>
        /// Class names shared with the GOST style sheet; every element here is styled only through
        /// these.
        /// </summary>
        static class USS
        {
            public const string Root = "gost";
            public const string Header = "gost-header";
            public const string HeaderTitle = "gost-header__title";
            public const string HeaderRPM = "gost-header__rpm";
            public const string Row = "gost-row";
            public const string RowActive = "gost-row--active";
            public const string RowValues = "gost-row--values";
            public const string Cell = "gost-cell";
            public const string CellSmall = "gost-cell--small";
            public const string CellStar = "gost-cell--star";
            public const string CellRightNoRadius = "gost-cell--right-no-radius";
            public const string CellLeftNoRadius = "gost-cell--left-no-radius";
            public const string CellOffsetIcon = "gost-cell__offset-icon";
            public const string CellFissureIcon = "gost-cell__fissure-icon";
            public const string CellUnit = "gost-cell__unit";
        }

        /// <summary>
        /// Builds the whole table eagerly, reading localization, RPM, unit type and coupling type
        /// once.
        /// </summary>
        public GOST()
        {
            Localization l10n = I18n.Current;
            
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USS.Root);
            
            VisualElement header = VisualElementTools.CreateElement(USS.Header);
            Label label = VisualElementTools.CreateElement(new Label(l10n.tolerances.GostName), USS.HeaderTitle);
            _accuracyStars = new AccuracyStars(3, 0, AccuracyStars.Type.Filled);
            // The RPM is baked into the label text, so a later RPM change does not update it.
            Label valueRPM = VisualElementTools.CreateElement(new Label($"<b>{MeasurementSetup.Instance.Rpm}</b> {l10n.Rpm}"), USS.HeaderRPM);
            header.Add(label);
            header.Add(_accuracyStars);
            header.Add(valueRPM);
            
            VisualElement tableHeader = CreateTableHeader();
            
            ToleranceGOST.Accuracy minimalAccuracy = ToleranceGOST.Accuracy.Minimal;
            ToleranceGOST.Accuracy standardAccuracy = ToleranceGOST.Accuracy.Standard;
            ToleranceGOST.Accuracy highAccuracy = ToleranceGOST.Accuracy.High;

            Libraries.TelmeZaAlgorithms.Units unitType = Settings.Instance.UnitType;
            // Passed to every CreateTolerance call; CreateTableHeader reads the same setting again
            // on its own.
            bool isSpacerCoupling = Settings.Instance.CouplingType == CouplingType.SpacerShaft;

            Tolerance minimalTolerance = ToleranceGOST.CreateTolerance(minimalAccuracy, MeasurementSetup.Instance.Rpm, unitType, isSpacerCoupling);
            Tolerance standardTolerance = ToleranceGOST.CreateTolerance(standardAccuracy, MeasurementSetup.Instance.Rpm, unitType, isSpacerCoupling);
            Tolerance highTolerance = ToleranceGOST.CreateTolerance(highAccuracy, MeasurementSetup.Instance.Rpm, unitType, isSpacerCoupling);

            // InvariantCulture keeps the decimal separator the same whatever the device locale is.
            _minimalAccuracy = CreateAccuracyRow(minimalAccuracy, minimalTolerance.ExcellentOffset.ToString(CultureInfo.InvariantCulture), minimalTolerance.ExcellentFissure.ToString(CultureInfo.InvariantCulture));
            _standardAccuracy = CreateAccuracyRow(standardAccuracy, standardTolerance.ExcellentOffset.ToString(CultureInfo.InvariantCulture), standardTolerance.ExcellentFissure.ToString(CultureInfo.InvariantCulture));
            _highAccuracy = CreateAccuracyRow(highAccuracy, highTolerance.ExcellentOffset.ToString(CultureInfo.InvariantCulture), highTolerance.ExcellentFissure.ToString(CultureInfo.InvariantCulture));

            Add(header);
            Add(tableHeader);
            Add(_minimalAccuracy.Item1);
            Add(_standardAccuracy.Item1);
            Add(_highAccuracy.Item1);
        }

        /// <summary>
        /// The header gets the enum's integer value plus one active stars, matching the outline
        /// star count CreateAccuracyRow gives that row.
        /// </summary>
        public void SetAccuracy(ToleranceGOST.Accuracy accuracy)
        {
            _accuracyStars.SetActiveStars((int)accuracy + 1);
            
            // On the first call _currentAccuracy is still the default (null, null) tuple, hence
            // the null-conditional calls.
            _currentAccuracy.Item1?.RemoveFromClassList(USS.RowActive);
            _currentAccuracy.Item2?.UnFilledAll();

            switch (accuracy)
            {
                case ToleranceGOST.Accuracy.Minimal:
                    _currentAccuracy = _minimalAccuracy;
                    break;
                case ToleranceGOST.Accuracy.Standard:
                    _currentAccuracy = _standardAccuracy;
                    break;
                case ToleranceGOST.Accuracy.High:
                    _currentAccuracy = _highAccuracy;
                    break;
            }
            
            // Marks the new row active and fills its stars, so exactly the chosen row is
            // highlighted.
            _currentAccuracy.Item1.AddToClassList(USS.RowActive);
            _currentAccuracy.Item2.FilledAll();
        }

        /// <summary>
        /// The middle header cell is a fissure heading only for spacer couplings and an offset
        /// heading otherwise; the right cell always gets the fissure heading.
        /// </summary>
        VisualElement CreateTableHeader()
        {
            bool spacerCoupling = Settings.Instance.CouplingType == CouplingType.SpacerShaft;
            VisualElement fissureHeader = CreateMetricCell(spacerCoupling);
            VisualElement offsetHeader = CreateMetricCell(true);
            return CreateRow(VisualElementTools.CreateElement(new Label(I18n.Current.tolerances.AccuracyLbl)), fissureHeader, offsetHeader);
        }

        /// <summary>
        /// With true the cell gets the fissure icon, label and FormatFissureUnits for the unit
        /// type; with false it gets the offset icon, label and FormatUnits. A null localized label
        /// becomes an empty string.
        /// </summary>
        VisualElement CreateMetricCell(bool isFissure)
        {
            Localization l10n = I18n.Current;
            VisualElement container = new VisualElement();
            if (isFissure)
            {
                container.Add(VisualElementTools.CreateElement(USS.CellFissureIcon));
                container.Add(new Label(l10n.tolerances.addToleranceDialog.FissureLbl ?? ""));
                container.Add(VisualElementTools.CreateElement(new Label(MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType)),USS.CellUnit));
            }
            else
            {
                container.Add(VisualElementTools.CreateElement(USS.CellOffsetIcon));
                container.Add(new Label(l10n.tolerances.addToleranceDialog.OffsetLbl ?? ""));
                container.Add(VisualElementTools.CreateElement(new Label(MeasurementSetup.Instance.FormatUnits()),USS.CellUnit));
            }
            return container;
        }

        (VisualElement, AccuracyStars) CreateAccuracyRow(ToleranceGOST.Accuracy accuracy, string offsetValue, string fissureValue)
        {
            // The row's outline star count is the accuracy's integer value plus one, so rows
            // differ visibly by star count.
            AccuracyStars accuracyStars = new AccuracyStars((int)accuracy + 1, 0, AccuracyStars.Type.Outline);
            accuracyStars.AddToClassList(USS.CellStar);
            VisualElement offsetView = new Label(offsetValue);
            VisualElement fissureView = new Label(fissureValue);
            
            VisualElement root = CreateRow(accuracyStars, offsetView, fissureView);
            root.AddToClassList(USS.RowValues);
            // A click only informs the model; the row is highlighted only once SetAccuracy is
            // called.
            root.RegisterCallback<ClickEvent>(_ => Models.Tolerances.Instance.SelectAccuracyGOST(accuracy));
            return (root, accuracyStars);
        }

        /// <summary>
        /// The left cell is narrowed, the middle loses its right radius and the right loses its
        /// left radius, so the two value cells render as one joined block.
        /// </summary>
        VisualElement CreateRow(VisualElement left, VisualElement middle, VisualElement right)
        {
            VisualElement container = VisualElementTools.CreateElement(USS.Row);
            left.AddToClassList(USS.Cell);
            left.AddToClassList(USS.CellSmall);
            middle.AddToClassList(USS.Cell);
            middle.AddToClassList(USS.CellRightNoRadius);
            right.AddToClassList(USS.Cell);
            right.AddToClassList(USS.CellLeftNoRadius);

            container.Add(left);
            container.Add(middle);
            container.Add(right);
            
            return container;
        }
    }
}

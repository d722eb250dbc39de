/*
 * Builds a UI Toolkit element that shows two tables of alignment results, one for the primary
 * phase and one for the control phase, each with a title, a header row of column captions and a
 * scrolling list of rows. The constructor captures the coupling type, layout order, unit strings
 * and localized captions, and CanReuse compares that snapshot with current settings. PrepareAsync
 * renders both lists and calls Bind, which subscribes to ResultsMeasurement so that a list is
 * rebuilt when its results change and the "active" row class moves when a selection id changes.
 * Show adds the active class after a short delay and scrolls to the selected rows; Hide
 * unsubscribes before its CSS transition. Row clicks select a result through ResultsMeasurement,
 * and delete clicks remove one after a confirmation dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.Internationalization;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using UI.Elements;
using UniMob;
using VisualElement = UnityEngine.UIElements.VisualElement;
using CouplingType = Models.CouplingType;
using Settings = Models.Settings;

namespace APP.BasicAlignment.Screens.Measurements
{
    [UxmlElement]
    public partial class MeasurementTable : VisualElement
    {
        /// <summary>
        /// Class names that CreateElement and the class-list calls apply; the names must match the
        /// rules in the MeasurementTable style sheet.
        /// </summary>
        public static class USS
        {
            public const string ACTIVE = "active";
            public const string DISABLED = "disabled";
            public const string DARKEN = "darken";
            public const string ROOT = "results-table";
            
            public const string TABLE = "table";
            public const string TABLE_TITLE = "table__title";
            public const string TABLE_TITLE_OUTDATED = "table__title-outdated";
            public const string TABLE_TITLE_OUTDATED_LABEL = "table__title-outdated-label";
            public const string TABLE_TITLE_OUTDATED_BUTTON = "table__title-outdated-button";
            public const string TABLE_BODY = "table__body";
            public const string TABLE_HEADER = "table__header";

            public const string CELL = "cell";
            public const string CELL_XS = "xs";
            public const string CELL_M = "m";
            public const string CELL_M_ROUNDED_LEFT = "m-rounded-left";
            public const string CELL_M_ROUNDED_RIGHT = "m-rounded-right";
            public const string CELL_S_ROUNDED_LEFT = "s-rounded-left";
            public const string CELL_S_NO_ROUNDED = "s-no-rounded";
            public const string CELL_S_ROUNDED_RIGHT = "s-rounded-right";
            public const string CELL_S_STANDALONE = "s-standalone";
            public const string CELL_REMOVE = "remove";

            public const string TABLE_HEADER_RESULT = "table__header-result";
            public const string TABLE_HEADER_RESULT_UNIT = "table__header-result-unit";
            public const string TABLE_HEADER_RESULT_AXIS = "table__header-unit-axis";
            public const string TABLE_HEADER_RESULT_OFFSET = "table__header-unit-offset";
            public const string TABLE_HEADER_RESULT_FISSURE = "table__header-unit-fissure";
            public const string TABLE_HEADER_RESULT_SPACER_SHAFT = "table__header-unit-spacer-shaft";
            public const string TABLE_HEADER_RESULT_REVERSE_SPACER_SHAFT = "table__header-unit-reverse-spacer-shaft";
            public const string TABLE_HEADER_RESULT_ANGLE = "table__header-unit-angle";
            public const string TABLE_HEADER_THERMAL = "table__header-thermal";
            public const string LIST = "list";
            public const string ITEM = "list__item";
            public const string ITEM_RESULT = "list__item-result";
            /// <summary>
            /// This entry is a prefix. CreateItem appends the method type name to it, for example
            /// ITEM_METHOD followed by the type, which gives each measurement method its own icon
            /// class.
            /// </summary>
            public const string ITEM_METHOD = "list__item-method-";
            public const string ITEM_THERMAL = "list__item-thermal";
            
            public const string HISTORY = "history";
        }

        /// <summary>
        /// The value picks the icon class in GetUnitClass. In RebuildHeader, only Offset takes the
        /// general unit; every other value takes the fissure unit.
        /// </summary>
        private enum DisplacementType
        {
            Fissure,
            Offset,
            SpacerShaft,
            ReverseSpacerShaft
        }

        /// <summary>
        /// Per-table state: the built elements, the rows keyed by result id, the results last
        /// rendered (kept for change detection), the outdated notice once created, and the row that
        /// currently carries the active class.
        /// </summary>
        private class TableContext
        {
            public readonly bool IsControl;
            public readonly VisualElement Root;
            public readonly VisualElement Title;
            public readonly ScrollView List;
            public readonly VisualElement Body;
            public readonly VisualElement Header;
            /// <summary>
            /// Maps a result id to its row element so SelectActiveItem can find the row. RenderList
            /// overwrites an entry when an id repeats, so the last row with that id is the one that
            /// gets selected.
            /// </summary>
            public readonly Dictionary<string, VisualElement> Items = new Dictionary<string, VisualElement>();
            /// <summary>
            /// The results last passed to RenderList, in order; HasSameRenderedRows compares the
            /// next call against them to skip a rebuild.
            /// </summary>
            public readonly List<ResultMeasurement> RenderedResults = new List<ResultMeasurement>();
            public VisualElement OutdatedNotice;
            public VisualElement ActiveItem;
            /// <summary>
            /// Separates "never rendered" from "rendered with no rows", because RenderedResults is
            /// empty in both cases.
            /// </summary>
            public bool HasRendered;

            public TableContext(bool isControl, VisualElement root, VisualElement title, VisualElement body, VisualElement header, ScrollView list)
            {
                IsControl = isControl;
                Root = root;
                Title = title;
                Body = body;
                Header = header;
                List = list;
            }
        }

        /// <summary>
        /// Resources path of the style sheet that the parameterless constructor loads.
        /// </summary>
        private const string StyleResource = "MeasurementTable";
        private const int HideOverlayDelayMs = 300;
        /// <summary>
        /// Milliseconds Hide waits after removing the active class, so the closing transition can
        /// finish.
        /// </summary>
        private const int HideAwaitMs = 450;

        /// <summary>
        /// These four fields are a snapshot taken at construction. Headers and titles are built
        /// from them only once, and CanReuse compares them with current values.
        /// </summary>
        private readonly CouplingType _couplingType;
        private readonly bool _isPrimaryLayout;
        private readonly string _unitsSignature;
        private readonly string _localizationSignature;
        /// <summary>
        /// Deactivate delegates of the reactions created in Bind; Unbind invokes them and then
        /// clears the list.
        /// </summary>
        private readonly List<Action> _unsubscribers = new List<Action>();

        private TableContext _primary;
        private TableContext _control;
        /// <summary>
        /// Prevents Bind from subscribing twice. PrepareAsync also returns early when this is set.
        /// </summary>
        private bool _isBound;

        /// <summary>
        /// Parameterless constructor used by the UXML factory below; it loads the default style
        /// sheet.
        /// </summary>
        public MeasurementTable() : this(StyleResource) {}

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance() => new MeasurementTable();
        }

        /// <summary>
        /// Builds both tables once and attaches them in an order chosen by
        /// ResultsMeasurement.IsPrimary. In the primary layout the primary table comes first, and
        /// the control table is appended below it only while control results exist. Otherwise the
        /// control table sits on top with a 10 px gap and the primary table follows.
        /// </summary>
        public MeasurementTable(string styleRes) {
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
            _couplingType = Settings.Instance.CouplingType;
            _isPrimaryLayout = ResultsMeasurement.Instance.IsPrimary;
            _unitsSignature = GetUnitsSignature();
            _localizationSignature = GetLocalizationSignature();

            AddToClassList(USS.ROOT);
            AddToClassList("screen-content");
            usageHints = UsageHints.GroupTransform | UsageHints.DynamicTransform | UsageHints.DynamicColor;

            //primary
            _primary = BuildTable(false);
            //controlv
            _control = BuildTable(true);

            if (ResultsMeasurement.Instance.IsPrimary) {
                Add(_primary.Root);

                // Example: with zero control results the control root is not attached. RenderList
                // attaches it later when control rows arrive.
                SetControlSectionAttached(ResultsMeasurement.Instance.ControlResults.Count > 0);
            } else {
                Add(_control.Root);
                _control.Root.style.marginBottom = 10;
                Add(_primary.Root);
            }

            // The root element itself ignores pointer picking; this setting does not apply to its
            // child elements.
            pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Acts only in the primary layout, where the control table hangs below the primary table.
        /// Attaching gives the primary table a 10 px bottom margin and appends the control root.
        /// Detaching removes the control root from the hierarchy and resets the margin to 0.
        /// </summary>
        private void SetControlSectionAttached(bool attached)
        {
            if (!ResultsMeasurement.Instance.IsPrimary)
                return;

            _primary.Root.style.marginBottom = attached ? 10 : 0;

            if (attached) {
                _control.Root.style.display = DisplayStyle.Flex;

                // The control root is appended only when it has no parent, so a repeated attach
                // does not add it again.
                if (_control.Root.parent == null)
                    Add(_control.Root);
            } else {
                _control.Root.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// Returns true only when coupling type, layout order, unit signature and localization
        /// signature all equal their current values. Any difference means the captions built in the
        /// constructor are stale, because nothing rebuilds them afterwards.
        /// </summary>
        public bool CanReuse()
        {
            return _couplingType == Settings.Instance.CouplingType
                && _isPrimaryLayout == ResultsMeasurement.Instance.IsPrimary
                && _unitsSignature == GetUnitsSignature()
                && _localizationSignature == GetLocalizationSignature();
        }

        /// <summary>
        /// Joins value precision, general units and fissure units with '|'; a change to any one of
        /// them changes the string.
        /// </summary>
        private static string GetUnitsSignature() {
            return
                $"{Settings.Instance.ValuesPrecision}|{MeasurementSetup.Instance.FormatUnits()}|{MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType)}";
        }

        /// <summary>
        /// Covers every localized string the constructor bakes in: both table titles, the date
        /// caption and both outdated-notice texts.
        /// </summary>
        private static string GetLocalizationSignature() {
            var loc = I18n.Current;
            return $"{loc.report.FirstMeasureHeader}|{loc.report.ControlMeasureHeader}|{loc.report.header.DateLbl}|{loc.measurement.measurementsTable.OutdatedDataLbl}|{loc.measurement.measurementsTable.OutdatedPrimaryDataInControlPhaseLbl}";
        }

        // --- build ---

        private TableContext BuildTable(bool isControl) {
            // Each table is made of a title, with an icon placed absolutely at its left, and a
            // body holding the header row above a vertical scroll list.
            var root = new VisualElement().CreateElement(USS.TABLE);
            
            // The caption is upper-cased with the invariant culture, and line breaks become spaces
            // so that a two-line caption stays on one line.
            var title = new Label((isControl ? I18n.Current.report.ControlMeasureHeader : I18n.Current.report.FirstMeasureHeader).ToUpperInvariant().Replace("\n", " "))
                .CreateElement(USS.TABLE_TITLE);

            var tableTabsImage = new Image
            {
                image = Resources.Load<Texture2D>(isControl ? "buttons/Result" : "buttons/Measure"),
                style = { width = 30, height = 30, position = Position.Absolute, left = 20, top = 15 }
            }.CreateElement();
            title.Add(tableTabsImage);

            // Only the control table gets a tinted icon and a header background image.
            if (isControl)
            {
                tableTabsImage.tintColor = new Color(0f, 0.596f, 0.447f);
                title.style.backgroundImage = Resources.Load<Texture2D>("control-table-header");
            }

            var body = new VisualElement().CreateElement(USS.TABLE_BODY);

            var header = new VisualElement().CreateElement(USS.TABLE_HEADER);
            var list = new ScrollView(ScrollViewMode.Vertical).CreateElement(USS.LIST);

            // The header is filled once, here, using the constructor's coupling type and the
            // current units.
            RebuildHeader(header);

            body.Add(header);
            body.Add(list);

            root.Add(title);
            root.Add(body);

            return new TableContext(isControl, root, title, body, header, list);
        }

        /// <summary>
        /// The notice holds a history icon, a label prefixed with a dash, and a button. The button
        /// starts recalculation of this table's phase without awaiting it.
        /// </summary>
        private VisualElement CreateOutdatedNotice(bool isControl) {
            var notice = new VisualElement().CreateElement(USS.TABLE_TITLE_OUTDATED);
            var historyIcon = new VisualElement().CreateElement(USS.HISTORY);
            var label = new Label(" — " + GetOutdatedNoticeText(isControl))
                .CreateElement(USS.TABLE_TITLE_OUTDATED_LABEL);
            var button = new Button(() => RecalculateOutdatedResults(isControl).Forget())
                .CreateElement(USS.TABLE_TITLE_OUTDATED_BUTTON);

            notice.Add(historyIcon);
            notice.Add(label);
            notice.Add(button);
            return notice;
        }

        /// <summary>
        /// The primary table gets a separate message while the phase is Control; every other case
        /// gets the generic outdated text.
        /// </summary>
        private static string GetOutdatedNoticeText(bool isControl) {
            var localization = I18n.Current.measurement.measurementsTable;
            if (!isControl && ResultsMeasurement.Instance.Phase == ResultsMeasurement.PhaseType.Control)
                return localization.OutdatedPrimaryDataInControlPhaseLbl;

            return localization.OutdatedDataLbl;
        }

        /// <summary>
        /// Builds eleven header cells in the same order as the cells in CreateItem. Standard
        /// coupling gives Offset and Fissure columns. Any other coupling gives SpacerShaft and
        /// ReverseSpacerShaft columns, and both of those use the fissure unit because neither is
        /// Offset. The first pair is marked "V" and the second "H", which matches the
        /// vertical-then-horizontal value order in GetResultStrings.
        /// </summary>
        private void RebuildHeader(VisualElement header) {
            header.Clear();

            var unit = MeasurementSetup.Instance.FormatUnits();
            var fissureUnit = MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType);

            DisplacementType vType, hType, sType, fType;
            // Any coupling type other than Standard takes the spacer-shaft layout.
            if (_couplingType is not CouplingType.Standard) {
                vType = DisplacementType.SpacerShaft; hType = DisplacementType.ReverseSpacerShaft;
                sType = DisplacementType.SpacerShaft; fType = DisplacementType.ReverseSpacerShaft;
            } else {
                vType = DisplacementType.Offset; hType = DisplacementType.Fissure;
                sType = DisplacementType.Offset; fType = DisplacementType.Fissure;
            }

            // The cell order from here down is the column contract that CreateItem repeats row by
            // row.
            var pointLabel = new Label("№").CreateElement(USS.CELL, USS.CELL_XS, USS.DARKEN);
            var verticalHeader = CreateDisplacementUnit(vType, vType == DisplacementType.Offset ? unit : fissureUnit, true).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_LEFT);
            var horizontalHeader = CreateDisplacementUnit(hType, hType == DisplacementType.Offset ? unit : fissureUnit, true).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_RIGHT);
            var verticalHeader2 = CreateDisplacementUnit(sType, sType == DisplacementType.Offset ? unit : fissureUnit).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_LEFT);
            var horizontalHeader2 = CreateDisplacementUnit(fType, fType == DisplacementType.Offset ? unit : fissureUnit).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_RIGHT);
            var methodLabel = new Label("M").CreateElement(USS.CELL, USS.CELL_S_ROUNDED_LEFT);
            var arcLabel = new Label("P").CreateElement(USS.CELL, USS.CELL_S_NO_ROUNDED);
            var angleHeader = new VisualElement().CreateElement(USS.CELL, USS.CELL_S_ROUNDED_RIGHT, USS.TABLE_HEADER_RESULT_ANGLE);
            var thermalHeader = new VisualElement().CreateElement(USS.CELL, USS.CELL_S_STANDALONE, USS.TABLE_HEADER_THERMAL);
            var dateLabel = new Label(I18n.Current.report.header.DateLbl).CreateElement(USS.CELL, USS.CELL_M, USS.DARKEN);
            var deleteStub = new VisualElement().CreateElement(USS.CELL, USS.CELL_XS, USS.DARKEN, USS.CELL_REMOVE);

            header.Add(pointLabel);
            header.Add(verticalHeader);
            header.Add(horizontalHeader);
            header.Add(verticalHeader2);
            header.Add(horizontalHeader2);
            header.Add(methodLabel);
            header.Add(arcLabel);
            header.Add(angleHeader);
            header.Add(thermalHeader);
            header.Add(dateLabel);
            header.Add(deleteStub);
        }

        // --- render ---
        private void RenderList(TableContext ctx, List<ResultMeasurement> results) {
            // When the incoming rows match the rendered ones, only the selection is reapplied and
            // the row elements are kept. Otherwise the whole list, the id map and the stored copy
            // are rebuilt.
            if (HasSameRenderedRows(ctx, results)) {
                SelectActiveItem(ctx, GetSelectedResultId(ctx));
                return;
            }

            var list = ctx.List;
            var items = ctx.Items;

            list.Clear();
            items.Clear();
            // AddRange copies the caller's entries into this table's own list, so later changes to
            // the caller's list do not affect the next comparison.
            ctx.RenderedResults.Clear();
            if (results != null)
                ctx.RenderedResults.AddRange(results);
            ctx.HasRendered = true;

            // A null or empty result list removes the outdated notice, detaches the control table
            // in the primary layout and clears the active row. The table root stays in place, with
            // an empty list, in all other cases.
            if (results == null || results.Count == 0) {
                RemoveOutdatedNotice(ctx);
                if (ctx.IsControl && ResultsMeasurement.Instance.IsPrimary) 
                    SetControlSectionAttached(false);
                
                ctx.ActiveItem = null;
                return;
            }

            // The root is forced visible here; SetControlSectionAttached(true) does the same for
            // the control table and also makes sure it is attached.
            ctx.Root.style.display = DisplayStyle.Flex;
            if (ctx.IsControl && ResultsMeasurement.Instance.IsPrimary) 
                SetControlSectionAttached(true);
            
            // Deletion is blocked only for the primary table in the non-primary layout when it has
            // one row or none. Example: one primary row gives true, so its delete cell is
            // disabled; two rows give false. Control rows can always be deleted.
            bool disallowDeletion = !ctx.IsControl && !ResultsMeasurement.Instance.IsPrimary && results.Count <= 1;
            var hasOutdatedResults = false;
            for (int i = 0; i < results.Count; i++) {
                var r = results[i];
                // Any row whose state is not Actual marks the table as outdated, which shows the
                // title notice.
                hasOutdatedResults |= r.CalculationState != MeasurementCalculationState.Actual;

                // Row numbers are 1-based positions in the list as given, not ids.
                var item = CreateItem(i + 1, r, ctx.IsControl ? ResultsMeasurement.PhaseType.Control : ResultsMeasurement.PhaseType.Primary, disallowDeletion);
                list.Add(item);
                if (!items.ContainsKey(r.Id)) 
                    items.Add(r.Id, item);
                else 
                    items[r.Id] = item;
            }

            if (hasOutdatedResults)
                AddOutdatedNotice(ctx);
            else
                RemoveOutdatedNotice(ctx);

            // Rows are new elements at this point, so the active class has to be applied again
            // from the current selection id.
            SelectActiveItem(ctx, GetSelectedResultId(ctx));
        }

        /// <summary>
        /// Returns false before the first render. Null and empty lists both count as zero rows.
        /// Otherwise rows are compared pairwise in order, so a reordering also triggers a rebuild.
        /// </summary>
        private static bool HasSameRenderedRows(TableContext ctx, List<ResultMeasurement> results)
        {
            if (!ctx.HasRendered)
                return false;

            var count = results?.Count ?? 0;
            if (ctx.RenderedResults.Count != count)
                return false;

            for (var i = 0; i < count; i++) {
                if (!HasSameRenderedValues(ctx.RenderedResults[i], results[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares exactly the fields a row displays, plus id, state and timestamp. The three Info
        /// fields are checked only after both sides are known to have Info.
        /// </summary>
        private static bool HasSameRenderedValues(ResultMeasurement previous, ResultMeasurement current)
        {
            if (previous.Id != current.Id
                || previous.VerticalOffset != current.VerticalOffset
                || previous.HorizontalOffset != current.HorizontalOffset
                || previous.VerticalFissure != current.VerticalFissure
                || previous.HorizontalFissure != current.HorizontalFissure
                || previous.VerticalFissureSpacerShaft != current.VerticalFissureSpacerShaft
                || previous.HorizontalFissureSpacerShaft != current.HorizontalFissureSpacerShaft
                || previous.CalculationState != current.CalculationState
                || previous.HasThermalGrowth != current.HasThermalGrowth
                || previous.TimeStamp != current.TimeStamp
                || previous.Info.HasValue != current.Info.HasValue) {
                return false;
            }

            // When neither side has Info, the pair is equal at this point.
            if (!previous.Info.HasValue)
                return true;

            var previousInfo = previous.Info.Value;
            var currentInfo = current.Info.Value;
            return previousInfo.Type == currentInfo.Type
                   && previousInfo.PointsCount == currentInfo.PointsCount
                   && previousInfo.ArcAngle == currentInfo.ArcAngle;
        }

        /// <summary>
        /// The notice is created once per table and reused; it is added to the title only if it is
        /// not already there.
        /// </summary>
        private void AddOutdatedNotice(TableContext ctx)
        {
            ctx.OutdatedNotice ??= CreateOutdatedNotice(ctx.IsControl);
            if (ctx.OutdatedNotice.parent == null)
                ctx.Title.Add(ctx.OutdatedNotice);
        }

        /// <summary>
        /// Dropping the reference means the next AddOutdatedNotice builds a new notice with the
        /// current localized text.
        /// </summary>
        private static void RemoveOutdatedNotice(TableContext ctx)
        {
            ctx.OutdatedNotice?.RemoveFromHierarchy();
            ctx.OutdatedNotice = null;
        }

        /// <summary>
        /// Maps the table kind to its phase and recalculates all results of that phase.
        /// </summary>
        private async UniTaskVoid RecalculateOutdatedResults(bool isControl)
        {
            var phase = isControl
                ? ResultsMeasurement.PhaseType.Control
                : ResultsMeasurement.PhaseType.Primary;
            await ResultsMeasurement.Instance.RecalculateResultsInPhase(phase);
        }

        /// <summary>
        /// Builds one row with cells in header order. The method cell is an icon classed by method
        /// type, or "-" when the result has no Info. Point count and arc angle are shown only when
        /// Info exists and the method is not LiveAlignment; otherwise they show "-".
        /// </summary>
        private VisualElement CreateItem(int number, ResultMeasurement result, ResultsMeasurement.PhaseType resultPhase, bool disallowDeletion = false) {
            GetResultStrings(result, out var vLeft, out var vRight, out var hLeft, out var hRight);
            var item = new VisualElement().CreateElement(USS.ITEM);
            var resultIdLabel = new Label(number.ToString(CultureInfo.InvariantCulture)).CreateElement(USS.CELL, USS.CELL_XS, USS.DARKEN);
            var vLeftLabel = new Label(vLeft).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_LEFT, USS.ITEM_RESULT);
            var vRightLabel = new Label(vRight).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_RIGHT, USS.ITEM_RESULT);
            var hLeftLabel = new Label(hLeft).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_LEFT, USS.ITEM_RESULT);
            var hRightLabel = new Label(hRight).CreateElement(USS.CELL, USS.CELL_M_ROUNDED_RIGHT, USS.ITEM_RESULT);
            var methodIcon = (result.Info.HasValue
                ? new VisualElement().CreateElement($"{USS.ITEM_METHOD}{result.Info.Value.Type}")
                : new Label("-")).CreateElement(USS.CELL, USS.CELL_S_ROUNDED_LEFT, USS.DARKEN);
            var arcLabel = new Label((result.Info.HasValue && result.Info.Value.Type != MeasurementMethodType.LiveAlignment) ? result.Info.Value.PointsCount.ToString()
                : "-").CreateElement(USS.CELL, USS.CELL_S_NO_ROUNDED, USS.DARKEN);
            var arcAngleLabel = new Label((result.Info.HasValue && result.Info.Value.Type != MeasurementMethodType.LiveAlignment) ? result.Info.Value.ArcAngle + "°" : "-")
                .CreateElement(USS.CELL, USS.CELL_S_ROUNDED_RIGHT, USS.DARKEN);

            var thermalLabel = result.HasThermalGrowth 
                ? CreateThermalCellWithIcon()
                : new Label("-").CreateElement(USS.CELL, USS.CELL_S_STANDALONE, USS.DARKEN);

            // TimeStamp is read as Unix seconds, converted by LocalTime, and formatted with a
            // fixed pattern under the invariant culture, so the output does not depend on device
            // locale.
            var time = LocalTime.FromUnixTimeSeconds(result.TimeStamp);
            var timeLabel = new Label(time.ToString("HH:mm dd.MM.yy", CultureInfo.InvariantCulture)).CreateElement(USS.CELL, USS.CELL_M, USS.DARKEN);
            var delete = new VisualElement().CreateElement(USS.CELL, USS.CELL_XS, USS.DARKEN, USS.CELL_REMOVE);

            // Rows that are not Actual carry a history icon inside their number cell, which
            // matches the outdated notice in the title.
            if (result.CalculationState != MeasurementCalculationState.Actual) {
                var historyIcon = new VisualElement().CreateElement(USS.HISTORY);
                resultIdLabel.Add(historyIcon);
            }

            item.Add(resultIdLabel);
            item.Add(vLeftLabel);
            item.Add(vRightLabel);
            item.Add(hLeftLabel);
            item.Add(hRightLabel);
            item.Add(methodIcon);
            item.Add(arcLabel);
            item.Add(arcAngleLabel);
            item.Add(thermalLabel);
            item.Add(timeLabel);
            item.Add(delete);
            
            // A click anywhere on the row except the delete cell selects the result and asks for
            // it to be made actual, using the current RMSE parameters. The target check matters
            // when deletion is disabled: the delete cell then has no handler, and its click
            // bubbles up to the row, where it is ignored.
            item.RegisterCallback<ClickEvent>(evt => {
                if (evt.target == delete) {
                    return;
                }

                ResultsMeasurement.Instance.SelectResultAndEnsureActual(result.Id, resultPhase, MeasurementResultCalculator.CreateCurrentRMSEParams()).Forget();
            });

            if (!disallowDeletion) {
                delete.RegisterCallback<ClickEvent>(evt => {
                    // Stopping propagation keeps the row's selection handler from running for a
                    // delete click.
                    evt.StopImmediatePropagation();
                    evt.StopPropagation();

                    RemoveItem(result.Id).Forget();
                });
            }
            else {
                // No handler is registered here, so a disabled delete cell only changes appearance
                // and ignores clicks.
                delete.AddToClassList(USS.DISABLED);
            }

            return item;
        }
        
        /// <summary>
        /// Outputs the vertical pair followed by the horizontal pair. Standard coupling shows
        /// offset on the left and fissure on the right. Other couplings show the spacer-shaft
        /// fissure on the left and the fissure on the right.
        /// </summary>
        private void GetResultStrings(ResultMeasurement r, out string vLeft, out string vRight, out string hLeft, out string hRight) {
            if (_couplingType == CouplingType.Standard) {
                vLeft  = PrintValue(r.VerticalOffset);
                vRight = PrintValue(r.VerticalFissure);
                hLeft  = PrintValue(r.HorizontalOffset);
                hRight = PrintValue(r.HorizontalFissure);
            } else {
                vLeft  = PrintValue(r.VerticalFissureSpacerShaft);
                vRight = PrintValue(r.VerticalFissure);
                hLeft  = PrintValue(r.HorizontalFissureSpacerShaft);
                hRight = PrintValue(r.HorizontalFissure);
            }
        }

        /// <summary>
        /// Formatting follows Settings precision, the same value that is part of the units
        /// signature.
        /// </summary>
        private static string PrintValue(double value) => Settings.Instance.PrintWithPrecision(value);

        /// <summary>
        /// A null id is looked up as an empty key because Dictionary throws on null keys. An
        /// unknown id leaves the table with no active row.
        /// </summary>
        private void SelectActiveItem(TableContext ctx, string id) {
            ctx.ActiveItem?.RemoveFromClassList(USS.ACTIVE);
            ctx.Items.TryGetValue(id ?? string.Empty, out var item);
            ctx.ActiveItem = item;
            ctx.ActiveItem?.AddToClassList(USS.ACTIVE);
        }

        /// <summary>
        /// Each table follows its own phase's selection id from ResultsMeasurement.
        /// </summary>
        private string GetSelectedResultId(TableContext ctx) => ctx.IsControl
            ? ResultsMeasurement.Instance.SelectedControlResultId
            : ResultsMeasurement.Instance.SelectedPrimaryResultId;

        /// <summary>
        /// Scrolls the list until the active row is visible, then adds 20 to the vertical scroll
        /// offset.
        /// </summary>
        private void ScrollToActiveIfAny(TableContext ctx) {
            if (ctx.ActiveItem == null) return;
            ctx.List.ScrollTo(ctx.ActiveItem);
            ctx.List.scrollOffset += Vector2.up * 20;
        }

        /// <summary>
        /// A header cell consists of a container holding an icon element with a "V" or "H" axis
        /// label inside, followed by the unit text.
        /// </summary>
        private VisualElement CreateDisplacementUnit(DisplacementType type, string unitType, bool isVertical = false) {
            var resultUnitContainer = new VisualElement().CreateElement(USS.TABLE_HEADER_RESULT);
            var resultUnitSymbol = new VisualElement().CreateElement(GetUnitClass(type));
            var axisLabel = new Label(isVertical ? "V" : "H").CreateElement(USS.TABLE_HEADER_RESULT_AXIS);
            var resultUnitText = new Label(unitType).CreateElement(USS.TABLE_HEADER_RESULT_UNIT);
            
            resultUnitContainer.Add(resultUnitSymbol);
            resultUnitSymbol.Add(axisLabel);
            resultUnitContainer.Add(resultUnitText);

            return resultUnitContainer;
        }

        /// <summary>
        /// Fissure, and any value not listed, maps to the fissure icon class.
        /// </summary>
        private static string GetUnitClass(DisplacementType type) => type switch
        {
            DisplacementType.Offset => USS.TABLE_HEADER_RESULT_OFFSET,
            DisplacementType.SpacerShaft => USS.TABLE_HEADER_RESULT_SPACER_SHAFT,
            DisplacementType.ReverseSpacerShaft => USS.TABLE_HEADER_RESULT_REVERSE_SPACER_SHAFT,
            _ => USS.TABLE_HEADER_RESULT_FISSURE
        };

        private VisualElement CreateThermalCellWithIcon() {
            return new VisualElement().CreateElement(USS.CELL, USS.CELL_S_STANDALONE, USS.DARKEN, USS.ITEM_THERMAL);
        }
        
        /// <summary>
        /// Shows a confirmation dialog on the panel's visual tree, or on this element when it has
        /// no panel. The result is removed through ResultsMeasurement only if the user confirms.
        /// </summary>
        private async UniTaskVoid RemoveItem(string id) {
            var localization = I18n.Current;
            var shouldDelete = await ModalConfirm.Show(
                panel?.visualTree ?? this,
                localization.measurement.measurementsTable.DeleteMeasureModalMsg,
                new ModalConfirm.ButtonData(localization.common.DeleteBtn, FlatButton.Color.Red),
                new ModalConfirm.ButtonData(localization.common.CancelBtn, FlatButton.Color.Gray),
                "common/delete-basket-icon");

            if (shouldDelete)
                ResultsMeasurement.Instance.RemoveResult(id);
        }

        // --- screen lifecycle (идемпотентно) ---
        private void Bind() {
            // Binding twice would double every handler, so an already bound table is left as is.
            if (_isBound) return;
            _isBound = true;

            var results = ResultsMeasurement.Instance;
            var lifetime = results.Lifetime;
            // Each reaction is tied to the results lifetime, and its Deactivate delegate is also
            // kept so that Unbind can stop it earlier.
            _unsubscribers.Add(Atom.Reaction(lifetime, () => results.PrimaryResults, OnPrimaryResultsChanged, null, true).Deactivate);
            _unsubscribers.Add(Atom.Reaction(lifetime, () => results.ControlResults, OnControlResultsChanged, null, true).Deactivate);
            _unsubscribers.Add(Atom.Reaction(lifetime, () => results.SelectedPrimaryResultId, OnSelectedPrimaryResultChanged).Deactivate);
            _unsubscribers.Add(Atom.Reaction(lifetime, () => results.SelectedControlResultId, OnSelectedControlResultChanged).Deactivate);
        }

        /// <summary>
        /// The flag is cleared first. Each unsubscribe call is wrapped so that one exception is
        /// logged and does not stop the rest from running.
        /// </summary>
        private void Unbind() {
            _isBound = false;
            if (_unsubscribers.Count == 0) return;
            foreach (var un in _unsubscribers) {
                try { un?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }
            }
            _unsubscribers.Clear();
        }

        /// <summary>
        /// Cancellation is checked before each step. An already bound table returns at once. When
        /// neither list has been rendered, both are rendered before Bind; otherwise only Bind runs,
        /// and later updates come from the reactions.
        /// </summary>
        public async UniTask PrepareAsync(System.Threading.CancellationToken token = default) {
            token.ThrowIfCancellationRequested();

            if (_isBound) return;

            //render list
            if (!_control.HasRendered && !_primary.HasRendered) {
                // The control list is built first, and the primary list one frame later, so row
                // creation is split across two frames.
                RenderList(_control, ResultsMeasurement.Instance.GetSortedResult(ResultsMeasurement.PhaseType.Control));
                await UniTask.NextFrame();

                token.ThrowIfCancellationRequested();

                RenderList(_primary, ResultsMeasurement.Instance.GetSortedResult(ResultsMeasurement.PhaseType.Primary));

                token.ThrowIfCancellationRequested();
                Bind();
                return;
            }

            token.ThrowIfCancellationRequested();
            Bind();
        }

        public void Show() {
            // The active class and the scrolling run 10 ms later on this element's scheduler,
            // while Bind runs right away and does nothing if PrepareAsync has already bound.
            schedule.Execute(() => {
                AddToClassList(USS.ACTIVE);
                ScrollToActiveIfAny(_primary);
                ScrollToActiveIfAny(_control);
            }).StartingIn(10);

            Bind();
        }
        
        public async UniTask Hide() {
            //сразу отписываемся
            Unbind();

            //даём CSS доиграть
            RemoveFromClassList(USS.ACTIVE);
            // After this wait the table stays unbound until Show or PrepareAsync binds it again.
            await UniTask.Delay(HideAwaitMs);
        }

        /// <summary>
        /// Only the subscriptions are released; the built elements stay as they are.
        /// </summary>
        public void Dispose()
        {
            Unbind();
        }

        /// <summary>
        /// The changed-results argument is not used. The full sorted list is read again, and
        /// RenderList skips the rebuild when nothing shown has changed.
        /// </summary>
        private void OnControlResultsChanged(Dictionary<string, ResultMeasurement> changedResults)
        {
            var results = ResultsMeasurement.Instance.GetSortedResult(ResultsMeasurement.PhaseType.Control);
            RenderList(_control, results);
        }

        private void OnPrimaryResultsChanged(Dictionary<string, ResultMeasurement> changedResults)
        {
            var results = ResultsMeasurement.Instance
                .GetSortedResult(ResultsMeasurement.PhaseType.Primary);

            RenderList(_primary, results);
        }

        /// <summary>
        /// A selection change only moves the active class and never rebuilds rows.
        /// </summary>
        private void OnSelectedPrimaryResultChanged(string id)
        {
            SelectActiveItem(_primary, id);
        }

        private void OnSelectedControlResultChanged(string id)
        {
            SelectActiveItem(_control, id);
        }
    }
}

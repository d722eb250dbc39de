/*
 * Shows alignment results in a Unity UI Toolkit element with two axis blocks, vertical and
 * horizontal. Each block has value fields (offset or spacer-shaft fissure, plus fissure) and a
 * stand drawing with one correction field per foot. The constructor builds the layout once and
 * records the settings the layout depends on, so CanReuse can tell whether SetResult may push a
 * new result into this element instead of rebuilding it. Stand drawings and correction fields are
 * created after short delays, and a delayed Update then fills them. Update and
 * UpdateCorrectionsFields apply lock state and values to the fields; with two locked feet they
 * also move the stands and enable the buttons. Virtual alignment turns per-foot shifts into a
 * recomputed result through TelmeZaAlgorithms, and shows it until toggled off.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.UIToolkit;
using Libraries.TelmeZaAlgorithms;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using APP.BasicAlignment.Screens.Setup.BaseBoundSwitch;
using Views.MeasuringStandView;
using Views.MeasuringStandView.UI;
using API;

namespace Screens.Results.UI
{
    [UxmlElement]
    public partial class ResultsUI : VisualElement
    {
        /// <summary>
        /// Set only by the constructor; it places the horizontal offsets and the activation button
        /// differently, is passed to horizontal field values, and is checked by CanReuse.
        /// </summary>
        private bool _isTurnedAround;
        /// <summary>
        /// Chooses whether the top value field shows the spacer-shaft fissure or the offset;
        /// CreateValuesBlockOnce and UpdateValuesUI both read it.
        /// </summary>
        private bool _isSpacerShaft;
        /// <summary>
        /// Correction fields created later start with their animation on or off to match this flag,
        /// which Show and Hide set.
        /// </summary>
        private bool _isVisible;
        /// <summary>
        /// Passed unchanged to every ApplyDisplacement and ApplyDisplacementToStandS call, together
        /// with LimitAngleFissure.
        /// </summary>
        private const float LimitDistanceOffset = 7f;
        private const float LimitAngleFissure = 5;
        /// <summary>
        /// Milliseconds; used both to delay removing the virtual alignment panel and as the wait at
        /// the end of Hide.
        /// </summary>
        private const int HideDelay = 500;
        /// <summary>
        /// Item1, Item2 and Item3 are read by GetEvaluationColor in the order Bad, Acceptable,
        /// Excellent.
        /// </summary>
        private static readonly (Color, Color, Color) EVALUATION_COLORS = (
            new Color(0.949f, 0.176f, 0.176f),   // Bad
            new Color(0.949f, 0.549f, 0.263f),   // Acceptable
            new Color(0f, 0.427f, 0.333f)        // Excellent
        );

        /// <summary>
        /// Any evaluation value outside the three known ones falls back to white.
        /// </summary>
        private static Color GetEvaluationColor(EvaluationValueResultMeasurement evaluation) =>
            evaluation switch
            {
                EvaluationValueResultMeasurement.Bad => EVALUATION_COLORS.Item1,
                EvaluationValueResultMeasurement.Acceptable => EVALUATION_COLORS.Item2,
                EvaluationValueResultMeasurement.Excellent => EVALUATION_COLORS.Item3,
                _ => Color.white
            };

        /// <summary>
        /// The _layout fields are captured once in the constructor and compared by CanReuse.
        /// SetResult does not update them, so they keep describing the layout that was actually
        /// built.
        /// </summary>
        private bool _layoutHasThermalGrowth;
        private bool _layoutBaseBoundAvailable;
        private bool _layoutBaseBoundEnabled;
        private bool _layoutIsMobile;
        private int _layoutLengthS;
        private string _layoutUnitsSignature;
        private string _layoutLocalizationSignature;

        /// <summary>
        /// Both names are loaded with Resources.Load in the constructor; the styleRes argument can
        /// replace the first sheet but not the kit sheet.
        /// </summary>
        public const string StyleResource = "ResultsUI";
        public const string ResultsKitResource = "ResultsKitUI";

        /// <summary>
        /// Class names used by this element; they must match the selectors in the loaded style
        /// sheets.
        /// </summary>
        public static class USSClasses
        {
            public const string Results = "results";
            public const string ValuesBlock = "results__values";
            public const string ResultsHidden = "results--hidden";
            public const string CorrectionsBlock = "results__corrections-block";
            public const string CorrectionsBlockTurned = "results__corrections-block--turned";
            public const string Correction = "results-correction";
            public const string CorrectionHorizontal = "results-correction--horizontal";
            public const string CorrectionFields = "results-corrections__fields";
        }

        /// <summary>
        /// Root container of the vertical axis; ApplyHiddenStyle and Show animate its translate,
        /// which is why it gets the DynamicTransform usage hint.
        /// </summary>
        private VisualElement _vertical;
        private VisualElement _horizontal;
        /// <summary>
        /// Item1 holds the vertical stand and Item2 the horizontal one, filled by
        /// CreateStandCorrection.
        /// </summary>
        private ValueTuple<VisualElement, VisualElement> _standM = (null, null);
        /// <summary>
        /// Filled only when base bound is available and enabled at build time; a non-null entry is
        /// what lets UpdateStandDisplacement move the S stand.
        /// </summary>
        private ValueTuple<VisualElement, VisualElement> _standS = (null, null);
        /// <summary>
        /// Assigned inside a delayed callback, so these stay null for the first moments after
        /// construction; every use goes through a null-conditional.
        /// </summary>
        private MeasuringStandDisplacementUI _standDisplacementVertical;
        private MeasuringStandDisplacementUI _standDisplacementHorizontal;
        /// <summary>
        /// Item1 holds vertical fields and Item2 horizontal ones, both indexed by foot. Slots stay
        /// null until the delayed creation runs, and the first LengthS slots stay null when base
        /// bound fields are not built.
        /// </summary>
        private ValueTuple<CorrectionField[], CorrectionField[]> _correctionsFields = (new CorrectionField[] { }, new CorrectionField[] { });
        /// <summary>
        /// Called again on every update instead of caching, so each refresh sees the current
        /// corrections.
        /// </summary>
        private Func<FootCorrections[]> getFeetCorrections;
        /// <summary>
        /// Returns a pair: Item1 drives the main and spacer-shaft displacement, Item2 drives the S
        /// stand.
        /// </summary>
        private Func<ResultMeasurement, ValueTuple<MeasurementResult, MeasurementResult>> getMachineViewResult;

        /// <summary>
        /// The result on screen; Refresh replaces it with a virtual result, and toggling virtual
        /// alignment off restores _originalResultMeasurement.
        /// </summary>
        private ResultMeasurement _resultMeasurement;
        private ResultMeasurement _originalResultMeasurement;

        private ActionButton _virtualAlignmentButton;
        private bool _activeVirtualAlignment;
        private VirtualAlignment _virtualAlignment;
        /// <summary>
        /// One shift per foot for each axis. Null arrays mean no virtual shifts, which
        /// BuildCombinedFeetCorrections and ToggleVirtualAlignment both check.
        /// </summary>
        private (double[] verticalValue, double[] horizontalValue) _correctionVirtualShifts;
        
        /// <summary>
        /// True when either setup distance is zero; correction fields are then forced to zero and
        /// disabled, and no base bound activation button is added.
        /// </summary>
        private bool _unknownCorrections;

        private ActionButton _liveButton;

        private ResultValues _valuesVertical;
        private ResultValues _valuesHorizontal;

        /// <summary>
        /// Parameterless constructor for UXML: it chains with a default result, a machine-view
        /// delegate returning defaults, and empty feet corrections, so no correction fields are
        /// made.
        /// </summary>
        public ResultsUI() : this(
            default,
            (_) => (default, default),
            () => Array.Empty<FootCorrections>()
        )
        {

        }

        public ResultsUI(ResultMeasurement resultMeasurement, 
            Func<ResultMeasurement, ValueTuple<MeasurementResult, MeasurementResult>> getMachineViewResult, 
            Func<FootCorrections[]> getFeetCorrections, 
            bool isTurnedAround = false, 
            bool isSpacerShaft = false, 
            ActionButton liveButton = null,
            ActionButton virtualAlignmentButton = null,
            string styleRes = StyleResource)
        {
            // The root ignores pointer picking so its empty area does not take clicks; child
            // elements can still be picked.
            pickingMode = PickingMode.Ignore;
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
            styleSheets.Add(Resources.Load<StyleSheet>(ResultsKitResource));

            // Must be computed before InitializeUI, because CreateStandCorrection reads it to
            // decide on the activation button.
            _unknownCorrections = HasUnknownCorrections();

            _originalResultMeasurement = resultMeasurement;
            _resultMeasurement = resultMeasurement;

            _isSpacerShaft = isSpacerShaft;
            _isTurnedAround = isTurnedAround;

            _liveButton = liveButton;
            _virtualAlignmentButton = virtualAlignmentButton;

            this.getFeetCorrections = getFeetCorrections;
            this.getMachineViewResult = getMachineViewResult;

            // Read once and shared by the layout build and the delayed first Update.
            var feetCorrections = getFeetCorrections();

            _layoutHasThermalGrowth = resultMeasurement.HasThermalGrowth;
            _layoutBaseBoundAvailable = IsBaseBoundAvailable();
            _layoutBaseBoundEnabled = MeasurementSetup.Instance.BaseBound.CustomizationEnabled;
            _layoutIsMobile = ResponsiveBreakpoints.Instance.IsMobile;
            _layoutLengthS = MeasurementSetup.Instance.Dimensions.LengthS;
            _layoutUnitsSignature = GetUnitsSignature();
            _layoutLocalizationSignature = GetLocalizationSignature();

            // Both arrays get one slot per foot; CreateFieldsStandCorrection writes fields into
            // them at their real foot index.
            _correctionsFields = (
                new CorrectionField[feetCorrections.Length],
                new CorrectionField[feetCorrections.Length]
            );

            var evaluationResultMeasurement = ResultsCalculationUtils.EvaluateResult(_resultMeasurement);

            InitializeUI(_resultMeasurement, evaluationResultMeasurement, feetCorrections, isTurnedAround);
            
            // Waits 200 ms, which is after the 100 ms and then 50 ms delays in
            // CreateCorrectionsBlock, so the first Update normally finds the stands and fields
            // already in place.
            UniTask.Delay(200).ContinueWith(() =>
            {
                Update(feetCorrections);
            });
        }

        /// <summary>
        /// True only if every recorded layout input still matches and the field count equals the
        /// current total feet. For example, crossing the mobile breakpoint or changing value
        /// precision makes it false, so a new element is needed.
        /// </summary>
        public bool CanReuse(ResultMeasurement resultMeasurement, bool isTurnedAround, bool isSpacerShaft) =>
            _isTurnedAround == isTurnedAround &&
            _isSpacerShaft == isSpacerShaft &&
            _layoutHasThermalGrowth == resultMeasurement.HasThermalGrowth &&
            _layoutBaseBoundAvailable == IsBaseBoundAvailable() &&
            _layoutBaseBoundEnabled == MeasurementSetup.Instance.BaseBound.CustomizationEnabled &&
            _layoutIsMobile == ResponsiveBreakpoints.Instance.IsMobile &&
            _layoutLengthS == MeasurementSetup.Instance.Dimensions.LengthS &&
            _layoutUnitsSignature == GetUnitsSignature() &&
            _layoutLocalizationSignature == GetLocalizationSignature() &&
            _unknownCorrections == HasUnknownCorrections() &&
            _correctionsFields.Item1.Length == MeasurementSetup.Instance.Dimensions.GetTotalFeet();

        /// <summary>
        /// Replaces both the original and the current result, so any virtual result is dropped;
        /// stands and fields are not rebuilt, only their values.
        /// </summary>
        public void SetResult(ResultMeasurement resultMeasurement, ActionButton liveButton, ActionButton virtualAlignmentButton)
        {
            _originalResultMeasurement = resultMeasurement;
            _resultMeasurement = resultMeasurement;
            _liveButton = liveButton;
            _virtualAlignmentButton = virtualAlignmentButton;
            // The shifts are reset to zeroed arrays while virtual alignment is active, otherwise to
            // default (null arrays), so the next ToggleVirtualAlignment reallocates them.
            _correctionVirtualShifts = _activeVirtualAlignment
                ? (new double[_correctionsFields.Item1.Length], new double[_correctionsFields.Item2.Length])
                : default;

            // Values, correction fields and evaluation line colors are refreshed in that order
            // from the new result.
            var evaluationResultMeasurement = ResultsCalculationUtils.EvaluateResult(_resultMeasurement);
            var feetCorrections = getFeetCorrections();

            UpdateValuesUI(_resultMeasurement, evaluationResultMeasurement);
            Update(feetCorrections);
            UpdateEvaluationLines(evaluationResultMeasurement);
        }

        /// <summary>
        /// Base bound needs both the licensed feature and available feet control;
        /// CreateStandCorrection repeats the same check.
        /// </summary>
        private static bool IsBaseBoundAvailable()
        {
            return LicenseService.Instance.Features.Has(LicenseService.Feature.BoltOrBaseBound) &&
                MeasuringStandView.Instance.FeetsControl.IsAvailable;
        }

        /// <summary>
        /// A zero coupling-to-first-foot or between-feet distance makes the corrections unknown.
        /// </summary>
        private static bool HasUnknownCorrections()
        {
            return MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.CouplingToFirstFootM) == 0 ||
                MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.BetweenFeetM) == 0;
        }

        /// <summary>
        /// Joins unit type, precision and both formatted unit strings, so a change in any of them
        /// makes CanReuse fail.
        /// </summary>
        private static string GetUnitsSignature()
        {
            return $"{Settings.Instance.UnitType}|{Settings.Instance.ValuesPrecision}|" +
                MeasurementSetup.Instance.FormatUnits() + "|" +
                MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType);
        }

        /// <summary>
        /// Uses the current axis labels, so a language change makes CanReuse fail.
        /// </summary>
        private static string GetLocalizationSignature()
        {
            return I18n.Current.result.HorizontalLbl + "|" + I18n.Current.result.VerticalLbl;
        }

        /// <summary>
        /// Turning on creates a panel bound to the correction fields and keeps any shifts left by
        /// SetResult, allocating them only when null, then recomputes. Turning off hides the panel,
        /// removes it after HideDelay, restores the original result, clears the shifts and redraws
        /// with the real corrections.
        /// </summary>
        public void ToggleVirtualAlignment()
        {
            _activeVirtualAlignment = !_activeVirtualAlignment;

            if (_activeVirtualAlignment)
            {
                _virtualAlignment = new VirtualAlignment(_correctionsFields, OnVirtualAlignmentFieldChanged, _isTurnedAround);

                if (_correctionVirtualShifts.verticalValue == null)
                {
                    _correctionVirtualShifts = (new double[_correctionsFields.Item1.Length],
                        new double[_correctionsFields.Item2.Length]);
                }

                Add(_virtualAlignment);
                Refresh(true);
            }
            else
            { 
                // Captured locally because _virtualAlignment is cleared right away, before the
                // delayed removal runs.
                var virtualAlignment = _virtualAlignment;
                _virtualAlignment?.Hide();
                UniTask.Delay(HideDelay).ContinueWith(() =>
                {
                    virtualAlignment?.RemoveFromHierarchy();
                });
                _virtualAlignment = null;
                
                _resultMeasurement = _originalResultMeasurement;
                _correctionVirtualShifts = default;

                var evalResult = ResultsCalculationUtils.EvaluateResult(_resultMeasurement);
                UpdateValuesUI(_resultMeasurement, evalResult);
                // Update without arguments reads fresh corrections, with no virtual shifts since
                // they were just cleared.
                Update();
                UpdateEvaluationLines(evalResult);
            }
        }

        /// <summary>
        /// Called by the panel for each edited field. It is ignored once the panel is closed,
        /// stores the value as that foot's shift and recomputes with shifts applied.
        /// </summary>
        private void OnVirtualAlignmentFieldChanged((int index, bool isVertical, double fieldValue) data)
        {
            if (_virtualAlignment == null)
                return;

            var (index, isVertical, fieldValue) = data;

            // Only Item1's length is checked; both shift arrays are sized from the field arrays,
            // which have equal lengths.
            if (index < 0 || index >= _correctionsFields.Item1.Length)
                return;

            if (isVertical)
            {
                _correctionVirtualShifts.verticalValue[index] = fieldValue;
            }
            else
            {
                _correctionVirtualShifts.horizontalValue[index] = fieldValue;
            }

            Refresh(true);
        }

        /// <summary>
        /// Returns the real corrections when shifts are off or absent; otherwise it subtracts each
        /// foot's shift, treating missing entries as 0. Example: vertical correction 0.30 with
        /// shift 0.10 gives 0.20 left to apply.
        /// </summary>
        private FootCorrections[] BuildCombinedFeetCorrections(bool applyVirtual)
        {
            var feetCorrections = getFeetCorrections();

            if (!applyVirtual || _correctionVirtualShifts.verticalValue == null)
                return feetCorrections;

            var combined = new FootCorrections[feetCorrections.Length];

            for (var i = 0; i < feetCorrections.Length; i++)
            {
                var virtualVertical = i < _correctionVirtualShifts.verticalValue.Length
                    ? _correctionVirtualShifts.verticalValue[i]
                    : 0;
                var virtualHorizontal = i < _correctionVirtualShifts.horizontalValue.Length
                    ? _correctionVirtualShifts.horizontalValue[i]
                    : 0;

                combined[i] = new FootCorrections
                {
                    Vertical = feetCorrections[i].Vertical - virtualVertical,
                    Horizontal = feetCorrections[i].Horizontal - virtualHorizontal
                };
            }

            return combined;
        }

        /// <summary>
        /// Needs two locked feet; otherwise it falls back to Update, which disables the buttons. It
        /// inverts the real corrections and the shifts into a machine state. If that fails it
        /// returns and the previous display stays. On success the new state becomes the shown
        /// result and values, fields and lines follow.
        /// </summary>
        private void Refresh(bool applyVirtual)
        {
            var footLocked = MeasurementSetup.Instance.BaseBound.GetLockedFeet();

            if (!(footLocked.first.HasValue && footLocked.second.HasValue))
            {
                Update();
                return;
            }

            var equipmentParameters = MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType);
            var feetCorrections = getFeetCorrections();

            // This array is sized by the shift arrays, so every shift has a slot.
            FootCorrections[] virtualAlignmentCorrections = new FootCorrections[_correctionVirtualShifts.verticalValue.Length];

            for (int i = 0; i < _correctionVirtualShifts.verticalValue.Length; i++)
            {
                virtualAlignmentCorrections[i].Vertical = _correctionVirtualShifts.verticalValue[i];
                virtualAlignmentCorrections[i].Horizontal = _correctionVirtualShifts.horizontalValue[i];
            }

            // TryPick yields the success value; the second output is discarded, and a failed pick
            // leaves _resultMeasurement unchanged.
            if (!TelmeZaAlgorithms.InvertMeasurementResultFromFeetCorrectionsOriginal(
                feetCorrections,
                virtualAlignmentCorrections,
                equipmentParameters
            ).TryPick(out var machineState, out var _))
            {
                return;
            }

            // Only the shown result changes; _originalResultMeasurement keeps the measured one for
            // restoring.
            _resultMeasurement = ResultMeasurement.FromMeasurementResult(machineState);
            var evaluation = ResultsCalculationUtils.EvaluateResult(_resultMeasurement);
            // The fields show the corrections still left after the shifts, while the values show
            // the recomputed result.
            var combined = BuildCombinedFeetCorrections(applyVirtual);

            UpdateValuesUI(_resultMeasurement, evaluation);
            Update(combined, applyVirtual);
            UpdateEvaluationLines(evaluation);
        }

        /// <summary>
        /// Builds both axis containers, adds the values block before the corrections block, and
        /// starts hidden so Show can slide them in.
        /// </summary>
        private void InitializeUI(ResultMeasurement resultMeasurement, EvaluationResultMeasurement evaluationResultMeasurement, FootCorrections[] feetCorrections, bool isTurnedAround)
        {
            AddToClassList("screen-content");
            AddToClassList(USSClasses.Results);

            _vertical = new VisualElement();
            _vertical.AddToClassList(USSClasses.ValuesBlock);
            _vertical.usageHints = UsageHints.DynamicTransform;

            _horizontal = new VisualElement();
            _horizontal.AddToClassList(USSClasses.ValuesBlock);
            _horizontal.usageHints = UsageHints.DynamicTransform;
            // Only the horizontal block gets a top margin, separating it from the vertical block
            // above.
            _horizontal.style.marginTop = 8;

            CreateValuesBlockOnce(resultMeasurement, evaluationResultMeasurement);

            var (valuesBlockVertical, valuesBlockHorizontal) = CreateCorrectionsBlock(evaluationResultMeasurement, feetCorrections, isTurnedAround);
            _vertical.Add(valuesBlockVertical);
            _horizontal.Add(valuesBlockHorizontal);

            Add(_vertical);
            Add(_horizontal);
            ApplyHiddenStyle();
        }

        /// <summary>
        /// The top field shows the spacer-shaft fissure or the offset, and the bottom field always
        /// shows the fissure. UpdateValuesUI must keep the same mapping or later updates would
        /// write to the wrong field.
        /// </summary>
        private void CreateValuesBlockOnce(ResultMeasurement rm, EvaluationResultMeasurement eval)
        {
            var verticalFromValue = _isSpacerShaft ? rm.VerticalFissureSpacerShaft : rm.VerticalOffset;
            var verticalFromEval = _isSpacerShaft ? eval.VerticalFissureSpacerShaft : eval.VerticalOffset;
            var verticalBottomValue = rm.VerticalFissure;
            var verticalBottomEval = eval.VerticalFissure;
            var horizontalFromValue = _isSpacerShaft ? rm.HorizontalFissureSpacerShaft : rm.HorizontalOffset;
            var horizontalFromEval = _isSpacerShaft ? eval.HorizontalFissureSpacerShaft : eval.HorizontalOffset;
            var horizontalBottomValue = rm.HorizontalFissure;
            var horizontalBottomEval = eval.HorizontalFissure;
            var flow = _isSpacerShaft
                ? CouplingType.SpacerShaft
                : CouplingType.Standard;

            _valuesVertical = new ResultValues(
                verticalFromValue, verticalFromEval,
                verticalBottomValue, verticalBottomEval,
                type: flow, axis: ResultValues.Axis.Vertical,
                hasThermalGrowth: rm.HasThermalGrowth
            );

            _valuesHorizontal = new ResultValues(
                horizontalFromValue, horizontalFromEval,
                horizontalBottomValue, horizontalBottomEval,
                type: flow, axis: ResultValues.Axis.Horizontal,
                hasThermalGrowth: rm.HasThermalGrowth
            );

            _vertical.Add(_valuesVertical);
            _horizontal.Add(_valuesHorizontal);
        }

        /// <summary>
        /// SetValue takes the evaluation first and the value second, unlike the ResultValues
        /// constructor.
        /// </summary>
        private void UpdateValuesUI(ResultMeasurement rm, EvaluationResultMeasurement eval)
        {
            if (_isSpacerShaft)
            {
                _valuesVertical.FieldTop.SetValue(eval.VerticalFissureSpacerShaft, rm.VerticalFissureSpacerShaft);
                _valuesVertical.FieldBottom.SetValue(eval.VerticalFissure, rm.VerticalFissure);
                _valuesHorizontal.FieldTop.SetValue(eval.HorizontalFissureSpacerShaft, rm.HorizontalFissureSpacerShaft);
                _valuesHorizontal.FieldBottom.SetValue(eval.HorizontalFissure, rm.HorizontalFissure);
            }
            else
            {
                _valuesVertical.FieldTop.SetValue(eval.VerticalOffset, rm.VerticalOffset);
                _valuesVertical.FieldBottom.SetValue(eval.VerticalFissure, rm.VerticalFissure);
                _valuesHorizontal.FieldTop.SetValue(eval.HorizontalOffset, rm.HorizontalOffset);
                _valuesHorizontal.FieldBottom.SetValue(eval.HorizontalFissure, rm.HorizontalFissure);
            }
        }

        /// <summary>
        /// Returns empty blocks at once and fills them later. After 100 ms it sizes both stands
        /// from the vertical block's resolved size, then adds them 50 ms later. Example: a 400 by
        /// 300 block gives maxWidth 140 and maxHeight 210.
        /// </summary>
        private (VisualElement vertical, VisualElement horizontal) CreateCorrectionsBlock(
            EvaluationResultMeasurement evaluationResultMeasurement, FootCorrections[] feetCorrections, bool isTurnedAround)
        {
            var correctionBlockVertical = new VisualElement();
            var correctionBlockHorizontal = new VisualElement();

            correctionBlockVertical.style.flexGrow = 1;
            correctionBlockHorizontal.style.flexGrow = 1;

            if (isTurnedAround)
            {
                correctionBlockVertical.AddToClassList(USSClasses.CorrectionsBlockTurned);
                correctionBlockHorizontal.AddToClassList(USSClasses.CorrectionsBlockTurned);
            }

            // The delay lets layout run first, so resolvedStyle reflects the block's real size.
            UniTask.Delay(100).ContinueWith(() =>
            {
                var visualElementHeight = correctionBlockVertical.resolvedStyle.height * 0.7f;
                var visualElementWidth = correctionBlockVertical.resolvedStyle.width * 0.35f;

                var standCorrectionVertical = CreateStandCorrection(
                    MeasuringStandView.Instance.VerticalSpriteS,
                    MeasuringStandView.Instance.VerticalSpriteM,
                    feetCorrections,
                    evaluationResultMeasurement.Vertical,
                    visualElementWidth,
                    visualElementHeight,
                    true
                );
                var standCorrectionHorizontal = CreateStandCorrection(
                    MeasuringStandView.Instance.HorizontalSpriteS,
                    MeasuringStandView.Instance.HorizontalSpriteM,
                    feetCorrections,
                    evaluationResultMeasurement.Horizontal,
                    visualElementWidth,
                    visualElementHeight
                );

                UniTask.Delay(50).ContinueWith(() =>
                {
                    correctionBlockVertical.Add(standCorrectionVertical);
                    correctionBlockHorizontal.Add(standCorrectionHorizontal);
                });
            });

            return (correctionBlockVertical, correctionBlockHorizontal);
        }

        /// <summary>
        /// Builds one axis stand and records it as the vertical or horizontal control. Foot
        /// corrections are split at LengthS: the first LengthS go to S fields, built only with base
        /// bound available and enabled, and the rest go to M fields starting at index LengthS.
        /// Example: 6 feet with LengthS 2 gives S fields 0 to 1 and M fields 2 to 5.
        /// </summary>
        private VisualElement CreateStandCorrection(Sprite leftPicture, Sprite rightPicture, FootCorrections[] footCorrections, 
            EvaluationValueResultMeasurement evaluation, float maxWidth, float maxHeight, bool isVertical = false)
        {
            var isBaseBoundAvailable = LicenseService.Instance.Features.Has(LicenseService.Feature.BoltOrBaseBound) &&
                                       MeasuringStandView.Instance.FeetsControl.IsAvailable;
            var isBaseBoundEnabled = MeasurementSetup.Instance.BaseBound.CustomizationEnabled;
            
            var correctionsWrapper = new VisualElement();
            correctionsWrapper.AddToClassList(USSClasses.Correction);
            if (!isVertical)
                correctionsWrapper.AddToClassList(USSClasses.CorrectionHorizontal);
            var displacementControl = new MeasuringStandDisplacementUI(
                leftPicture,
                rightPicture,
                maxWidth,
                maxHeight,
                isVertical ? MeasuringStandView.Instance.VerticalAxisAnchor : MeasuringStandView.Instance.HorizontalAxisAnchor,
                isVertical,
                evaluation
            );

            var standS = displacementControl.StandS;
            var standM = displacementControl.StandM;
            if (isVertical)
                _standDisplacementVertical = displacementControl;
            else
                _standDisplacementHorizontal = displacementControl;

            // Takes the one axis component from each foot's correction.
            var correctionsS = footCorrections.Select(c => isVertical ? c.Vertical : c.Horizontal).ToArray();
            var storage = isVertical ? _correctionsFields.Item1 : _correctionsFields.Item2;
            var correctionsFieldM = CreateFieldsStandCorrection(
                storage,
                correctionsS.Skip(MeasurementSetup.Instance.Dimensions.LengthS).ToArray(),
                MeasurementSetup.Instance.Dimensions.LengthS,
                isBaseBoundAvailable && isBaseBoundEnabled
            );

            VisualElement correctionsFieldS = null;
            if (isBaseBoundAvailable && isBaseBoundEnabled)
            {
                correctionsFieldS = CreateFieldsStandCorrection(
                    storage,
                    correctionsS.Take(MeasurementSetup.Instance.Dimensions.LengthS).ToArray(),
                    0,
                    enableLocking: true
                );

                // The S fields are pinned from the left at -60 px instead of from the right.
                correctionsFieldS.style.right = new StyleLength(StyleKeyword.Auto);
                correctionsFieldS.style.left = new Length(-60, LengthUnit.Pixel);

                if (isVertical) _standS.Item1 = standS;
                else _standS.Item2 = standS;
            }

            // Moves every child of the control: horizontal ones up by 22 percent, or down when
            // turned around, and vertical ones up by 10 percent.
            for (var i = 0; i < displacementControl.childCount; i++)
            {
                var child = displacementControl.ElementAt(i);
                if (!isVertical)
                {
                    if (!_isTurnedAround)
                        child.style.top = new Length(-22, LengthUnit.Percent);
                    else
                        child.style.bottom = new Length(-22, LengthUnit.Percent);
                }
                else
                    child.style.top = new Length(-10, LengthUnit.Percent);
            }
            

            correctionsWrapper.Add(displacementControl);
            displacementControl.Add(correctionsFieldM);
            if (correctionsFieldS != null)
                displacementControl.Add(correctionsFieldS);
            // The activation button appears only when base bound could be used but is not enabled
            // and the corrections are known.
            if (isBaseBoundAvailable && !isBaseBoundEnabled && _unknownCorrections is false)
                AddBaseBoundActivation(standS, isVertical);

            if (isVertical) _standM.Item1 = standM;
            else _standM.Item2 = standM;

            return correctionsWrapper;
        }

        /// <summary>
        /// Each field is stored at startIndex plus its position, so storage stays indexed by foot.
        /// With locking on, a click does nothing during virtual alignment; otherwise it toggles
        /// that foot's lock and calls Update only when SetLockedFoot returns true.
        /// </summary>
        private VisualElement CreateFieldsStandCorrection(CorrectionField[] storage, double[] valueCorrections, int startIndex = 0, bool enableLocking = false)
        {
            var correctionFields = new VisualElement();
            correctionFields.AddToClassList(USSClasses.CorrectionFields);
            for (var i = 0; i < valueCorrections.Length; i++)
            {
                // Declared inside the loop so each click handler captures its own foot index.
                var realIndex = startIndex + i;
                var field = new CorrectionField((float)valueCorrections[i]);
                // Fields may be created after Show, so they start with the current visibility
                // instead of a fixed state.
                field.SetAnimationActive(_isVisible);

                if (enableLocking)
                {
                    field.RegisterCallback<ClickEvent>((e) =>
                    {
                        if (_activeVirtualAlignment)
                            return;

                        var currentlyLocked = field.IsLocked;
                        var added = MeasurementSetup.Instance.BaseBound.SetLockedFoot(realIndex, !currentlyLocked);
                        if (added)
                            Update();
                    });
                }

                correctionFields.Add(field);
                storage[realIndex] = field;
            }
            return correctionFields;
        }

        /// <summary>
        /// The controls may not exist yet after construction, so both calls are null-conditional.
        /// </summary>
        private void UpdateEvaluationLines(EvaluationResultMeasurement evaluation)
        {
            _standDisplacementVertical?.UpdateEvaluationLinesColor(evaluation.Vertical);
            _standDisplacementHorizontal?.UpdateEvaluationLinesColor(evaluation.Horizontal);
        }

        /// <summary>
        /// Locking counts as valid only when both locked feet are set. Corrections are fetched here
        /// only when valid, with virtual shifts if asked. Fields are always updated, but stands
        /// move and buttons turn on only with valid locking.
        /// </summary>
        private void Update(FootCorrections[] footCorrections = null, bool applyVirtualShifts = false)
        {
            var footLocked = MeasurementSetup.Instance.BaseBound.GetLockedFeet();
            var isLockingValid = footLocked is { first: not null, second: not null };

            if (footCorrections == null && isLockingValid)
                footCorrections = applyVirtualShifts ? BuildCombinedFeetCorrections(true) : getFeetCorrections();

            UpdateCorrectionsFields(footLocked, isLockingValid, footCorrections);

            if (isLockingValid)
            {
                UpdateStandDisplacement();
                _liveButton?.SetEnabled(true);
                _virtualAlignmentButton?.SetEnabled(true);
            }
            else
            {
                _liveButton?.SetEnabled(false);
                _virtualAlignmentButton?.SetEnabled(false);
            }
        }

        /// <summary>
        /// Goes through every foot slot. A field is locked when its index equals either locked
        /// foot, missing fields are skipped, and values are written only for indexes within the
        /// corrections. Example: locks (1, null) leave foot 1 enabled and disable the others until
        /// a second foot is locked.
        /// </summary>
        private void UpdateCorrectionsFields(
            (int? firstFoot, int? secondFoot) footLocked,
            bool isLockingValid,
            FootCorrections[] footCorrections = null)
        {
            var (firstFoot, secondFoot) = footLocked;
            footCorrections ??= isLockingValid
                ? getFeetCorrections()
                : null;

            for (var i = 0; i < _correctionsFields.Item1.Length; i++)
            {
                // Comparing with a null int? is false, so an unset lock matches no foot.
                var isLocked = i == firstFoot || i == secondFoot;
                var fieldVertical = _correctionsFields.Item1[i];
                var fieldHorizontal = _correctionsFields.Item2[i];

                if (fieldVertical == null || fieldHorizontal == null)
                    continue;

                fieldVertical.SetLocked(isLocked);
                fieldHorizontal.SetLocked(isLocked);

                if (footCorrections != null && i < footCorrections.Length)
                {
                    fieldVertical.SetValue((float)footCorrections[i].Vertical);
                    // Only the horizontal value gets the turned-around flag.
                    fieldHorizontal.SetValue((float)footCorrections[i].Horizontal, _isTurnedAround);
                }

                if (!isLockingValid && !isLocked)
                {
                    fieldVertical.SetEnabled(false);
                    fieldHorizontal.SetEnabled(false);
                }
                else
                {
                    fieldVertical.SetEnabled(true);
                    fieldHorizontal.SetEnabled(true);
                }

                // Runs last in the loop so unknown corrections override the values and enabled
                // state set above.
                if (_unknownCorrections)
                {
                    fieldVertical.SetValue(0);
                    fieldHorizontal.SetValue(0);
                    fieldVertical.SetEnabled(false);
                    fieldHorizontal.SetEnabled(false);
                }
            }
        }

        /// <summary>
        /// Uses the current result, which may be virtual. Item1 moves the main stands and the
        /// spacer shafts; Item2 moves the S stands only where _standS was recorded at build time.
        /// </summary>
        private void UpdateStandDisplacement()
        {
            var machineViewResult = getMachineViewResult(_resultMeasurement);

            _standDisplacementVertical?.ApplyDisplacement(
                (float)machineViewResult.Item1.VerticalFissure,
                (float)machineViewResult.Item1.VerticalOffset,
                true,
                true,
                _isSpacerShaft,
                LimitDistanceOffset,
                LimitAngleFissure
            );

            _standDisplacementHorizontal?.ApplyDisplacement(
                (float)machineViewResult.Item1.HorizontalFissure,
                (float)machineViewResult.Item1.HorizontalOffset,
                true,
                false,
                _isSpacerShaft,
                LimitDistanceOffset,
                LimitAngleFissure
            );

            if (_standS.Item1 != null)
            {

                _standDisplacementVertical?.ApplyDisplacementToStandS(
                    (float)machineViewResult.Item2.VerticalFissure,
                    (float)machineViewResult.Item2.VerticalOffset,
                    LimitDistanceOffset,
                    LimitAngleFissure
                );
            }

            if (_standS.Item2 != null)
            {
                _standDisplacementHorizontal?.ApplyDisplacementToStandS(
                    (float)machineViewResult.Item2.HorizontalFissure,
                    (float)machineViewResult.Item2.HorizontalOffset,
                    LimitDistanceOffset,
                    LimitAngleFissure
                );
            }

            if (_standDisplacementVertical?.SpacerShaft != null)
            {
                _standDisplacementVertical.ApplyDisplacementToSpacerShaft(
                    (float)machineViewResult.Item1.VerticalFissureSpacerShaft,
                    null
                );
            }

            if (_standDisplacementHorizontal?.SpacerShaft != null)
            {
                _standDisplacementHorizontal.ApplyDisplacementToSpacerShaft(
                    (float)machineViewResult.Item1.HorizontalFissureSpacerShaft,
                    null
                );
            }
        }

        /// <summary>
        /// Places the button at 28 percent from the left and 50 px below the stand. For a
        /// turned-around horizontal stand it is mirrored vertically and its bottom offset is moved
        /// to the top.
        /// </summary>
        private void AddBaseBoundActivation(VisualElement standS, bool isVertical = false)
        {
            var button = new ActivationButton();

            button.style.position = Position.Absolute;

            button.style.left = new StyleLength(new Length(28, LengthUnit.Percent));
            button.style.bottom = new StyleLength(new Length(-50, LengthUnit.Pixel));

            if (_isTurnedAround && !isVertical)
            {
                button.style.scale = new Scale(new Vector3(1, -1));
                button.style.top = button.style.bottom;
                button.style.bottom = new StyleLength(StyleKeyword.Auto);
            }

            standS.Add(button);
        }

        /// <summary>
        /// Marks the element visible, turns field animations on, shows the overlay and moves both
        /// blocks back to zero translate from the hidden offset.
        /// </summary>
        public void Show()
        {
            _isVisible = true;
            SetCorrectionAnimationsActive(true);
            BlurredOverlay.Instance.Show("Measurement").Forget();
            _horizontal.style.translate = new StyleTranslate(new Translate(0, 0));
            _vertical.style.translate = new StyleTranslate(new Translate(0, 0));
        }

        /// <summary>
        /// Hides the overlay and slides the blocks out, then exits virtual alignment so the
        /// original result is back, and completes only after HideDelay.
        /// </summary>
        public async UniTask Hide()
        {
            _isVisible = false;
            SetCorrectionAnimationsActive(false);
            BlurredOverlay.Instance.Hide().Forget();
            ApplyHiddenStyle();

            if (_activeVirtualAlignment)
            {
                ToggleVirtualAlignment();
            }

            await UniTask.Delay(HideDelay);
        }

        /// <summary>
        /// Slots may still be null, so each call is null-conditional.
        /// </summary>
        private void SetCorrectionAnimationsActive(bool active)
        {
            foreach (var field in _correctionsFields.Item1)
                field?.SetAnimationActive(active);
            foreach (var field in _correctionsFields.Item2)
                field?.SetAnimationActive(active);
        }

        /// <summary>
        /// Percent translate is relative to each block's own size, so both blocks move down by
        /// twice their height.
        /// </summary>
        private void ApplyHiddenStyle()
        {
            _horizontal.style.translate = new StyleTranslate(new Translate(0, new Length(200, LengthUnit.Percent)));
            _vertical.style.translate = new StyleTranslate(new Translate(0, new Length(200, LengthUnit.Percent)));
        }
    }
}

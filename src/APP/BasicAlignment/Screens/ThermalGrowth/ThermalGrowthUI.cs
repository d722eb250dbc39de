/*
 * Lets the user enter thermal growth corrections, an offset and an angle for each of the vertical
 * and horizontal axes, on a numeric pad, and shows the resulting displacement on a stand diagram
 * for each axis. Clicking a result field selects it, the pad confirm callback writes the rounded
 * number into the shared ThermalGrowth model, and the model's OnChanged event, subscribed only
 * while attached to a panel, drives UpdateFromModel. UpdateFromModel refreshes the fields,
 * computes a machine view result and passes it to the stands after a short delay. Stands are built
 * lazily, once their containers have a real size or a retry limit runs out.
 */
using System;
using System.Globalization;
using Libraries.TelmeZaAlgorithms;
using Models;
using Screens.Results.UI;
using Views.MeasuringStandView;
using Views.MeasuringStandView.UI;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using EquipmentParameters = Libraries.TelmeZaAlgorithms.EquipmentParameters;

namespace APP.BasicAlignment.Screens.ThermalGrowth
{
    public class ThermalGrowthUI : VisualElement
    {
        /// <summary>
        /// Class names used by this element; ResultFieldActive marks the one field the pad
        /// currently edits and is moved only by SetActiveField.
        /// </summary>
        private new static class USS
        {
            public const string Root = "thermal-growth";
            public const string Pad = "thermal-growth__pad";
            public const string ResultField = "thermal-growth__result-field";
            public const string ResultFieldActive = "thermal-growth__result-field--active";
            public const string OfflineLine = "measuring-stand-displacement__offline-line";
            public const string RunningLine = "measuring-stand-displacement__running-line";
        }
        private const string StyleResource = "ThermalGrowthUI";

        /// <summary>
        /// Taken once in the constructor from MeasurementSetup.Instance; every pad edit is written
        /// straight into this shared model.
        /// </summary>
        private readonly Models.ThermalGrowth _thermalGrowth;

        private AxisSection _vertical;
        private AxisSection _horizontal;
        /// <summary>
        /// These three fields together select which model property the pad writes and
        /// GetActiveValue reads; SetActiveField is the only place that changes them.
        /// </summary>
        private ResultField _activeField;
        private AxisType _activeAxis;
        private bool _activeIsOffset;
        private DigitalPad _digitalPad;
        /// <summary>
        /// Limits passed to each stand's ApplyDisplacement, the first with the offset and the
        /// second with the angle.
        /// </summary>
        private const float LimitDistanceOffset = 7f;
        private const float LimitAngleFissure = 5f;
        /// <summary>
        /// Milliseconds that Show and Hide wait after starting their transitions.
        /// </summary>
        private const int ShowDelay = 2000;
        private const int HideDelay = 500;
        /// <summary>
        /// Stand creation retries every 50 ms, so five attempts give about 250 ms for layout before
        /// the fallback size is used.
        /// </summary>
        private const int MaxStandInitAttempts = 5;

        enum AxisType { Vertical, Horizontal }

        /// <summary>
        /// Per-axis bundle of elements; Stand stays null until BuildStand runs, and
        /// StandInitAttempts counts layout retries for that axis only.
        /// </summary>
        private sealed class AxisSection
        {
            public AxisType Axis;
            public VisualElement Root;
            public ResultValues Values;
            public ResultField OffsetField;
            public ResultField AngleField;
            public VisualElement StandContainer;
            public MeasuringStandDisplacementUI Stand;
            public int StandInitAttempts;
        }

        public ThermalGrowthUI()
        {
            pickingMode = PickingMode.Ignore;

            // MeasurementSetup.Instance must already exist here, because the model reference is
            // captured once and never refreshed.
            _thermalGrowth = MeasurementSetup.Instance.ThermalGrowth;

            // Стили результатов для стоек (результаты-стоики)
            styleSheets.Add(Resources.Load<StyleSheet>("ResultsUI"));
            styleSheets.Add(Resources.Load<StyleSheet>("ResultsKitUI"));
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));

            AddToClassList("results");
            AddToClassList("thermal-growth");

            BuildLayout();

            // Subscribing on attach and unsubscribing on detach keeps the model's event from
            // updating this element while it is off the panel.
            RegisterCallback<AttachToPanelEvent>(OnAttachedToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachedFromPanel);
        }

        #region Layout

        private void BuildLayout()
        {
            _vertical = CreateAxisSection(AxisType.Vertical);
            _horizontal = CreateAxisSection(AxisType.Horizontal);

            Add(_vertical.Root);
            Add(_horizontal.Root);

            // The pad starts without the keypad-enabled class; Show adds it and Hide removes it
            // again.
            _digitalPad = new DigitalPad(OnPadValueConfirmed, "uss/NumPadStyle");
            _digitalPad.AddToClassList(USS.Pad);
            _digitalPad.RemoveFromClassList("keypad-enabled");
            Add(_digitalPad);

            // Sections start shifted off-screen, so the element is hidden until Show resets the
            // translate.
            ApplyHiddenStyle();
        }

        private AxisSection CreateAxisSection(AxisType axis)
        {
            var section = new AxisSection { Axis = axis };

            // Корень секции: значения + корректировки
            var root = new VisualElement { usageHints = UsageHints.DynamicTransform };
            root.AddToClassList("results__values");

            if (axis == AxisType.Horizontal)
                root.style.marginTop = 8f;

            // Placeholder zeros rated Bad; the real model values replace them in UpdateFromModel
            // when the element is attached.
            var values = new ResultValues(
                0f,
                EvaluationValueResultMeasurement.Bad, 
                0f,
                EvaluationValueResultMeasurement.Bad, 
                true, 
                Settings.Instance.CouplingType, 
                axis == AxisType.Vertical ? ResultValues.Axis.Vertical : ResultValues.Axis.Horizontal);

            values.FieldTop.AddToClassList(USS.ResultField);
            values.FieldBottom.AddToClassList(USS.ResultField);

            section.Values = values;
            // Top field holds the offset and bottom field the angle; this mapping is what the
            // isOffset flag passed to SetActiveField relies on.
            section.OffsetField = values.FieldTop;
            section.AngleField = values.FieldBottom;

            // Выбор активного поля
            section.OffsetField.RegisterCallback<ClickEvent>(evt =>
            {
                // Stopping propagation keeps the click from reaching parent handlers, so only the
                // field selection reacts.
                evt?.StopPropagation();
                SetActiveField(section, true);
            });
            section.AngleField.RegisterCallback<ClickEvent>(evt =>
            {
                evt?.StopPropagation();
                SetActiveField(section, false);
            });

            // Блок корректировок
            var correctionsBlock = new VisualElement();
            correctionsBlock.AddToClassList("results__corrections-block");

            var standContainer = new VisualElement();
            standContainer.AddToClassList("results-correction");

            if (axis == AxisType.Horizontal)
                standContainer.AddToClassList("results-correction--horizontal");

            correctionsBlock.Add(standContainer);
            section.StandContainer = standContainer;

            root.Add(values);
            root.Add(correctionsBlock);

            section.Root = root;

            // First stand attempt after 100 ms; attach and every model update also call
            // EnsureStandInitialized, and its null check on Stand prevents a second build.
            root.schedule.Execute(() => EnsureStandInitialized(section)).StartingIn(100);

            return section;
        }

        #endregion

        #region Events

        /// <summary>
        /// Order matters: subscribe first, then refresh, then try the stands, and only after 100 ms
        /// select the vertical offset so the pad starts with a value.
        /// </summary>
        private void OnAttachedToPanel(AttachToPanelEvent _)
        {
            _thermalGrowth.OnChanged += UpdateFromModel;

            UpdateFromModel();
            EnsureStandInitialized(_vertical);
            EnsureStandInitialized(_horizontal);

            schedule.Execute(() => SetActiveField(_vertical, true)).StartingIn(100);
        }

        private void OnDetachedFromPanel(DetachFromPanelEvent _)
        {
            _thermalGrowth.OnChanged -= UpdateFromModel;
        }

        /// <summary>
        /// A confirmed pad value is dropped while no field is selected; otherwise it is rounded to
        /// four decimals away from zero, so 0.12345 becomes 0.1235, before being stored.
        /// </summary>
        private void OnPadValueConfirmed(float value)
        {
            if (_activeField is null)
                return;

            var rounded = Math.Round(value, 4, MidpointRounding.AwayFromZero);

            switch (_activeAxis)
            {
                case AxisType.Vertical:
                    if (_activeIsOffset)
                        _thermalGrowth.VerticalOffset = rounded;
                    else
                        _thermalGrowth.VerticalAngle = rounded;
                    break;

                case AxisType.Horizontal:
                    if (_activeIsOffset)
                        _thermalGrowth.HorizontalOffset = rounded;
                    else
                        _thermalGrowth.HorizontalAngle = rounded;
                    break;
            }
        }

        #endregion

        #region Update

        private void UpdateFromModel()
        {
            ApplyValues(_vertical, _thermalGrowth.VerticalOffset, _thermalGrowth.VerticalAngle);
            ApplyValues(_horizontal, _thermalGrowth.HorizontalOffset, _thermalGrowth.HorizontalAngle);

            // Если контейнеры стоек ещё не были доступны при первом старте, пробуем
            // задним числом собрать их здесь — после завершения layout-pass.
            EnsureStandInitialized(_vertical);
            EnsureStandInitialized(_horizontal);

            // The result is computed now, but the stands receive it 200 ms later; if an axis stand
            // is still null at that time, it is skipped until the next model change.
            var result = CalculateMachineViewResult();

            schedule.Execute(() =>
            {
                UpdateStand(_vertical, result.VerticalFissure, result.VerticalOffset, true);
                UpdateStand(_horizontal, result.HorizontalFissure, result.HorizontalOffset, false);
            }).StartingIn(200);

            // Keeps the pad showing the stored value of the active field after a model change.
            UpdatePad();
        }

        /// <summary>
        /// Converts equipment parameters to the current unit type, substitutes fixed dimension
        /// pairs when either value of the first pair is zero, maps each angle to a fissure value,
        /// and returns the first item of the algorithm's tuple.
        /// </summary>
        private Libraries.TelmeZaAlgorithms.MeasurementResult CalculateMachineViewResult()
        {
            var dimensions_VOut = MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType);

            if (dimensions_VOut.Dimensions.Item1[0] == 0 || dimensions_VOut.Dimensions.Item1[1] == 0)
            {
                dimensions_VOut.Dimensions.Item1 = new[] { 200d, 70d };
                dimensions_VOut.Dimensions.Item2 = new[] { 150d, 300d };
            }

            return TelmeZaAlgorithms.CalculateMachineViewResult(new Libraries.TelmeZaAlgorithms.MeasurementResult
            {
                VerticalFissure = _thermalGrowth.VerticalAngle,
                VerticalOffset = _thermalGrowth.VerticalOffset,
                HorizontalFissure = _thermalGrowth.HorizontalAngle,
                HorizontalOffset = _thermalGrowth.HorizontalOffset,
            }, dimensions_VOut, Models.Tolerances.Instance.SelectedTolerance).Item1;
        }

        /// <summary>
        /// Coupling type is reapplied on every update, so a setting changed elsewhere shows up at
        /// the next model change.
        /// </summary>
        private void ApplyValues(AxisSection section, double offset, double angle)
        {
            section?.Values?.ChangeCouplingType(Settings.Instance.CouplingType);
            SetFieldValue(section?.OffsetField, offset);
            SetFieldValue(section?.AngleField, angle);
        }

        /// <summary>
        /// Rating is always Bad here, and the text set by SetValue is replaced by FormatValue's
        /// signed two-decimal form.
        /// </summary>
        private void SetFieldValue(ResultField field, double value)
        {
            field.SetValue(EvaluationValueResultMeasurement.Bad, (float)value, false);
            field.text = FormatValue(value);
        }

        private void SetActiveField(AxisSection section, bool isOffset)
        {
            var field = isOffset ? section.OffsetField : section.AngleField;

            // Re-selecting the current field returns early, so the pad is not refreshed and any
            // partly typed input stays.
            if (field == _activeField)
                return;

            if (_activeField is not null)
                _activeField.RemoveFromClassList(USS.ResultFieldActive);

            _activeField = field;

            if (_activeField is not null && section is not null)
            {
                _activeField.AddToClassList(USS.ResultFieldActive);
                _activeAxis = section.Axis;
                _activeIsOffset = isOffset;
            }
            else
            {
                _activeAxis = AxisType.Vertical;
                _activeIsOffset = true;
            }

            UpdatePad();
        }

        #endregion

        #region Pad

        private void UpdatePad()
        {
            // With no field selected, the pad shows offset units and a plain "0".
            if (_activeField is null)
            {
                _digitalPad.UnitsLabel.text = MeasurementSetup.Instance.FormatUnits();
                _digitalPad.SetValue("0");
                return;
            }

            var value = GetActiveValue();
            // Offsets use the general unit label, angles the fissure unit label for the current
            // unit type.
            _digitalPad.UnitsLabel.text = _activeIsOffset
                ? MeasurementSetup.Instance.FormatUnits()
                : MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType);
            // Only an exact zero or a subnormal value is shown as bare "0"; 0.5 shows "+0.50" and
            // -1.234 shows "-1.23".
            _digitalPad.SetValue(Math.Abs(value) < double.Epsilon ? "0" : FormatValue(value));
        }

        private double GetActiveValue()
        {
            return _activeAxis switch
            {
                AxisType.Vertical when _activeIsOffset => _thermalGrowth.VerticalOffset,
                AxisType.Vertical => _thermalGrowth.VerticalAngle,
                AxisType.Horizontal when _activeIsOffset => _thermalGrowth.HorizontalOffset,
                AxisType.Horizontal => _thermalGrowth.HorizontalAngle,
                _ => 0,
            };
        }

        #endregion

        #region Stand

        private void UpdateStand(AxisSection section, double angle, double offset, bool isVertical)
        {
            if (section is null || section.Stand is null)
                return;

            // Angle goes first and offset second; the spacer-shaft flag comes from the current
            // coupling type setting.
            section.Stand.ApplyDisplacement(
                (float)angle,
                (float)offset,
                true,
                isVertical,
                Settings.Instance.CouplingType == CouplingType.SpacerShaft,
                LimitDistanceOffset,
                LimitAngleFissure);
        }

        /// <summary>
        /// Создаёт стойку-мнемосхему направления, когда контейнер уже имеет размер.
        /// Если layout-pass ещё не завершился — повторяет попытку позже,
        /// а после MaxStandInitAttempts попыток использует размер по умолчанию.
        /// </summary>
        private void EnsureStandInitialized(AxisSection section)
        {
            // Returns as soon as a stand exists, so the many callers build it at most once per
            // section.
            if (section is null || section.StandContainer is null || section.Stand is not null)
                return;

            var container = section.StandContainer;
            float containerWidth = container.resolvedStyle.width;
            float containerHeight = container.resolvedStyle.height;

            // resolvedStyle.width содержит 1px и меньше пока UIElements не выполнил layout-pass.
            // Пробуем до MaxStandInitAttempts, затем создаём стойку с дефолтным размером — лучше
            // показать пустую мнемосхему, чем оставить пользователя без неё.
            if (float.IsNaN(containerWidth) || float.IsNaN(containerHeight)
                || containerWidth <= 1 || containerHeight <= 1)
            {
                // While layout has not given the container a size, retries are rescheduled on the
                // container every 50 ms up to the attempt limit.
                if (section.StandInitAttempts < MaxStandInitAttempts)
                {
                    section.StandInitAttempts++;
                    container.schedule.Execute(() => EnsureStandInitialized(section)).StartingIn(50);
                    return;
                }

                // After the last retry the stand is built anyway with a size estimated from the
                // section.
                var fallback = GetFallbackStandSize(section);
                containerWidth = fallback.width;
                containerHeight = fallback.height;
            }
            else
            {
                // A real size was read, so the retry counter starts over.
                section.StandInitAttempts = 0;
            }

            BuildStand(section, containerWidth, containerHeight);
        }

        private void BuildStand(AxisSection section, float containerWidth, float containerHeight)
        {
            var standView = MeasuringStandView.Instance;

            bool isVertical = section.Axis == AxisType.Vertical;
            float centerPosition = isVertical
                ? standView.VerticalAxisAnchor
                : standView.HorizontalAxisAnchor;
            // The stand's displacement area is a fixed 160 by 160, whatever container size was
            // passed in.
            float displacement_W = 160;
            float displacement_H = 160;

            var stand = new MeasuringStandDisplacementUI(
                isVertical ? standView.VerticalSpriteS : standView.HorizontalSpriteS,
                isVertical ? standView.VerticalSpriteM : standView.HorizontalSpriteM,
                displacement_W,
                displacement_H,
                centerPosition,
                isVertical,
                EvaluationValueResultMeasurement.Excellent,
                true);

            var runningLine = new VisualElement();
            runningLine.AddToClassList(USS.RunningLine);

            var offlineLine = new VisualElement();
            offlineLine.AddToClassList(USS.OfflineLine);

            // Both lines sit at the anchor percentage when it is nonzero; with a zero anchor the
            // vertical stand uses 47 percent and the horizontal one keeps its stylesheet position.
            if (centerPosition != 0)
            {
                offlineLine.style.top = new Length(centerPosition, LengthUnit.Percent);
                runningLine.style.top = new Length(centerPosition, LengthUnit.Percent);
            }
            else if (isVertical)
            {
                offlineLine.style.top = new Length(47, LengthUnit.Percent);
                runningLine.style.top = new Length(47, LengthUnit.Percent);
            }

            // The offline line goes inside StandM, while the running line is added to the stand
            // root itself.
            stand.StandM.Add(offlineLine);
            stand.Add(runningLine);

            // Clearing first leaves the new stand as the container's only child.
            section.StandContainer.Clear();
            section.StandContainer.Add(stand);
            section.Stand = stand;
            section.StandInitAttempts = 0;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Awaits the overlay, slides both sections back into place, and waits one frame so the
        /// keypad class is added in a later frame than the translate reset; the task then finishes
        /// after ShowDelay.
        /// </summary>
        public async UniTaskVoid Show()
        {
            await BlurredOverlay.Instance.Show("ThermalGrowth");

            if (_vertical?.Root is not null)
                _vertical.Root.style.translate = new Translate(0, 0);
            if (_horizontal?.Root is not null)
                _horizontal.Root.style.translate = new Translate(0, 0);

            await UniTask.NextFrame();
            _digitalPad?.AddToClassList("keypad-enabled");

            await UniTask.Delay(ShowDelay);
        }

        /// <summary>
        /// Starts hiding synchronously and returns a HideDelay task the caller may await before
        /// acting further.
        /// </summary>
        public UniTask Hide()
        {
            BlurredOverlay.Instance.Hide();
            ApplyHiddenStyle();
            _digitalPad?.RemoveFromClassList("keypad-enabled");
            return UniTask.Delay(HideDelay);
        }

        private void ApplyHiddenStyle()
        {
            // Moves each section down by twice its own height, which places it off-screen.
            var outStyle = new Translate(0, new Length(200, LengthUnit.Percent));
            if (_vertical?.Root is not null)
                _vertical.Root.style.translate = outStyle;
            if (_horizontal?.Root is not null)
                _horizontal.Root.style.translate = outStyle;
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal separator under any locale; positives get
        /// "+", negatives keep "-", so 2.5 gives "+2.50", -0.126 gives "-0.13" and 0.001 gives
        /// "+0.00".
        /// </summary>
        static string FormatValue(double value)
            => (value > 0 ? "+" : "") + value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads sizes from the section and substitutes 560, 240 and 130 for any unknown value;
        /// with all three substituted, width is max(240, 560 - 240 - 40) = 280 and height is
        /// clamp(130 * 0.9, 80, 130) = 117.
        /// </summary>
        private (float width, float height) GetFallbackStandSize(AxisSection section)
        {
            float rootWidth = section?.Root?.resolvedStyle.width ?? float.NaN;
            float rootHeight = section?.Root?.resolvedStyle.height ?? float.NaN;
            float valuesWidth = section?.Values?.resolvedStyle.width ?? float.NaN;

            if (float.IsNaN(rootWidth) || rootWidth <= 1)
                rootWidth = 560;
            if (float.IsNaN(valuesWidth) || valuesWidth <= 1)
                valuesWidth = 240;
            if (float.IsNaN(rootHeight) || rootHeight <= 1)
                rootHeight = 130;

            float width = Mathf.Max(240, rootWidth - valuesWidth - 40);
            float height = Mathf.Clamp(rootHeight * 0.9f, 80, 130);

            return (width, height);
        }
        #endregion
    }
}

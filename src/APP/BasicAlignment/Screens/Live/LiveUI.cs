/*
 * Builds the live alignment panel: a ResultValues block with a position toggle button, one or two
 * pairs of foot correction fields and an optional smart control. The constructor reads license
 * features and MeasurementSetup to decide whether the S-side pair is shown. The same checks decide
 * whether clicking a field toggles that foot's lock in BaseBound. CorrectionFields holds one slot
 * per foot; each CreateCorrectionFields call fills two adjacent slots, and Update copies the
 * locked-feet state into them. The position button flips the stored mode and reports it to the
 * caller, while ShowValues and Hide toggle the active style and the smart control.
 */
using APP.BasicAlignment.Modules.SmartControl;
using API;
using Cysharp.Threading.Tasks;
using Libraries;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.LiveAlignment;
using Models;
using Screens.Results.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Live
{
    [UnityEngine.UIElements.UxmlElement]
    internal partial class LiveUI : UnityEngine.UIElements.VisualElement
    {
        private const string StyleResource = "LiveUI";
        
        /// <summary>
        /// Horizontal offsets for the two correction-field pairs; a turned-around layout swaps
        /// which pair sits on which side.
        /// </summary>
        private static readonly Length LEFT_CORRECTION_FIELD = new(11, LengthUnit.Percent);
        private static readonly Length RIGHT_CORRECTION_FIELD = new(64, LengthUnit.Percent);

        private const string USSLiveUI = "live";
        private const string USSLiveValues = "live__values";
        private const string USSLiveValuesReverse = "live__values--turn-arounded";
        private const string USSLiveValuesActive = "live__values--active";
        private const string USSCorrectionFields = "live__correction-fields";
        private const string USSContainerCorrectionFields = "live__container-correction-fields";
        private const string USSSeparatorFields = "live__separator-fields";
        private const string USSSeparatorFieldsLeftCorner = "live__separator-fields-left-corner";
        private const string USSSeparatorFieldsRightCorner = "live__separator-fields-right-corner";

        private VisualElement _values;
        /// <summary>
        /// Sized to the total foot count. Slots not filled by CreateCorrectionFields stay null.
        /// </summary>
        public readonly CorrectionField[] CorrectionFields;
        public VisualElement _correctionFieldsM;
        public VisualElement _correctionFieldsS;
        /// <summary>
        /// Current position mode. The change-position button flips it, and ShowValues reads it for
        /// the button label.
        /// </summary>
        private LiveAlignmentMode _mode;

        public StartLiveButton StartLiveBtn { get; private set; }
        public ChangePositionButton ChangePosition { get; private set; }

        public ResultValues ResultValues { get; private set; }
        public LiveSmartControl SmartControl { get; private set; }

        /// <summary>
        /// Parameterless constructor for UXML use; it logs position changes and starts in
        /// horizontal mode.
        /// </summary>
        public LiveUI() : this(
            mode => Debug.Log($"Change position to {mode}"),
            LiveAlignmentMode.Horizontal
        )
        {
        }

        public LiveUI(System.Action<LiveAlignmentMode> onChangePosition,
            LiveAlignmentMode mode,
            float topValue = 0f,
            EvaluationValueResultMeasurement offsetStatus = EvaluationValueResultMeasurement.Excellent,
            float bottomValue = 0f,
            EvaluationValueResultMeasurement fissureStatus = EvaluationValueResultMeasurement.Excellent,
            CouplingType couplingType = CouplingType.Standard,
            string styleRes = StyleResource,
            ResultValues.Axis axis = ResultValues.Axis.Vertical,
            bool turnArounded = false, 
            bool hasThermalGrowth = false)
        {
            // Foot locking needs both the BoltOrBaseBound license feature and an available feet
            // control on the measuring stand view. Together with base-bound customization, it
            // decides whether the S-side fields are shown and whether fields react to clicks.
            bool enableLocking = LicenseService.Instance.Features.Has(LicenseService.Feature.BoltOrBaseBound) && global::Views.MeasuringStandView.MeasuringStandView.Instance.FeetsControl.IsAvailable;
            bool checkEnableCustomizationBaseBound = MeasurementSetup.Instance.BaseBound.CustomizationEnabled;
            this.styleSheets.Add(UnityEngine.Resources.Load<UnityEngine.UIElements.StyleSheet>(styleRes));
            this.styleSheets.Add(UnityEngine.Resources.Load<UnityEngine.UIElements.StyleSheet>("ResultsKitUI"));
            CorrectionFields = new CorrectionField[MeasurementSetup.Instance.Dimensions.GetTotalFeet()];

            var i18n = I18n.Current;
            this.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            AddToClassList(USSLiveUI);
            this._values = new VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore, usageHints = UnityEngine.UIElements.UsageHints.DynamicTransform };
            _values.AddToClassList(USSLiveValues);
            if (turnArounded)
            {
                _values.AddToClassList(USSLiveValuesReverse);
            }
            ResultValues = CreateResultValues(topValue, offsetStatus, bottomValue, fissureStatus, couplingType, axis, hasThermalGrowth);
            _values.Add(ResultValues);
            // The S-side pair fills slots 0 and 1; without it, those slots stay null.
            if (enableLocking && checkEnableCustomizationBaseBound)
            {
                _correctionFieldsS = CreateCorrectionFields(turnArounded, 0, true);
                _correctionFieldsS.style.left = turnArounded ? RIGHT_CORRECTION_FIELD : LEFT_CORRECTION_FIELD;
                _values.Add(_correctionFieldsS);
            }

            // The M-side pair starts at LengthS; for example, with LengthS 2 it fills slots 2 and
            // 3, so the array must reach startIndex + 1.
            _correctionFieldsM = CreateCorrectionFields(turnArounded, MeasurementSetup.Instance.Dimensions.LengthS, enableLocking & checkEnableCustomizationBaseBound);
            _correctionFieldsM.style.left = turnArounded ? LEFT_CORRECTION_FIELD : RIGHT_CORRECTION_FIELD;
            _values.Add(_correctionFieldsM);


            Add(_values);

            // The click handler computes the other mode from _mode, stores it and passes it to the
            // caller; the label is refreshed only in ShowValues.
            ChangePosition = new ChangePositionButton(() =>
            {
                var mode = GetNextMode();
                this._mode = mode;
                onChangePosition(mode);
            }, i18n.result.VerticalLbl, "buttons/change");
            ChangePosition.styleSheets.Add(UnityEngine.Resources.Load<StyleSheet>("FlatButton"));
            ResultValues.Add(ChangePosition);

            this._mode = mode;
            // Applies the current locked feet once so the fields start in the right locked and
            // enabled state.
            if (enableLocking && checkEnableCustomizationBaseBound)
            {
                Update();
            }

            if (LicenseService.Instance.Features.Has(LicenseService.Feature.SmartControl))
            {
                SmartControl = new LiveSmartControl(MeasurementSetup.Instance.SmartControl);
                Add(SmartControl);
            }
        }

        /// <summary>
        /// Toggles between Horizontal and Vertical; any value other than Horizontal yields
        /// Horizontal.
        /// </summary>
        private LiveAlignmentMode GetNextMode()
        {
            return this._mode == LiveAlignmentMode.Horizontal ? LiveAlignmentMode.Vertical : LiveAlignmentMode.Horizontal;
        }

        /// <summary>
        /// Fills CorrectionFields[startIndex] and [startIndex + 1] with zeroed fields, overwriting
        /// any earlier ones. Each field goes in its own panel with a separator between them, and
        /// the row is returned.
        /// </summary>
        private VisualElement CreateCorrectionFields(bool turnArounded, int startIndex = 0, bool enableLocking = false)
        {
            var mainContainer = new VisualElement();
            mainContainer.AddToClassList(USSCorrectionFields);

            var containerPlane = new VisualElement();
            containerPlane.AddToClassList(USSContainerCorrectionFields);
            containerPlane.style.borderTopRightRadius = 0;


            var containerPlane2 = new VisualElement();
            containerPlane2.AddToClassList(USSContainerCorrectionFields);
            containerPlane2.style.borderTopLeftRadius = 0;

            int firstIndex = startIndex;
            int lastIndex = startIndex + 1;

            CorrectionFields[startIndex] = new CorrectionField(0f);
            CorrectionFields[startIndex + 1] = new CorrectionField(0f);
            if (enableLocking)
            {
                // The indices are held in locals so each click handler keeps its own foot index.
                CorrectionFields[firstIndex].RegisterCallback<UnityEngine.UIElements.ClickEvent>(e => ChangeFootLockingState(firstIndex));
                CorrectionFields[lastIndex].RegisterCallback<UnityEngine.UIElements.ClickEvent>(e => ChangeFootLockingState(lastIndex));
            }

            // Asks BaseBound to flip this foot's lock and refreshes all fields only when it
            // accepts the change.
            void ChangeFootLockingState(int index)
            {
                bool isLocked = CorrectionFields[index].IsLocked;
                if (MeasurementSetup.Instance.BaseBound.SetLockedFoot(index, !isLocked))
                {
                    Update();
                }
            }

            var separatorFields = new VisualElement();
            separatorFields.AddToClassList(USSSeparatorFields);
            {
                var cornerLeft = new VisualElement();
                cornerLeft.AddToClassList(USSSeparatorFieldsLeftCorner);

                var cornerRight = new VisualElement();
                cornerRight.AddToClassList(USSSeparatorFieldsRightCorner);

                separatorFields.Add(cornerLeft);
                separatorFields.Add(cornerRight);
            }

            containerPlane.Add(CorrectionFields[startIndex]);
            containerPlane2.Add(CorrectionFields[startIndex + 1]);

            mainContainer.Add(containerPlane);
            mainContainer.Add(separatorFields);
            mainContainer.Add(containerPlane2);

            // Reversed layouts flip the row order and mirror the corner radii, so the 20-radius
            // corners stay on the row's outer edges and the corners facing the separator stay
            // square.
            if (turnArounded)
            {
                mainContainer.style.flexDirection = FlexDirection.RowReverse;
                containerPlane.style.borderTopRightRadius = 20;
                containerPlane2.style.borderTopLeftRadius = 20;
                containerPlane.style.borderTopLeftRadius = 0f;
                containerPlane2.style.borderTopRightRadius = 0;
            }
            else
            {
                containerPlane.style.borderTopRightRadius = 0f;
                containerPlane2.style.borderTopLeftRadius = 0f;
                containerPlane.style.borderTopLeftRadius = 20;
                containerPlane2.style.borderTopRightRadius = 20;
            }

            return mainContainer;
        }

        private ResultValues CreateResultValues(float topValue, EvaluationValueResultMeasurement offsetStatus, float bottomValue, EvaluationValueResultMeasurement fissureStatus, CouplingType couplingType = CouplingType.Standard, ResultValues.Axis axis = ResultValues.Axis.Vertical, bool hasThermalGrowth = false)
        {
            // Sets the property directly as well as returning it. The margins and a 1.5-high gray
            // separator, placed 112.5 from the bottom, are applied on top of the ResultValues
            // layout.
            this.ResultValues = new ResultValues(bottomValue, fissureStatus, topValue, offsetStatus, false, couplingType, axis, hasThermalGrowth);
            ResultValues.FieldTop.style.marginTop = 22;
            ResultValues.FieldBottom.style.marginTop = 50;
            ResultValues.FieldBottom.style.marginBottom = 0;
            ResultValues.FieldTop.style.marginBottom = 0;
            var separator = new VisualElement();
            separator.style.width = new Length(100, LengthUnit.Percent);
            separator.style.position = Position.Absolute;
            separator.style.bottom = 112.5f;
            separator.style.height = 1.5f;
            separator.style.backgroundColor = new UnityEngine.Color(0.31f, 0.31f, 0.31f, 1f);

            ResultValues.Add(separator);
            return ResultValues;
        }

        /// <summary>
        /// A field shows as locked when its index matches either locked foot. When both feet are
        /// set, every field stays enabled; otherwise only the locked ones are. For example, (1,
        /// null) locks and enables field 1 and disables the rest; (0, 3) locks 0 and 3 with all
        /// enabled; (null, null) disables all.
        /// </summary>
        private void UpdateCorrectionsFields((int? first, int? last) footLocked)
        {
            var (first, last) = footLocked;
            bool isModificationLocked = footLocked.first != null && footLocked.last != null;
            for (int wheel = 0; wheel < CorrectionFields.Length; wheel++)
            {
                bool locked = wheel == first || wheel == last;
                var correctionField = CorrectionFields[wheel];
                if (correctionField != null)
                {
                    correctionField.SetLocked(locked);
                    correctionField.SetEnabled(isModificationLocked || locked);
                }
            }
        }

        private void Update()
        {
            var footLocked = MeasurementSetup.Instance.BaseBound.GetLockedFeet();
            UpdateCorrectionsFields(footLocked);
        }

        public void ShowValues()
        {
            _values.AddToClassList(USSLiveValuesActive);
            SmartControl?.Show();
            // The label names the current mode: Horizontal shows the horizontal text, and any
            // other mode shows the vertical one.
            ChangePosition.Text.text =
                _mode == LiveAlignmentMode.Horizontal ?
                I18n.Current.result.HorizontalLbl :
                I18n.Current.result.VerticalLbl;
        }

        public void Hide()
        {
            _values.RemoveFromClassList(USSLiveValuesActive);
            SmartControl?.Hide();
        }
        
        /// <summary>
        /// Places a base-bound activation button 11 percent to the right of the S-side pair's
        /// offset, mirrored when turned around, and 7 percent up from the bottom.
        /// </summary>
        private void AddActivationBaseBound(bool turnArounded)
        {
            var activationButton = new Screens.Setup.BaseBoundSwitch.ActivationButton();
            activationButton.style.position = Position.Absolute;
            activationButton.style.left = turnArounded ? Length.Percent(RIGHT_CORRECTION_FIELD.value + 11f) : Length.Percent(LEFT_CORRECTION_FIELD.value + 11f);
            activationButton.style.bottom = Length.Percent(7);
            _values.Add(activationButton);
        }
    }
}

/*
 * Drives dimension entry through one shared DigitalPad. Each confirmed pad value is written into
 * SetupModel and shown in the matching field, then focus moves on until SetupModel reports all
 * dimensions filled, which returns to the Setup screen. Flange setups use DimensionsUI's list of
 * circle-diameter buttons, tracked by _activeFlangeCircle. Other types use FlatnessView's
 * DimensionField objects per axis, tracked by _activeField. Entering selects the first unfilled
 * dimension; exiting clears both selections and the view's highlights. Initialize must run before
 * OnScreenEnter, since it creates _dimensionsUI.
 */
#region

using APP.Geometry.Models;
using Cysharp.Threading.Tasks;
using Libraries;
using static Libraries.I18n;
using UnityEngine;

#endregion

namespace APP.Geometry.Screens.Dimensions
{
    public class DimensionsScreen : ScreenManager<ScreenType>.Screen
    {
        /// <summary>
        /// Selected non-flange field, or null when none is selected.
        /// </summary>
        private DimensionField _activeField;
        private DigitalPad _digitalPad;
        /// <summary>
        /// -1 means no circle is selected; confirmed pad values are then ignored in flange mode.
        /// </summary>
        private int _activeFlangeCircle = -1;
        private DimensionsUI _dimensionsUI;

        public static DimensionsScreen Instance { get; private set; }

        public override void Initialize()
        {
            Instance = this;

            // Pad confirmations are routed to OnDimensionValueConfirmed.
            _dimensionsUI = new DimensionsUI(OnDimensionValueConfirmed);
            _screenUI = _dimensionsUI;
            _digitalPad = _dimensionsUI.DigitalPad;

            _sidebarButtons = new ActionButton[]
            {
                new ActionButton(() => ScreenManager.SetActive(ScreenType.Setup), I18n.Current.common.sideBarCommon.BackBtn)
            };
        }

        public override UniTaskVoid OnScreenEnter()
        {
            base.OnScreenEnter();

            if (SetupModel.Instance.Type == SetupModel.MeasurementType.Flange)
            {
                _dimensionsUI.ShowFlangeFields(SetupModel.Instance.MeasurementCircleCount, ActivateFlangeCircle);

                (_, var filledDimensionCount) = SetupModel.Instance.GetUnFilledDimension();
                // The second item from GetUnFilledDimension is used as the circle to select; a
                // negative value selects circle 0.
                ActivateFlangeCircle(filledDimensionCount >= 0 ? filledDimensionCount : 0);

                FlatnessView.Instance.SetActiveDimensionFields(false);
                return default;
            }

            _dimensionsUI.HideFlangeFields();

            // A field already chosen through ActivateField is kept; otherwise the unfilled or
            // first field is picked, and with no fields at all the screen goes back to Setup.
            if (_activeField == null && !TryActivateUnfilledOrFirstField())
            {
                ScreenManager.SetActive(ScreenType.Setup);
                return default;
            }

            FlatnessView.Instance.SetActiveDimensionFields(true);

            return default;
        }

        public override UniTaskVoid OnScreenExit()
        {
            _activeField?.SetActiveField(false);
            _activeField = null;
            _activeFlangeCircle = -1;

            _dimensionsUI.HideFlangeFields();
            FlatnessView.Instance.SetFlangeDimensionHighlight(-1);
            FlatnessView.Instance.SetActiveDimensionFields(false);

            return base.OnScreenExit();
        }

        public void ActivateField(DimensionField field)
        {
            if (field == null)
            {
                _activeField?.SetActiveField(false);
                _activeField = null;
                return;
            }

            // The old field is switched off only when it differs, so choosing the same field again
            // keeps it active and reloads the pad.
            if (_activeField != null && _activeField != field)
            {
                _activeField.SetActiveField(false);
            }

            _activeField = field;

            _activeField.SetActiveField(true);
            _digitalPad.SetValue(_activeField.Value);

            // _activeField is set before switching, and OnScreenEnter picks its own field only
            // when _activeField is null.
            if (ScreenManager.Active != this)
            {
                ScreenManager.SetActive(this);
            }
        }

        private void OnDimensionValueConfirmed(float value)
        {
            if (SetupModel.Instance.Type == SetupModel.MeasurementType.Flange)
            {
                // Flange diameters are stored on the horizontal axis, with the circle index as the
                // id.
                if (_activeFlangeCircle < 0) return;

                SetupModel.Instance.SetDimensionValue(DimensionField.AxisType.Horizontal, _activeFlangeCircle, value);
                _dimensionsUI.SetFlangeFieldValue(_activeFlangeCircle, value);
                NextFlangeField();
                return;
            }

            if (_activeField == null) return;

            SetupModel.Instance.SetDimensionValue(_activeField.Axis, _activeField.Id, value);
            // Invariant culture keeps '.' as the decimal separator in the field text.
            _activeField.SetValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));

            NextField();
        }

        private void ActivateFlangeCircle(int circleIndex)
        {
            // An out-of-range index is ignored, leaving the previous circle selected.
            if (circleIndex < 0 || circleIndex >= SetupModel.Instance.MeasurementCircleCount) return;

            _activeFlangeCircle = circleIndex;

            _dimensionsUI.SetActiveFlangeField(circleIndex);
            _digitalPad.SetValue(SetupModel.Instance.MeasurementCircleDiameters[circleIndex].ToString(System.Globalization.CultureInfo.InvariantCulture));
            FlatnessView.Instance.SetFlangeDimensionHighlight(circleIndex);
        }

        private void NextFlangeField()
        {
            if (SetupModel.Instance.IsDimensionsFilled)
            {
                ScreenManager.SetActive(ScreenType.Setup);
                return;
            }

            // Advances in order; past the last circle it jumps to GetUnFilledDimension's index.
            // Example: with 4 circles and circle 3 active, 4 is out of range, so the unfilled
            // index is used.
            var nextIndex = _activeFlangeCircle + 1;

            if (nextIndex >= SetupModel.Instance.MeasurementCircleCount)
            {
                (_, nextIndex) = SetupModel.Instance.GetUnFilledDimension();
            }

            ActivateFlangeCircle(nextIndex);
        }

        private void NextField()
        {
            if (SetupModel.Instance.IsDimensionsFilled)
            {
                ScreenManager.SetActive(ScreenType.Setup);
                return;
            }

            if (_activeField == null)
            {
                if (!TryActivateUnfilledOrFirstField())
                {
                    ScreenManager.SetActive(ScreenType.Setup);
                }

                return;
            }

            var axis = _activeField.Axis;
            var fields = FlatnessView.Instance.GetDimensionFields(axis);

            var isHorizontal = axis == DimensionField.AxisType.Horizontal;
            // Horizontal fields advance by +1 and vertical fields by -1, using Id as the array
            // position. When the next one is missing, it switches axis: horizontal restarts at 0,
            // vertical at its last field. Example: 3 horizontal fields, active Id 2, so 3 is
            // missing and the vertical field at Length - 1 comes next.
            var nextIndex = _activeField.Id + (isHorizontal ? 1 : -1);

            var nextField = GetField(fields, nextIndex);

            if (nextField == null)
            {
                axis = isHorizontal ? DimensionField.AxisType.Vertical : DimensionField.AxisType.Horizontal;
                fields = FlatnessView.Instance.GetDimensionFields(axis);
                nextIndex = axis == DimensionField.AxisType.Horizontal ? 0 : fields.Length - 1;
                nextField = GetField(fields, nextIndex);
            }

            if (nextField == null)
            {
                nextField = GetFirstAvailableField();
            }

            if (nextField == null)
            {
                ScreenManager.SetActive(ScreenType.Setup);
                return;
            }

            ActivateField(nextField);
        }

        /// <summary>
        /// Returns false only when FlatnessView provides no dimension field at all.
        /// </summary>
        private bool TryActivateUnfilledOrFirstField()
        {
            var (axis, index) = SetupModel.Instance.GetUnFilledDimension();
            
            var nextField = FlatnessView.Instance.GetDimensionField((axis, index));
            nextField ??= GetFirstAvailableField();

            if (nextField == null) return false;

            ActivateField(nextField);
            return true;
        }

        /// <summary>
        /// Prefers the first horizontal field and falls back to the first vertical one.
        /// </summary>
        private DimensionField GetFirstAvailableField()
        {
            var horizontalFields = FlatnessView.Instance.GetDimensionFields(DimensionField.AxisType.Horizontal);
            if (horizontalFields.Length > 0) return horizontalFields[0];

            var verticalFields = FlatnessView.Instance.GetDimensionFields(DimensionField.AxisType.Vertical);
            return verticalFields.Length > 0 ? verticalFields[0] : null;
        }

        /// <summary>
        /// Returns null for a null array or an index out of range, so callers can try the next
        /// option.
        /// </summary>
        private static DimensionField GetField(DimensionField[] fields, int index)
        {
            if (fields == null || index < 0 || index >= fields.Length) return null;

            return fields[index];
        }

        private void OnDestroy()
        {
            Instance = null;
        }
    }
}

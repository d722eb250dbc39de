using System;
using System.Globalization;
using System.Linq;
using Cysharp.Threading.Tasks;
using Libraries;
using Modules;
using UI.Widgets;
using UnityEngine;
using UnityEngine.UIElements;
using APP.BasicAlignment.Screens;
using APP.BasicAlignment.Screens.Home;
using Models;

/// <summary>
/// Controls the numpad in the UI. It has several buttons that pertain to inputs on a numpad, it can hide and show itself, and it also updates the current active field in the measurement setup.
/// </summary>
public class NumPadController : UIController
{
    // Serialized fields.
    [SerializeField] private DimensionsScreen _dimensionsState;
    [SerializeField] private RpmScreen _rpmState;
    [SerializeField] private CouplingScreen _couplingState;
    [SerializeField] private UIDocument ui;
    // UI elements
    private VisualElement _root;
    private ScreenManager _statesCtx;
    private NumPad _numPad;
    /// <summary>
    /// Set after V1H is confirmed and CouplingToVLM becomes active, so the first digit typed
    /// replaces the auto-filled value instead of appending to it.
    /// </summary>
    private bool _replaceAutoFilledValueOnNextInput;
    private DimensionsFields _autoFilledFieldToReplace;
    private bool _isDimensionsResultsModalOpen;

    public static NumPadController Instance { get; private set; }

    public bool UseNumPadTransition { get; set; }
    
    
    private string _textFieldValue = "0";
    public Action textValueChanged;

    /// <summary>
    /// This method initializes the components within the NumPad component and establishes their transitions.
    /// </summary>
    public override void Initialize()
    {
        Instance = this;
        _statesCtx = _dimensionsState.AlignmentCtx;
        _dimensionsState.ActiveFieldChanged += OnDimensionFieldChanged;
        _root = ui.rootVisualElement;
        _numPad = new NumPad(this, "uss/NumPadStyle");
        UseNumPadTransition = true;
        textValueChanged += OnTextValueChanged;
    }

    /// <summary>
    /// Displays the NumPad.
    /// </summary>
    /// <returns>A UniTaskVoid indicating the completion of the method.</returns>
    public async UniTaskVoid Show()
    {
        // Loads the units label and starting text before the first show, so the pad never opens
        // with the previous screen's value.
        SetupNumPad(_statesCtx.CurrentState);
        // Added only when detached; the 250 ms wait lets the element attach before the enabled
        // class starts its transition. A second Show while attached just refreshes the text.
        if (_numPad.parent == null)
        {
            _root.Add(_numPad);
            await UniTask.Delay(250);
            _numPad.AddToClassList("keypad-enabled");
        }

        textValueChanged?.Invoke();
    }

    /// <summary>
    /// Hides the NumPad.
    /// </summary>
    /// <returns>A UniTask that completes when the NumPad is hidden.</returns>
    public async UniTaskVoid Hide()
    {
        // Checks the tree rather than a flag, so calling Hide twice or before Show does nothing.
        if (_root.Q<NumPad>() != null)
        {
            _numPad.RemoveFromClassList("keypad-enabled");
            //Numpad takes 400 ms to hide
            await UniTask.Delay(400);
            _root.Remove(_numPad);
        }
    }

    private void SetupNumPad(APP.BasicAlignment.Screens.Screen activeState)
    {
        var unitsLabel = _numPad.UnitsLabel;
        var ctx = I18n.Current;
        switch (activeState)
        {
            case DimensionsScreen:
                if (unitsLabel != null)
                {
                    unitsLabel.text = Models.Settings.Instance.UnitType == Libraries.TelmeZaAlgorithms.Units.Mm ? ctx.settings.units.Mm : ctx.settings.units.Inch;
                    //Load numpad value for corresponding dimension field
                    if (_dimensionsState.ActiveField)
                    {
                        _textFieldValue = _dimensionsState.ActiveField.Value;
                    }
                }
                break;
            case RpmScreen:
                if (unitsLabel != null)
                {
                    unitsLabel.text = ctx.Rpm;
                    _textFieldValue = Models.MeasurementSetup.Instance.Rpm.ToString(CultureInfo.InvariantCulture);
                }
                break;
            case CouplingScreen:
                if (unitsLabel != null)
                {
                    unitsLabel.text = Models.Settings.Instance.UnitType == Libraries.TelmeZaAlgorithms.Units.Mm ? ctx.settings.units.Mm : ctx.settings.units.Inch;
                    // Falls back to "0" when the stored coupling does not read back as an
                    // invariant-culture float.
                    _textFieldValue = float.TryParse(MeasurementSetup.Instance.Coupling.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out float couplingValue) ? MeasurementSetup.Instance.FormatCoupling() : "0";
                }
                break;
            default:
                return;
        }
    }

    private void OnTextValueChanged()
    {
        _numPad.InputLabel.text = _textFieldValue;
    }

    private void OnDimensionFieldChanged(DimensionsFields dimensionsFields)
    {
        // Moving to another field drops the pending replacement, so the auto-filled value is only
        // replaced while its own field is active.
        if (_replaceAutoFilledValueOnNextInput && _autoFilledFieldToReplace != dimensionsFields)
        {
            ClearAutoFilledValueReplacement();
        }

        DimensionField field = Views.MeasuringStandView.MeasuringStandView.Instance.SetupControl.GetDimensionFieldByName(dimensionsFields);
        if (field)
        {
            _textFieldValue = field.Value;
            textValueChanged?.Invoke();
        }
    }

    /// <summary>
    /// Event handler for handling the activity of the OnConfirmedClicked button.
    /// It parses the entered string, stores the value for the active screen and, when needed, recalculates the results.
    /// </summary>
    /// <param name="evt">The event arguments.</param>
    public async void OnConfirmedClicked(ClickEvent evt)
    {
        // Empty text (after Cancel or Backspace) or a lone minus, and a trailing dot such as "12."
        // are completed to "0.0" and "12.0" so the invariant parse below gets a full number.
        if (_textFieldValue == "" || _textFieldValue == "-")
        {
            _textFieldValue = "0.0";
        }

        if (_textFieldValue.Last() == '.')
        {
            _textFieldValue += "0";
        }

        // "-." reaches this parse as "-.0", which reads as zero.
        float value = float.Parse(_textFieldValue, CultureInfo.InvariantCulture);

        switch (_statesCtx.CurrentState)
        {
            //Shows the data that's measured
            case DimensionsScreen:
                DimensionsFields confirmedField = _dimensionsState.ActiveFieldName;
                // With a modal pending, repeat confirms are ignored; on Cancel nothing is stored
                // and the field does not advance.
                if (ShouldShowRecalculateResults(confirmedField, value))
                {
                    if (_isDimensionsResultsModalOpen)
                    {
                        return;
                    }

                    _isDimensionsResultsModalOpen = true;
                    DimensionsResultsRecalculationModal.Choice modalChoice = await DimensionsResultsRecalculationModal.Show(_root);
                    _isDimensionsResultsModalOpen = false;

                    if (modalChoice == DimensionsResultsRecalculationModal.Choice.Cancel)
                    {
                        return;
                    }

                    // The value is stored before recalculating so the results use the new
                    // dimension.
                    ApplyDimensionValue(confirmedField, value);
                    //Refresh all calculation states after new values are submitted.
                    await RecalculateResults(modalChoice);
                }
                else
                {
                    ApplyDimensionValue(confirmedField, value);
                }
                break;
            //Store number
            case RpmScreen:
                ClearAutoFilledValueReplacement();
                MeasurementSetup.Instance.Rpm = value;
                _rpmState.HandleRpmTextValueChanged();
                break;
            //Store number
            case CouplingScreen:
                ClearAutoFilledValueReplacement();
                MeasurementSetup.Instance.Coupling = value;
                _couplingState.HandleCouplingTextValueChanged();
                break;
        }

        // Refreshes the display after the active field may have moved and loaded its own value.
        textValueChanged?.Invoke();
    }

    private bool ShouldShowRecalculateResults(DimensionsFields confirmedField, float result)
    {
        // Asks only when a result is selected, the value differs by more than 1e-4 (so 100.00005
        // against 100 does not count), and the field is one of the three that affect results.
        return ResultsMeasurement.Instance.SelectedResult != null
               && System.Math.Abs(MeasurementSetup.Instance.Dimensions.GetField(confirmedField) - result) > 1e-4f
               && (confirmedField == DimensionsFields.BetweenUnits
                   || confirmedField == DimensionsFields.CouplingToVLM
                   || confirmedField == DimensionsFields.SpacerShaft);
    }

    private void ApplyDimensionValue(DimensionsFields confirmedField, float result)
    {
        MeasurementSetup.Instance.Dimensions.SetFieldValue(confirmedField, result);

        // Switch active field to the next one, if it was the last one, go to next screen
        _dimensionsState.NextActiveField();
        // Only the V1H to CouplingToVLM step arms replacement; every other confirm clears it.
        if (confirmedField == DimensionsFields.BetweenUnits
            && _dimensionsState.ActiveFieldName == DimensionsFields.CouplingToVLM)
        {
            ArmAutoFilledValueReplacement(DimensionsFields.CouplingToVLM);
            return;
        }

        ClearAutoFilledValueReplacement();
    }

    private async UniTask RecalculateResults(DimensionsResultsRecalculationModal.Choice modalChoice)
    {
        ResultsMeasurement resultsMeasurement = ResultsMeasurement.Instance;

        switch (modalChoice)
        {
            case DimensionsResultsRecalculationModal.Choice.RecalculateCurrent:
                // Calculation states are refreshed before either recalculation; failures are only
                // logged and do not undo the stored value.
                resultsMeasurement.RefreshAllResultsCalculationStates();
                var recalculationResult = await resultsMeasurement.RecalculateSelectedResult();
                if (recalculationResult.TryPick(out Failure recalculationFailure))
                {
                    Debug.Log(Failure.ToFailureString(recalculationFailure));
                }
                break;
            case DimensionsResultsRecalculationModal.Choice.RecalculateAll:
                resultsMeasurement.RefreshAllResultsCalculationStates();
                PhaseResultsRecalculationReport recalculationReport = await resultsMeasurement.RecalculateCurrentPhaseResults();
                foreach (PhaseResultRecalculationFailure failure in recalculationReport.Failures)
                {
                    Debug.Log(Failure.ToFailureString(failure.Failure));
                }
                break;
        }
    }

    public void OnInputButtonPressed(ClickEvent evt)
    {
        var input = (evt.target as VisualElement).Q<Label>().text;

        // A flag left armed on another screen or field is dropped before this input is handled.
        if (_replaceAutoFilledValueOnNextInput && !IsAutoFilledValueReplacementActive())
        {
            ClearAutoFilledValueReplacement();
        }

        if (IsAutoFilledValueReplacementActive())
        {
            // Navigation helps keep the auto-filled value only pending until user wants to change it. The first input
            // digit grants a fresh field to be used for value input instead of requiring to delete the current value.
            if (input.Length == 1 && char.IsDigit(input[0]))
            {
                _textFieldValue = "";
            }

            ClearAutoFilledValueReplacement();
        }

        switch (_textFieldValue)
        {
            // A leading 0 on empty text becomes "0." because an integer part of a lone zero can
            // only continue with a decimal.
            case "" when input == "0":
                _textFieldValue = "0.";
                textValueChanged?.Invoke();
                return;
            // A leading "0" is replaced by any key except ".", so "0" then "5" gives "5", not
            // "05".
            case "0" when input != ".":
                _textFieldValue = input;
                textValueChanged?.Invoke();
                return;
        }

        if (_textFieldValue.Contains(".") && input == ".")
        {
            return;
        }
        
        // Input stops at six characters, counting a sign and the decimal point.
        if (_textFieldValue.Length >= 6)
        {
            return;
        }

        _textFieldValue += input;
        textValueChanged?.Invoke();
    }

    public void OnCancelButtonPressed(ClickEvent evt)
    {
        ClearAutoFilledValueReplacement();
        _textFieldValue = "";
        textValueChanged?.Invoke();
    }

    public void OnBackspaceButtonPressed(ClickEvent evt)
    {
        ClearAutoFilledValueReplacement();
        if (_textFieldValue == "")
        {
            return;
        }

        _textFieldValue = _textFieldValue.Substring(0, _textFieldValue.Length - 1);
        textValueChanged?.Invoke();
    }

    public void OnSignButtonPressed(ClickEvent evt)
    {
        ClearAutoFilledValueReplacement();
        // After Cancel the text is "": there is no sign to toggle.
        if (_textFieldValue == "")
            return;

        if (_textFieldValue[0] == '-')
        {
            _textFieldValue = _textFieldValue.Substring(1, _textFieldValue.Length - 1);
        }
        else
        {
            _textFieldValue = "-" + _textFieldValue;
        }

        textValueChanged?.Invoke();
    }

    private void ArmAutoFilledValueReplacement(DimensionsFields field)
    {
        _replaceAutoFilledValueOnNextInput = true;
        _autoFilledFieldToReplace = field;
    }

    private void ClearAutoFilledValueReplacement()
    {
        _replaceAutoFilledValueOnNextInput = false;
    }

    private bool IsAutoFilledValueReplacementActive()
    {
        // Replacement applies only while still on the dimensions screen and on the same field it
        // was armed for.
        return _replaceAutoFilledValueOnNextInput
               && _statesCtx.CurrentState is DimensionsScreen
               && _dimensionsState.ActiveFieldName == _autoFilledFieldToReplace;
    }
}

/*
 * Drives the add-tolerance dialog and its number pad. Initialize builds both once and caches the
 * four card value labels, Show attaches them to the UI document root, and Hide detaches them after
 * an exit delay. Editing works on one pending string for the selected label: every keypad handler
 * changes that string and invokes textValueChanged, whose listener copies it into the label.
 * Confirm normalises the value and moves the selection to the next of the four labels, and the add
 * button parses all four into a new Tolerance.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Libraries;
using UI.Widgets;
using UnityEngine;
using UnityEngine.UIElements;
using System.Linq;
using Libraries.TelmeZaAlgorithms;
using Models;
using UnityEngine.Events;
using Unit = Libraries.TelmeZaAlgorithms.Units;

public class ToleranceInputDialogController : UIController
{
    private VisualElement _root = null!;
    private ToleranceInputDialog _dialog = null!;
    private ToleranceNumPad _numPad = null!;

    [SerializeField] private APP.BasicAlignment.Screens.RpmScreen rpmState;
    
    [SerializeField] private UIDocument ui = null!;
    
    private string _textFieldValue = "0";
    /// <summary>
    /// Pairs the index into _fields with the label being edited; the index decides where confirm
    /// moves next.
    /// </summary>
    private (int, Label) _currentField;
    private Label[] _fields = null!;

    public static ToleranceInputDialogController Instance { get; private set; }
    /// <summary>
    /// Raised with true when Show attaches the dialog and with false whenever Hide clears
    /// IsDialogVisible.
    /// </summary>
    public static event Action<bool> DialogVisibilityChanged;
    
    public static bool IsDialogVisible { get; private set; }
    public float Rpm { get; set; }

    public (string, string) Units { get; set; }

    public UnityEvent textValueChanged;


    /// <summary>
    /// Show and the keypad handlers use the dialog, pad and fields created here, so this must run
    /// first. Editing starts on index 0, the acceptable offset label.
    /// </summary>
    public override void Initialize()
    {
        Instance = this;
        _root = ui.rootVisualElement;
        _dialog = new ToleranceInputDialog(this);
        _numPad = new ToleranceNumPad(this, "uss/NumPadStyle");
        _fields = _dialog.GetToleranceFields();
        _currentField = (0, _fields[0]);
        textValueChanged.AddListener(OnTextValueChanged);
    }

    


    /// <summary>
    /// Returns at once if the dialog is already visible. Units are rebuilt from the current unit
    /// setting on each Show, and any unit type other than Mm or Inch throws before anything is
    /// attached.
    /// </summary>
    public async void Show()
    {
        if (IsDialogVisible)
            return;

        var i18N = I18n.Current;
        var units = Settings.Instance.UnitType;
        Units = units switch
                {
                        Unit.Mm => (i18N.settings.units.Mm, MeasurementSetup.Instance.FormatFissureUnits(units)),
                        Unit.Inch => (i18N.settings.units.Mils, MeasurementSetup.Instance.FormatFissureUnits(units)),
                        _ => throw new ArgumentOutOfRangeException(nameof(units))
                };
        _dialog.SetUnits(Units);
        _root.Add(_dialog);
        _root.Add(_numPad);
        IsDialogVisible = true;
        DialogVisibilityChanged?.Invoke(true);

        // The enabled classes are added only after a 250 ms wait, so the dialog and pad are first
        // attached without them.
        await Task.Run(async () =>
        {
            await Task.Delay(250);
        });
        _numPad.AddToClassList("keypad-enabled");
        _dialog.AddToClassList(ToleranceInputDialog.USSEnabled);
    }

    private void OnTextValueChanged()
    {
        _currentField.Item2.text = _textFieldValue;
    }
    
    public void OnToleranceFieldPressed(ClickEvent evt)
    {
        // Selection moves by class: the highlight comes off the previous label's container and
        // goes on the clicked value area, whether the target is the Label or its container.
        _currentField.Item2.parent.RemoveFromClassList(ToleranceInputDialog.USSSelectedField);
        var element = evt.target as VisualElement;
        
        if (element is Label) element.parent.AddToClassList(ToleranceInputDialog.USSSelectedField);
        else element?.AddToClassList(ToleranceInputDialog.USSSelectedField);
        
        var label = element.Q<Label>();
        // IndexOf gives -1 for a label outside the four cached fields; confirm treats that as
        // below 3 and moves to index 0.
        var index = Array.IndexOf(_fields, label);
        _currentField = (index, label);
        // Loading the label's text into the pending string means further key presses append to the
        // value already shown.
        _textFieldValue = label.text;
        textValueChanged.Invoke();
    }
    public async void Hide()
    {
        // If the dialog is not attached, only the visibility flag and the event are brought into
        // line.
        if (!_root.Contains(_dialog))
        {
            if (IsDialogVisible)
            {
                IsDialogVisible = false;
                DialogVisibilityChanged?.Invoke(false);
            }
            
            return;
        }
        _dialog.RemoveFromClassList(ToleranceInputDialog.USSEnabled);
        _numPad.RemoveFromClassList("keypad-enabled");
        IsDialogVisible = false;
        DialogVisibilityChanged?.Invoke(false);
        await UniTask.Delay(TimeSpan.FromMilliseconds(500));
        // Shown again during the exit transition: the dialog stays.
        if (IsDialogVisible)
            return;
        _root.Remove(_dialog);
        _root.Remove(_numPad);
    }
    
    public void OnAddToleranceButtonPressed()
    {
        // The four values are passed in GetToleranceFields order: acceptable offset, acceptable
        // fissure, excellent offset, excellent fissure. The rpm comes from the measurement setup.
        var addToleranceContainer = _dialog.Q<VisualElement>("AddToleranceContainer");
        
        // Takes the first TextField in the container, which is the name field. The values are
        // parsed in their normalised form, as confirming a field would leave them.
        var newTolerance = new Tolerance(addToleranceContainer.Q<TextField>().text,
                                         MeasurementSetup.Instance.Rpm,
                                         float.Parse(NormaliseValue(_fields[0].text), CultureInfo.InvariantCulture),
                                         float.Parse(NormaliseValue(_fields[1].text), CultureInfo.InvariantCulture),
                                         float.Parse(NormaliseValue(_fields[2].text), CultureInfo.InvariantCulture),
                                         float.Parse(NormaliseValue(_fields[3].text), CultureInfo.InvariantCulture),
                                         "",
                                         0,
                                         0);
        Models.Tolerances.Instance.Add(newTolerance);
        Hide();
    }

    public void OnConfirmedButtonPressed(ClickEvent a)
    {
        _currentField.Item2.parent.RemoveFromClassList(ToleranceInputDialog.USSSelectedField);  
        // The pending value is normalised and written back to its label before moving on.
        _textFieldValue = NormaliseValue(_textFieldValue);
        _currentField.Item2.text = _textFieldValue;

        var newIndex = 0;
        
        // Indices run from 0 to 3 and wrap, so repeated confirms go 2, 3, 0.
        if (_currentField.Item1 < 3)
            newIndex = _currentField.Item1 + 1;
        
        _fields[newIndex].parent.AddToClassList(ToleranceInputDialog.USSSelectedField);
        
        _currentField = (newIndex, _fields[newIndex]);
        _textFieldValue = _currentField.Item2.text;
        textValueChanged.Invoke();
    }

    /// <summary>
    /// Empty or a lone minus becomes "0.0" and a trailing dot gets "0" appended, e.g. "3." becomes "3.0".
    /// </summary>
    private static string NormaliseValue(string value)
    {
        if (value == "" || value == "-")
            value = "0.0";

        if (value.Last() == '.')
            value += "0";

        return value;
    }

    public void OnInputButtonPressed(ClickEvent evt)
    {
        if (_currentField.Item2 == null)
            return;
        // The pressed key's text is taken from the first Label inside the click target.
        var text = (evt.target as VisualElement).Q<Label>().text;

        switch (_textFieldValue)
        {
            // Traces: "" then "0" gives "0."; "0" then "7" gives "7", not "07"; "0" then "." falls
            // through to the default and gives "0.".
            case "" when text == "0":
                _textFieldValue = "0.";
                break;
            case "0" when text != ".":
                _textFieldValue = text;
                break;
            default:
                // A second dot is ignored, and nothing is appended once the string holds 5
                // characters, a minus sign included; for example "12.34" accepts no further key.
                if (_textFieldValue.Contains(".") && text == ".") return;
                
                if (_textFieldValue.Length >= 5)
                    return;
                _textFieldValue += text;
                break;
        }
        
        textValueChanged.Invoke();
    }

    public void OnCancelButtonPressed(ClickEvent a)
    {
        // Clears the value to an empty string, which the label shows as blank and NormaliseValue
        // later turns into "0.0".
        _textFieldValue = "";
        textValueChanged.Invoke();
    }

    public void OnBackspaceButtonPressed(ClickEvent a)
    {
        if (_textFieldValue == "")
            return;

        // Removes the last character; backspacing "-5" twice gives "-" and then "".
        _textFieldValue = _textFieldValue.Substring(0, _textFieldValue.Length - 1);
        textValueChanged.Invoke();
    }

    public void OnSignButtonPressed(ClickEvent a)
    {
        if (_textFieldValue == "")
            return;

        // Toggles a leading minus. An empty value stays empty, so a sign can be added only after a
        // digit or dot.
        if (_textFieldValue[0] == '-')
            _textFieldValue = _textFieldValue.Substring(1, _textFieldValue.Length - 1);
        else
            _textFieldValue = "-" + _textFieldValue;
        
        textValueChanged.Invoke();
    }
}

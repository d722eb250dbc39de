/*
 * Builds a self-contained numeric keypad element that edits its own display label and reports a
 * parsed float through a callback. The constructor loads a style sheet, creates a display row
 * holding the input and units labels, and lays out digit, clear, sign, point, backspace and
 * confirm buttons in four rows. Digit and point buttons share one handler that appends the clicked
 * button's label text to the display, subject to a six-character limit and a single decimal point.
 * Only the confirm handler turns the display text into a number and passes it to the callback
 * supplied at construction.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class DigitalPad : VisualElement
{
    private const string StyleResource = "uss/NumPadStyle";
    
    private const string USSKeypad = "keypad";
    private const string USSRow = "numpad-row";
    private const string USSTextField = "numpad-text-field";
    private const string USSText = "numpad-text";
    private const string USSButton = "numpad-button";
    private const string USSAction = "numpad-action";
    private const string USSNumber = "numpad-number";
    private const string USSCancel = "numpad-cancel";
    private const string USSBackspace = "numpad-backspace";
    private const string USSBackspaceImage = "numpad-backspace-image";
    private const string USSPoint = "numpad-point";
    private const string USSSign = "numpad-sign";
    private const string USSConfirm = "numpad-confirm";
    private const string USSConfirmImage = "numpad-confirm-image";
    
    public const string USSEnabled = "keypad-enabled";
    public const string USSActiveButton = "active-button";
    public const string USSInactiveButton = "active-button";

    /// <summary>
    /// Receives the parsed value on confirm; it is invoked with the null-conditional operator, so a
    /// null callback just skips reporting.
    /// </summary>
    private System.Action<float> _onValueChanged;

    public Label InputLabel { get; private set; }
    public Label UnitsLabel { get; private set; }

    /// <summary>
    /// With no callback given, confirmed values are only written to the Unity console.
    /// </summary>
    public DigitalPad() : this(value =>
    {
        Debug.Log(value);
    })
    {

    }
    
    public DigitalPad(System.Action<float> onValueChanged, string styleRes = StyleResource)
    {
        // The style sheet is loaded by resource path, so styleRes must name an asset under a
        // Resources folder.
        styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
        usageHints = UsageHints.DynamicTransform;
        
        _onValueChanged = onValueChanged;
        AddToClassList(USSKeypad);
        AddToClassList("digitalpad");
        
        // The display row: InputLabel holds the entered text, starting at "0", and UnitsLabel
        // shows a fixed "mm" suffix that none of the handlers change.
        var textField = VisualElementTools.CreateElement(new VisualElement{name="TextField"}, USSTextField);
        var inputLabel = new Label{name="Text"};
        inputLabel.text = "0";
        InputLabel = VisualElementTools.CreateElement(inputLabel, USSText);
        textField.Add(InputLabel);
        var unitsLabel = new Label{name="Units"};
        unitsLabel.text = "mm";
        UnitsLabel = VisualElementTools.CreateElement(unitsLabel, USSText);
        textField.Add(UnitsLabel);
        var confirm = VisualElementTools.CreateElement(new Button{name="Confirm"}, USSButton, USSConfirm);
        confirm.Add(VisualElementTools.CreateElement(new Image{name="ConfirmImage"}, USSConfirmImage));
        confirm.RegisterCallback<ClickEvent>(OnConfirmedClicked);

        var row1 = VisualElementTools.CreateElement(new VisualElement{name="Row1"}, USSRow);
        var row2 = VisualElementTools.CreateElement(new VisualElement{name="Row2"}, USSRow);
        var row3 = VisualElementTools.CreateElement(new VisualElement{name="Row3"}, USSRow);
        var row4 = VisualElementTools.CreateElement(new VisualElement{name="Row4"}, USSRow);
        
        var cancel = VisualElementTools.CreateElement(new Button{name="Cancel"}, USSButton, USSCancel, USSAction);
        VisualElementTools.AddChildToElement(cancel, new Label("C"), USSNumber, USSCancel);
        // Clear resets the display straight to "0" rather than emptying it, so the leading-zero
        // replacement in OnDigitalButtonPressed applies to the next digit.
        cancel.RegisterCallback<ClickEvent>(cvt => { InputLabel.text = "0"; });
    
        var backspace = VisualElementTools.CreateElement(new Button{name="Backspace"}, USSButton, USSBackspace);
        VisualElementTools.AddChildToElement(backspace, new Image{name="BackspaceImage"}, USSBackspaceImage);
        backspace.RegisterCallback<ClickEvent>(OnBackspaceButtonPressed);
    
        var point = VisualElementTools.CreateElement(new Button{name="Point"}, USSButton, USSAction);
        VisualElementTools.AddChildToElement(point, new Label("."), USSNumber, USSPoint);
        point.RegisterCallback<ClickEvent>(OnDigitalButtonPressed);

        var sign = VisualElementTools.CreateElement(new Button{name="Sign"}, USSButton, USSSign, USSAction);
        VisualElementTools.AddChildToElement(sign, new Label("+/-"), USSNumber, USSSign);
        sign.RegisterCallback<ClickEvent>(OnSignButtonPressed);
        
        // Button i carries label text i, which is exactly the character OnDigitalButtonPressed
        // appends when it is clicked.
        var nums = new VisualElement[10];
        for(int i = 0; i < 10; i++)
        {
            string nm = i.ToString();
            var num = VisualElementTools.CreateElement(new Button{name="Num" + nm}, USSButton);
            VisualElementTools.AddChildToElement(num, new Label(nm), USSNumber);
            num.RegisterCallback<ClickEvent>(OnDigitalButtonPressed);
            nums[i] = num;
        }

        // Ranges exclude their end index, so nums[1..4] is buttons 1, 2 and 3; the rows read 1 2 3
        // C, 4 5 6 +/-, 7 8 9 . and backspace 0 confirm.
        VisualElementTools.AddChildrenToElement(row1, nums[1..4]);
        VisualElementTools.AddChildToElement(row1, cancel);
        
        VisualElementTools.AddChildrenToElement(row2, nums[4..7]);
        VisualElementTools.AddChildToElement(row2, sign);
        
        VisualElementTools.AddChildrenToElement(row3, nums[7..10]);
        VisualElementTools.AddChildToElement(row3, point);
        
        VisualElementTools.AddChildrenToElement(row4, new VisualElement[]{backspace, nums[0], confirm});

        VisualElementTools.AddChildrenToElement(this, new VisualElement[]{textField, row1, row2, row3, row4});
    }

    /// <summary>
    /// Normalises the display text into something float.Parse accepts, writes the normalised text
    /// back to the label, then reports the value; for example "" or "-" becomes "0.0" and reports
    /// 0, and "3." becomes "3.0" and reports 3. Invariant culture keeps "." as the decimal
    /// separator whatever the system locale.
    /// </summary>
    private void OnConfirmedClicked(ClickEvent evt)
    {
        // An empty entry or a lone minus sign is treated as zero before parsing.
        if (InputLabel.text == "" || InputLabel.text == "-")
            InputLabel.text = "0.0";
        if (InputLabel.text.Last() == '.')
            InputLabel.text += "0";
        
        float val = float.Parse(InputLabel.text, CultureInfo.InvariantCulture);
        _onValueChanged?.Invoke(val);
    }
    /// <summary>
    /// Drops the last character; when that empties the display it shows "0" again, so "7" becomes
    /// "0", while "-7" becomes "-", which confirm later reads as zero.
    /// </summary>
    private void OnBackspaceButtonPressed(ClickEvent evt)
    {
        if (InputLabel.text.Length > 0)
            InputLabel.text = InputLabel.text.Substring(0, InputLabel.text.Length - 1);
        if (InputLabel.text == "")
            InputLabel.text = "0";
    }
    private void OnDigitalButtonPressed(ClickEvent evt)
    {
        string val = InputLabel.text;
        // The appended text is the first Label found under the clicked element, which is how
        // digits and the point button share this handler.
        string add = (evt.target as VisualElement).Q<Label>().text;
        // A lone "0" is replaced by the digit rather than extended, so "0" then 5 gives "5", while
        // "0" then "." passes through to give "0."; an empty display given 0 becomes "0.".
        switch (val)
        {
            case "" when add == "0":
                InputLabel.text = "0.";
                return;
            case "0" when add != ".":
                InputLabel.text = add;
                return;
        }
        // At most one decimal point: "12.5" ignores a further ".".
        if (val.Contains(".") && add == ".")
            return;
        // The six-character cap counts sign and point too, so "-12.34" accepts no more input.
        if (val.Length >= 6)
            return;
        val += add;
        InputLabel.text = val;
    }

    /// <summary>
    /// Toggles a leading minus by removing or prefixing it, so "12" and "-12" swap; the text is
    /// changed without reparsing.
    /// </summary>
    private void OnSignButtonPressed(ClickEvent evt)
    {
        string val = InputLabel.text;
        if(val[0] == '-')
            val = val.Substring(1, val.Length - 1);
        else
            val = "-" + val;
        InputLabel.text = val;
    }

    /// <summary>
    /// Invariant culture keeps "." as the separator, matching the culture OnConfirmedClicked parses
    /// with.
    /// </summary>
    public void SetValue(float value)
    {
        SetValue(value.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Sets the display text directly, bypassing the length and decimal-point rules of the button
    /// handlers.
    /// </summary>
    public void SetValue(string value)
    {
        InputLabel.text = value;
    }
}

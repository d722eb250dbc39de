/*
 * Lays out the same four-row numeric keypad as a view only, with no input logic of its own. Style
 * loading goes through the base constructor, and elements are built with inherited helpers. Each
 * button's click is forwarded to a matching handler on the controller passed in; when no
 * controller is given, as with the parameterless constructor, the buttons are created but nothing
 * listens to them, so pressing them changes nothing here. InputLabel and UnitsLabel are exposed so
 * a controller or other code can read and update the display.
 */
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class NumPad : CustomVisualElement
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

    public Label InputLabel { get; private set; }
    public Label UnitsLabel { get; private set; }

    public NumPad() : this(null)
    {
    }
    
    /// <summary>
    /// styleRes is handed to the base class before any child is built.
    /// </summary>
    public NumPad(NumPadController controller = null, string styleRes = StyleResource) : base(styleRes)
    {
        AddToClassList(USSKeypad);
        usageHints = UsageHints.DynamicTransform;

        // InputLabel starts at "0" and UnitsLabel at "mm"; this class never changes either
        // afterwards, leaving that to whoever holds the labels.
        var textField = CreateElement<VisualElement>(new VisualElement{name="TextField"}, USSTextField);
        InputLabel = new Label{name="Text"};
        InputLabel.text = "0";
        AddChildToElement(textField, InputLabel, USSText);
        UnitsLabel = new Label { name="Units" };
        UnitsLabel.text = "mm";
        AddChildToElement(textField, UnitsLabel, USSText);
        // Each registration is guarded because controller may be null; the guard repeats for every
        // button, so a null controller yields a keypad with no click handling at all.
        var confirm = CreateElement(new Button{name="Confirm"}, USSButton, USSConfirm);
        AddChildToElement(confirm, new Image{name="ConfirmImage"}, USSConfirmImage);
        if(controller != null)
            confirm.RegisterCallback<ClickEvent>(controller.OnConfirmedClicked);

        var row1 = CreateElement<VisualElement>(new VisualElement{name="Row1"}, USSRow);
        var row2 = CreateElement<VisualElement>(new VisualElement{name="Row2"}, USSRow);
        var row3 = CreateElement<VisualElement>(new VisualElement{name="Row3"}, USSRow);
        var row4 = CreateElement<VisualElement>(new VisualElement{name="Row4"}, USSRow);
        
        var cancel = CreateElement(new Button{name="Cancel"}, USSButton, USSCancel, USSAction);
        AddChildToElement(cancel, new Label("C"), USSNumber, USSCancel);
        if(controller != null)
            cancel.RegisterCallback<ClickEvent>(controller.OnCancelButtonPressed);
    
        var backspace = CreateElement(new Button{name="Backspace"}, USSButton, USSBackspace);
        AddChildToElement(backspace, new Image{name="BackspaceImage"}, USSBackspaceImage);
        if(controller != null)
            backspace.RegisterCallback<ClickEvent>(controller.OnBackspaceButtonPressed);
    
        var point = CreateElement(new Button{name="Point"}, USSButton, USSAction);
        AddChildToElement(point, new Label("."), USSNumber, USSPoint);
        // The point and all digit buttons share one controller handler; the buttons differ only in
        // their names and their child label text, "." or a digit.
        if(controller != null)
            point.RegisterCallback<ClickEvent>(controller.OnInputButtonPressed);

        var sign = CreateElement(new Button{name="Sign"}, USSButton, USSSign, USSAction);
        AddChildToElement(sign, new Label("+/-"), USSNumber, USSSign);
        if(controller != null)
            sign.RegisterCallback<ClickEvent>(controller.OnSignButtonPressed);
        
        var nums = new VisualElement[10];
        for(int i = 0; i < 10; i++)
        {
            string nm = i.ToString();
            // Button names run "Num0" to "Num9", and the label text equals the digit.
            var num = CreateElement(new Button{name="Num" + nm}, USSButton);
            AddChildToElement(num, new Label(nm), USSNumber);
            if (controller != null)
                num.RegisterCallback<ClickEvent>(controller.OnInputButtonPressed);
            nums[i] = num;
        }

        // With exclusive range ends the rows become 1 2 3 C, 4 5 6 +/-, 7 8 9 ., and backspace 0
        // confirm, the same layout DigitalPad builds.
        AddChildrenToElement(row1, nums[1..4]);
        AddChildToElement(row1, cancel);
        
        AddChildrenToElement(row2, nums[4..7]);
        AddChildToElement(row2, sign);
        
        AddChildrenToElement(row3, nums[7..10]);
        AddChildToElement(row3, point);
        
        AddChildrenToElement(row4, new VisualElement[]{backspace, nums[0], confirm});

        // The display row goes first so it sits above the four button rows in the element's child
        // order.
        AddChildrenToElement(this, new VisualElement[]{textField, row1, row2, row3, row4});
    }
}

/*
 * Builds a numeric keypad for entering a tolerance value as a UI Toolkit element, passing a style
 * resource path to the base constructor and tagging each part with USS class names. The
 * constructor stacks an empty text row and four button rows; each button is a VisualElement
 * holding either a Label or an Image. When a controller is supplied, each button's ClickEvent goes
 * to one of its handlers. Digits and the point share the input handler, while confirm, cancel,
 * backspace and sign each have their own. Without a controller, the layout is built but clicks are
 * not handled.
 */
using System.Linq;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class ToleranceNumPad : CustomVisualElement
{
    private const string StyleResource = "uss/NumPadStyle";

    private const string USSKeypad = "keypad";
    private const string USSKeypadTolerance = "keypad-tolerance";
    
    private const string USSRow = "numpad-row";
    private const string USSTextRow = "numpad-text-row";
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
    /// The parameterless constructor lets UXML create the element. It passes a null controller, so
    /// no click callbacks are registered.
    /// </summary>
    public ToleranceNumPad() : this(null) {}
    
    public ToleranceNumPad(ToleranceInputDialogController controller = null, string styleRes = StyleResource) : base(styleRes)
    {

        AddToClassList(USSKeypad);
        AddToClassList(USSKeypadTolerance);

        // Create field rows .
        VisualElement textRow = CreateElement(new VisualElement { name = "TextRow", style = {display = DisplayStyle.Flex} }, USSTextRow);
        

        // add the buttons to the page
        VisualElement confirm = CreateElement(new VisualElement { name = "Confirm" }, USSButton, USSConfirm);
        AddChildToElement(confirm, new Image { name = "ConfirmImage" }, USSConfirmImage);
        // Confirm is built here but only placed into the bottom row further down. Each callback
        // registration is guarded by the same null check.
        if (controller != null) confirm.RegisterCallback<ClickEvent>(controller.OnConfirmedButtonPressed);
        
        VisualElement row1 = CreateElement(new VisualElement { name = "Row1" }, USSRow);
        VisualElement row2 = CreateElement(new VisualElement { name = "Row2" }, USSRow);
        VisualElement row3 = CreateElement(new VisualElement { name = "Row3" }, USSRow);
        VisualElement row4 = CreateElement(new VisualElement { name = "Row4" }, USSRow);

        VisualElement cancel = CreateElement(new VisualElement { name = "Cancel" }, USSButton, USSCancel, USSAction);
        AddChildToElement(cancel, new Label { text = "C" }, USSNumber, USSCancel);
        if (controller != null) cancel.RegisterCallback<ClickEvent>(controller.OnCancelButtonPressed);
        
        VisualElement backspace = CreateElement(new VisualElement { name = "Backspace" }, USSButton, USSBackspace);
        AddChildToElement(backspace, new Image { name = "BackspaceImage" }, USSBackspaceImage);
        if (controller != null) backspace.RegisterCallback<ClickEvent>(controller.OnBackspaceButtonPressed);
        
        VisualElement point = CreateElement(new VisualElement { name = "Point" }, USSButton, USSAction);
        AddChildToElement(point, new Label{text = "."}, USSNumber, USSPoint);
        // The point key uses the same handler as the digit keys, so the controller receives '.'
        // through the same path as a digit.
        if (controller != null) point.RegisterCallback<ClickEvent>(controller.OnInputButtonPressed);


        VisualElement sign = CreateElement(new VisualElement { name = "Sign" }, USSButton, USSSign, USSAction);
        AddChildToElement(sign, new Label{text = "+/-"}, USSNumber, USSSign);
        if (controller != null) sign.RegisterCallback<ClickEvent>(controller.OnSignButtonPressed);

        
        // Numbers
        var nums = new VisualElement[10];
        // The array is indexed by digit value, so nums[i] is the button labelled i. The row
        // slicing below depends on this.
        for (int i = 0; i < 10; i++)
        {
            var num = i.ToString();
            var element = CreateElement(new VisualElement { name = "Num" + num }, USSButton);
            AddChildToElement(element, new Label{text = num}, USSNumber);
            if (controller != null) element.RegisterCallback<ClickEvent>(controller.OnInputButtonPressed);
            nums[i] = element;
        }

        // Skip(1).Take(3) selects digits 1, 2 and 3, so the top row reads 1 2 3 C. With Skip(4)
        // and Skip(7), the next rows read 4 5 6 +/- and 7 8 9 point.
        AddChildrenToElement(row1, nums.Skip(1).Take(3).ToArray());
        AddChildToElement(row1, cancel);
        
        AddChildrenToElement(row2, nums.Skip(4).Take(3).ToArray());
        AddChildToElement(row2, sign);
        
        AddChildrenToElement(row3, nums.Skip(7).Take(3).ToArray());
        AddChildToElement(row3, point);
        
        // The bottom row places zero between backspace and confirm.
        AddChildrenToElement(row4, new VisualElement[] { backspace, nums[0], confirm });

        // The order of this array sets the vertical order, putting the text row above the four
        // button rows.
        AddChildrenToElement(this, new VisualElement[] { textRow, row1, row2, row3, row4 });
        
    }

}

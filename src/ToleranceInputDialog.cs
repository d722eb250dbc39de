/*
 * Builds the add-tolerance dialog in code: a header, a container with a name field, an rpm field
 * and two rows of value cards, plus cancel and add buttons. The first card row, with the green
 * accent, holds the excellent offset and fissure cards; the second, with the orange accent, holds
 * the acceptable ones. Each card shows its value in a plain Label that starts at "0", and clicks
 * on the value area go to the controller, which edits those labels through its number pad. Both
 * rows reuse the same value element names, so GetToleranceFields looks each one up inside its row
 * container. SetUnits finds the unit labels by names built from each card name.
 */
using System;
using System.Globalization;
using Libraries;
using OneOf.Types;
using UI;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class ToleranceInputDialog : CustomVisualElement
{
    
    /// <summary>
    /// Resource path for the dialog style sheet. It is the default of the second constructor and
    /// also what the parameterless constructor passes.
    /// </summary>
    private const string StyleResource =  "uss/InputDialogStyle";
    
    /// <summary>
    /// Public because the controller adds and removes these classes: the first marks the dialog as
    /// shown, the second marks the card value area being edited.
    /// </summary>
    public const string USSEnabled = "enable-dialog";
    public const string USSSelectedField = "dialog-text-field-selected";
    
    private const string USSDialog = "dialog-container";

    private const string USSHeader = "tolerance-header";
    private const string USSHeaderIcon = "tolerance-header-icon";
    private const string USSHeaderLabel = "tolerance-header-text";

    private const string USSContainer = "tolerance-container";
    private const string USSInputRow = "tolerance-input-row";
    private const string USSInputIcon = "tolerance-input-icon";
    private const string USSInputTextField = "input-text-field";
    private const string USSInputUnits = "tolerance-input-units";
    private const string USSToleranceField = "input-tolerance-row";
    private const string USSToleranceCard = "tolerance-card";
    private const string USSToleranceCardHeader = "tolerance-card-header";
    private const string USSToleranceCardHeaderContent = "tolerance-card-header-content";
    private const string USSToleranceCardIcon = "tolerance-card-icon";
    private const string USSToleranceCardTitle = "tolerance-card-title";
    private const string USSToleranceCardUnits = "tolerance-card-units";
    /// <summary>
    /// These accent classes tell the two card rows apart: green on the excellent cards, orange on
    /// the acceptable ones.
    /// </summary>
    private const string USSCardAccentGreen = "tolerance-card--green";
    private const string USSCardAccentOrange = "tolerance-card--orange";
    
    private const string USSIconEdit = "tolerance-icon-edit";
    private const string USSIconSpeed = "tolerance-icon-speed";
    private const string USSIconOffset = "tolerance-icon-offset";
    private const string USSIconFissure = "tolerance-icon-fissure";
    
    private const string USSCancelBtn = "cancel-button";

    private const string USSButtonsContainer = "input-dialog-buttons-container";
    private const string USSTextField = "dialog-text-field";
    private const string USSText = "input-dialog-text";

    /// <summary>
    /// The parameterless constructor passes a null controller; the buttons then do nothing when
    /// pressed.
    /// </summary>
    public ToleranceInputDialog() : this(null,  StyleResource) { }

    /// <summary>
    /// Children are built first and attached to the dialog at the end, in the order buttons,
    /// header, then the field container.
    /// </summary>
    public ToleranceInputDialog(ToleranceInputDialogController controller = null, string styleRes = "uss/InputDialogStyle") : base(styleRes)
    {
        AddToClassList(USSDialog);
        
        this.styleSheets.Add(Resources.Load<StyleSheet>("FlatButton"));
        var dialogI18n = I18n.Current.tolerances.addToleranceDialog;

        // The labels come from the controller's Units when those entries are non-null, and
        // otherwise from the default localised texts. Show later overwrites the card units through
        // SetUnits.
        var mmLabel = controller?.Units.Item1 ?? I18n.Current.settings.units.Mm; 
        var mLockerLabel = controller?.Units.Item2 ?? I18n.Current.coupling.MetricFissureStandart;
  
        var headerRow = CreateVisualElement("HeaderRow", USSHeader);
        AddChildToElement(headerRow, new VisualElement { name = "HeaderIcon"}, USSHeaderIcon);
        AddChildToElement(headerRow,
                                 new Label{ name = "Header", text = dialogI18n.Label}, 
                                 USSHeaderLabel);
 
        var editToleranceContainer = CreateVisualElement("AddToleranceContainer", USSContainer);
        
        // This field is added to the container before any other TextField, so a search for the
        // first TextField in the container finds it.
        var toleranceField = CreateElement(new TextField{name = "ToleranceLabel"}, USSInputTextField);
        toleranceField.SetPlaceholderTextField( dialogI18n.Placeholder); 
        var toleranceFieldRow = CreateInputRow("ToleranceNameRow", USSIconEdit, toleranceField); 
 
        var rpmField = CreateElement(new TextField{name = "RpmField"}, USSInputTextField);
        // Line breaks in the rpm button text are replaced with spaces for the inline unit label.
        var rpnLabel = new Label(I18n.Current.setup.sideBarSetup.RpmBtn.Replace("\n"," "));
        rpnLabel.AddToClassList(USSInputUnits); 
        rpmField.Add(rpnLabel);
        // Prefilled once, at construction, from the current measurement setup rpm in
        // invariant-culture format; for example 1500.5 shows as "1500.5".
        rpmField.value = Models.MeasurementSetup.Instance.Rpm.ToString(CultureInfo.InvariantCulture);
        var rpmFieldRow = CreateInputRow("RpmRow", USSIconSpeed, rpmField); 
        
        
        // This row holds the excellent, green cards, and GetToleranceFields finds it by this name.
        var excellentCardsContainer = CreateVisualElement("AlignedShaftOffsetField", USSToleranceField);
        AddChildToElement(excellentCardsContainer,
                                 CreateToleranceCard("GreatOffsetCard",
                                                    USSIconOffset,
                                                    dialogI18n.OffsetLbl,
                                                    mmLabel,
                                                    "OffsetTextField",
                                                    "ExcellentOffset",
                                                    USSCardAccentGreen,
                                                    controller));
        AddChildToElement(excellentCardsContainer,
                                 CreateToleranceCard("GreatFissureCard",
                                                    USSIconFissure,
                                                    dialogI18n.FissureLbl,
                                                    mLockerLabel,
                                                    "AngleTextField",
                                                    "ExcellentFissure",
                                                    USSCardAccentGreen,
                                                    controller));

        // The acceptable, orange cards. Their value elements carry the same names as in the
        // excellent row, so lookups must be scoped to this container.
        var acceptableCardsContainer = CreateVisualElement("ShaftOffsetField", USSToleranceField);
        AddChildToElement(acceptableCardsContainer,
                                 CreateToleranceCard("AcceptableOffsetCard",
                                                    USSIconOffset,
                                                    dialogI18n.OffsetLbl,
                                                    mmLabel,
                                                    "OffsetTextField",
                                                    "AcceptableOffset",
                                                    USSCardAccentOrange,
                                                    controller));
        AddChildToElement(acceptableCardsContainer,
                                 CreateToleranceCard("AcceptableFissureCard",
                                                    USSIconFissure,
                                                    dialogI18n.FissureLbl,
                                                    mLockerLabel,
                                                    "AngleTextField",
                                                    "AcceptableFissure",
                                                    USSCardAccentOrange,
                                                    controller));

        // Without a controller both buttons do nothing when pressed.
        var btnAddTolerance = new FlatButton(null, () => controller?.OnAddToleranceButtonPressed(), true, FlatButton.Color.Green, "", "buttons/plus-icon");
        var btnCancel = new FlatButton(null, () => controller?.Hide(), true, FlatButton.Color.Gray, USSCancelBtn, "modal-confirm-button-close");
        
      
        var buttonsContainer = CreateVisualElement("Buttons", USSButtonsContainer);
        // Cancel is placed before add in the buttons container.
        AddChildrenToElement(buttonsContainer, new[] { btnCancel, btnAddTolerance });
        
        AddChildToElement(editToleranceContainer, toleranceFieldRow);
        AddChildToElement(editToleranceContainer, rpmFieldRow);
        AddChildToElement(editToleranceContainer, excellentCardsContainer);
        AddChildToElement(editToleranceContainer, acceptableCardsContainer);
        
        Add(buttonsContainer);
        Add(headerRow);
        Add(editToleranceContainer);
    }

    /// <summary>
    /// The icon element is named after the row and gets both the shared input icon class and the
    /// row-specific icon class.
    /// </summary>
    private static VisualElement CreateInputRow(string name, string iconClass, VisualElement field)
    {
        var row = CreateVisualElement(name, USSInputRow);
        AddChildToElement(row,
                                 new VisualElement { name = name + "Icon" },
                                 USSInputIcon,
                                 iconClass);
        AddChildToElement(row, field);
        return row;
    }

    /// <summary>
    /// Builds one card: a header with icon, title and units label, and a value area holding a
    /// Label. SetUnits and GetToleranceFields search for the names cardName + "Units" and
    /// valueElementName, so changing them here breaks those lookups.
    /// </summary>
    private VisualElement CreateToleranceCard(string cardName,
                                              string iconClass,
                                              string title,
                                              string units,
                                              string valueElementName,
                                              string labelName,
                                              string accentClass,
                                              ToleranceInputDialogController controller) {
        var card = CreateVisualElement(cardName, USSToleranceCard, accentClass);
        var header = CreateVisualElement(cardName + "Header", USSToleranceCardHeader);
        AddChildToElement(header,
                                 new VisualElement { name = cardName + "Icon" },
                                 USSToleranceCardIcon,
                                 iconClass);
        var headerContent = CreateVisualElement(cardName + "HeaderContent", USSToleranceCardHeaderContent);
        AddChildToElement(headerContent,
                                 new Label{ name = cardName + "Title", text = title },
                                 USSToleranceCardTitle);
        AddChildToElement(headerContent,
                                 new Label{ name = cardName + "Units", text = units },
                                 USSToleranceCardUnits);
        AddChildToElement(header, headerContent);
        var valueField = CreateVisualElement(valueElementName, USSTextField);
        // Without a controller the value area gets no click handler, so nothing selects it for
        // editing.
        if (controller != null)
        {
            valueField.RegisterCallback<ClickEvent>(controller.OnToleranceFieldPressed);
        }
        // A click can target this Label or its container. The controller handles both by putting
        // the selected class on the container.
        AddChildToElement(valueField,
                                 new Label{ name = labelName, text = "0" },
                                 USSText);

        AddChildToElement(card, header);
        AddChildToElement(card, valueField);
        return card;
    }
    
    /// <summary>
    /// Rewrites the unit texts of the four cards: offset units on the offset cards, fissure units
    /// on the fissure cards.
    /// </summary>
    public void SetUnits((string offset, string fissure) units)
    {
        // These lookups depend on the four cards the constructor creates with exactly these names.
        this.Q<Label>("GreatOffsetCardUnits").text = units.offset;
        this.Q<Label>("AcceptableOffsetCardUnits").text = units.offset;
        this.Q<Label>("GreatFissureCardUnits").text = units.fissure;
        this.Q<Label>("AcceptableFissureCardUnits").text = units.fissure;
    }

    /// <summary>
    /// Returns the four value labels in a fixed order: 0 acceptable offset, 1 acceptable fissure, 2
    /// excellent offset, 3 excellent fissure. The controller steps through and parses them by these
    /// indices, so reordering here changes which value goes where.
    /// </summary>
    public Label[] GetToleranceFields()
    {
        var container = this.Q<VisualElement>("AddToleranceContainer");
        var shaftOffsetField = container.Q<VisualElement>("ShaftOffsetField");
        var alignedShaftOffsetField = container.Q<VisualElement>("AlignedShaftOffsetField");

        Label[] toleranceFields = new Label[4];
        // Q<Label>() on the value area returns its first Label, the one created with the text "0".
        toleranceFields[0] = shaftOffsetField.Q<VisualElement>("OffsetTextField").Q<Label>();
        toleranceFields[1] = shaftOffsetField.Q<VisualElement>("AngleTextField").Q<Label>();
        toleranceFields[2] = alignedShaftOffsetField.Q<VisualElement>("OffsetTextField").Q<Label>();
        toleranceFields[3] = alignedShaftOffsetField.Q<VisualElement>("AngleTextField").Q<Label>();
        
        return toleranceFields;
    }
    
    
}

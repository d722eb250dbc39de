using System;
using UnityEngine.UIElements;

[UxmlElement]
public partial class AlignStep : Button
{
    private const string USSStep = "step";
    private const string USSStepIcon = "step-icon";
    private Image _icon;

    /// <summary>
    /// Use this constructor when adding element through <see cref="UQueryBuilder{${T}}.Build"/> or <see cref="UIDocument"/> in the UI Builder
    /// </summary>
    public AlignStep() : this("Setup", null) { }

    /// <summary>
    /// Loads the icon sprite from Resources by name. A missing resource makes icon.texture fail.
    /// </summary>
    public AlignStep(string iconName = "Setup", Action onClick = null, bool disabled = false) : base(onClick)
    {
        AddToClassList(USSStep);

        var icon = UnityEngine.Resources.Load<UnityEngine.Sprite>(iconName);
        _icon = new Image()
        {
            image = icon.texture,
        };
        _icon.AddToClassList(USSStepIcon);
        Add(_icon);
        // disabled = true creates the step greyed out until enabling logic turns it on.
        SetEnabled(!disabled);
    }
}

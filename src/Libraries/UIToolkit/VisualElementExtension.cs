using System;
using UnityEngine.UIElements;

/// <summary>
/// Extension forms of the VisualElementTools helpers, so an element can be styled or animated
/// where it is built: `new Label("-").CreateElement(USS.CELL)`.
/// </summary>
public static class VisualElementExtension
{
    public static T CreateElement<T>(this T element, params string[] classes) where T : VisualElement =>
        VisualElementTools.CreateElement(element, classes);

    public static Action SetLoopAnimationRotation(this VisualElement element, bool disableScale = false) =>
        VisualElementTools.SetLoopAnimationRotation(element, disableScale);

    public static void SetPlaceholderTextField(this TextField textField, string placeholder) =>
        VisualElementTools.SetPlaceholderTextField(textField, placeholder);
}

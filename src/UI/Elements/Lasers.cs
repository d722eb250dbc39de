/*
 * Stacks two LaserPosition elements, S for Vls and M for Vlm, in a container that loads their
 * shared style sheet. The container can be hidden by fading out and sliding up 220 units, or shown
 * again.
 */
using Libraries.TelmeZaAlgorithms;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class Lasers : VisualElement
    {
        public LaserPosition S { get; private set; }
        public LaserPosition M { get; private set; }

        public Lasers() : this(null)
        {
        }

        public Lasers(string className = null, bool hidden = false)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(LaserPosition.StyleResource));

            AddToClassList("lasers");

            if (!string.IsNullOrEmpty(className))
            {
                AddToClassList(className);
            }

            usageHints = UsageHints.DynamicTransform;
            // Pointer events do not target the container itself.
            pickingMode = PickingMode.Ignore;

            S = new LaserPosition(1, VlDeviceType.Vls);
            M = new LaserPosition(1, VlDeviceType.Vlm);

            // Both start at 1 so that setting 0 here passes the setter's change check and redraws
            // with 0.
            S.Value = 0;
            M.Value = 0;

            Add(S);
            Add(M);

            if (hidden)
            {
                Hide();
            }
        }

        public void Hide()
        {
            style.opacity = 0f;
            style.translate = new StyleTranslate(new Translate(0, -220));
        }

        public void Show()
        {
            style.opacity = 1f;
            style.translate = new StyleTranslate(new Translate(0, 0));
        }
    }
}

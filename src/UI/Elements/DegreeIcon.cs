/*
 * Shows a line over an anchoring element, rotated to the whole-degree value plus 180 degrees.
 * Stylesheet loading and element creation come from the base class.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class DegreeIcon : CustomVisualElement
    {
        private const string StyleResource = "DegreeIcon";
        private const string USSDegreeIcon = "degree-icon";
        private const string USSAnchoring = "degree-icon-anchoring";
        private const string USSLine = "degree-icon__line";
        private const string USSLineSecond = "degree-icon__line--second";

        private VisualElement _line;
        private int _degree;
        private int _applied;

        public int Degree
        {
            get => _degree;
            set
            {
                if (value == _degree) return;
                
                _degree = value;
                UpdateDegree();
            }
        }

        /// <summary>
        /// The default angle is 100 degrees.
        /// </summary>
        public DegreeIcon(): this(100, StyleResource) {}

        public DegreeIcon(int degree, string style = StyleResource): base(style)
        {
            AddToClassList(USSDegreeIcon);
            Setup();

            _degree = degree;
            UpdateDegree();
        }

        private void Setup()
        {
            _line = CreateElement<VisualElement>(new VisualElement(), new[]{USSLine, USSLineSecond});
            // Tells UI Toolkit that this element's transform changes often.
            _line.usageHints = UsageHints.DynamicTransform;
            VisualElement anchoring = CreateElement<VisualElement>(new VisualElement(), new[]{USSAnchoring});
            
            Add(anchoring);
            Add(_line);
        }

        private void UpdateDegree()
        {
            // DeltaAngle gives the signed shortest turn in -180..180, so the accumulated angle
            // moves the short way and is never wrapped. Example: applied 190 with degree 350
            // targets 530, the delta is -20, and applied becomes 170. The int cast drops
            // fractions.
            _applied += (int)Mathf.DeltaAngle(_applied, _degree + 180);
            _line.style.rotate = new Rotate(_applied);
        }
    }
}

/*
 * Replaces the TextField's built-in label with a framed caption element, and maps UXML attributes
 * onto the field's value and that caption.
 */
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    /// <summary>
    /// A composite TextField that exposes a `label-text` UXML attribute.
    /// </summary>
    [UxmlElement]
    public partial class LabeledTextField : TextField
    {
        [UxmlAttribute("text")]
        public string TextValue
        {
            // Reads and writes the field's value, so the UXML "text" attribute sets the initial
            // contents.
            get => value;
            set => this.value = value;
        }
        
        private const string USSLabeledValue = "labeled-value";
        private const string USSFieldLabel = "labeled-value__label";

        private Label _labelText;

        [UxmlAttribute("label-text")]
        [CreateProperty]
        public string LabelText
        {
            get => _labelText.text;
            // A null caption is stored as an empty string.
            set => _labelText.text = value ?? string.Empty;
        }

        public LabeledTextField()
        {
            AddToClassList(USSLabeledValue);
            // The built-in label is blanked so that only the framed caption shows.
            label = string.Empty;

            var frame = new VisualElement();
            frame.AddToClassList(USSFieldLabel);

            // "???" is shown until LabelText is set.
            _labelText = new Label("???");
            // Change events raised by the caption label are stopped here, so they do not travel up
            // to change listeners on this text field.
            _labelText.RegisterValueChangedCallback(evt => evt.StopPropagation());

            var leftCorner = new VisualElement();
            leftCorner.AddToClassList("labeled-value__label-text-left-corner");
            var rightCorner = new VisualElement();
            rightCorner.AddToClassList("labeled-value__label-text-right-corner");

            frame.Add(_labelText);
            frame.Add(leftCorner);
            frame.Add(rightCorner);
            Add(frame);
        }
    }
}

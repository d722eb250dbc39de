/*
 * A Label whose own text is the value, with a header child holding a separate caption set through
 * LabelText and two corner elements styled by USS classes.
 */
using Unity.Properties;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class LabeledValue : Label
    {
        private const string USSLabeledValue = "labeled-value";

        private const string USSFieldLabel = "labeled-value__label";


        private Label _labelText;

        [CreateProperty]
        [UxmlAttribute("label-text")]
        public string LabelText
        {
            get => _labelText.text;
            set => _labelText.text = value ?? string.Empty;
        }

        public LabeledValue()
        {
            AddToClassList(USSLabeledValue);

            var header = new VisualElement();
            header.AddToClassList(USSFieldLabel);

            // The "???" placeholder shows until LabelText is assigned; a null assignment becomes
            // an empty string.
            _labelText = new Label("???");
            // Stops change events raised by the caption label, so a LabelText change is not seen
            // by ancestors as a change of this element's own value.
            _labelText.RegisterValueChangedCallback(evt => evt.StopPropagation());

            var leftCorner = new VisualElement();
            leftCorner.AddToClassList("labeled-value__label-text-left-corner");

            var rightCorner = new VisualElement();
            rightCorner.AddToClassList("labeled-value__label-text-right-corner");

            header.Add(_labelText);
            header.Add(leftCorner);
            header.Add(rightCorner);
            Add(header);
        }
    }
}

/*
 * A full-screen overlay where the user enters the excellent tolerance on a digital pad. It
 * previews the acceptable and bad thresholds and writes the value to ToleranceModel on apply. The
 * constructor builds the element tree once and registers itself as the static Instance, which the
 * result screen's sidebar opens. Show loads the model into the pad and labels, then animates in.
 * Clicks on the pad only refresh the preview. The confirm button or the pad's own callback store
 * the parsed value, resync and hide. Cancel and clicks on the bare overlay only hide.
 */
using System;
using APP.Geometry.Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.Geometry.Screens
{
    [UxmlElement]
    public partial class ToleranceModal : VisualElement
    {
        private const string STYLE_RESOURCE = "ToleranceModal";

        private const string USSRoot = "tolerance-modal-overlay";
        private const string USSModal = "tolerance-modal";
        private const string USSTitle = "tolerance-modal__title";
        private const string USSInput = "tolerance-modal__input";
        private const string USSThresholds = "tolerance-modal__thresholds";
        private const string USSThreshold = "tolerance-modal__threshold";
        private const string USSThresholdRight = "tolerance-modal__threshold--right";
        private const string USSActions = "tolerance-modal__actions";
        private const string USSApply = "tolerance-modal__apply";
        private const string USSCancel = "tolerance-modal__cancel";
        private const string USSPad = "tolerance-modal__pad";
        private const string USSUnitLabel = "tolerance-modal__unit";
        private const string USSToleranceStatus = "tolerance-status";
        private const string USSToleranceStatusBig = "tolerance-status--big";

        /// <summary>
        /// Fade endpoints for the overlay background: fully transparent, and black at 45% alpha.
        /// </summary>
        private static readonly Color OVERLAY_HIDDEN_COLOR = new Color(0f, 0f, 0f, 0f);
        private static readonly Color OVERLAY_VISIBLE_COLOR = new Color(0f, 0f, 0f, 0.45f);
        private static readonly System.Globalization.CultureInfo InvariantCulture =
            System.Globalization.CultureInfo.InvariantCulture;

        private VisualElement _modal;
        private TextField _input;
        private DigitalPad _digitalPad;
        private Label _valueAcceptableUp;
        private Label _valueBadUp;
        private Label _valueAcceptableDown;
        private Label _valueBadDown;

        public static ToleranceModal Instance { get; private set; }

        public ToleranceModal()
        {
            // A later construction replaces the earlier Instance, and callers reach the modal only
            // through this property.
            Instance = this;

            var i18n = Libraries.I18n.Current;

            styleSheets.Add(Resources.Load<StyleSheet>(STYLE_RESOURCE));

            // Starts hidden. Show turns display on before setting the visible styles.
            style.display = DisplayStyle.None;
            AddToClassList(USSRoot);

            _modal = VisualElementTools.CreateElement(USSModal);
            _modal.usageHints = UsageHints.DynamicTransform;

            var title = VisualElementTools.CreateElement<Label>(new Label(i18n.geometry.InputTolerance), USSTitle);

            _input = VisualElementTools.CreateElement<TextField>(new TextField(), USSInput);
            // Read-only and unfocusable so its text comes only from RefreshValues, never from
            // typing.
            _input.isReadOnly = true;
            _input.focusable = false;

            var ussToleranceStatus = VisualElementTools.CreateElement("tolerance-status--excellent",
                USSToleranceStatus, USSToleranceStatusBig);

            var unitLabel = VisualElementTools.CreateElement<Label>(
                new Label(i18n.settings.units.Mm), USSUnitLabel);

            _input.Add(ussToleranceStatus);
            _input.Add(unitLabel);

            var thresholds = VisualElementTools.CreateElement(USSThresholds);

            // Four threshold labels: acceptable up and down, and bad up and down. Both down labels
            // are negative and right-aligned.
            thresholds.Add(_valueAcceptableUp = CreateValueLabel(Tolerance.Status.Acceptable));
            thresholds.Add(_valueAcceptableDown = CreateValueLabel(Tolerance.Status.Acceptable, true, true));

            thresholds.Add(_valueBadUp = CreateValueLabel(Tolerance.Status.Bad));
            thresholds.Add(_valueBadDown = CreateValueLabel(Tolerance.Status.Bad, true, true));

            // The pad's callback ignores its argument and applies exactly like the confirm button.
            _digitalPad = new DigitalPad(_ => ApplyToleranceAndHide(), "uss/NumPadStyle");
            _digitalPad.usageHints = UsageHints.DynamicTransform;
            _digitalPad.UnitsLabel.text = i18n.settings.units.Mm;
            _digitalPad.AddToClassList(USSPad);
            // Any click inside the pad refreshes the preview, so each key press shows the
            // thresholds for the text typed so far.
            _digitalPad.RegisterCallback<ClickEvent>(_ => UpdatePreviewFromPad());

            var actions = VisualElementTools.CreateElement(USSActions);
            // Cancel only hides, so the model is left untouched.
            var cancelButton = new ActionButton(Hide, string.Empty, ActionButton.Color.Transparent,
                className: USSCancel, iconName: "plus-icon", iconPath: "buttons/");
            var applyButton = new ActionButton(ApplyToleranceAndHide, string.Empty, ActionButton.Color.Green,
                className: USSApply, iconName: "Confirm", iconPath: "buttons/");
            actions.Add(cancelButton);
            actions.Add(applyButton);

            _modal.Add(title);
            _modal.Add(_input);
            _modal.Add(thresholds);
            _modal.Add(actions);

            Add(_modal);
            Add(_digitalPad);

            RegisterCallback<ClickEvent>(OnOverlayClicked);
        }

        public void Show()
        {
            SyncFromModel();

            style.display = DisplayStyle.Flex;
            // The visible styles are applied 10 ms after display becomes Flex, rather than in the
            // same step.
            schedule.Execute(() =>
            {
                style.backgroundColor = OVERLAY_VISIBLE_COLOR;
                style.opacity = 1f;
                _modal.style.opacity = 1f;
                _modal.style.translate = new Translate(0, 0);
                _digitalPad.style.opacity = 1f;
                _digitalPad.style.translate = new Translate(0, 0);
            }).StartingIn(10);
        }

        public void Hide()
        {
            // Fades out while sliding the modal left by its own width and the pad down by its own
            // height. Display becomes None only after 300 ms, once the hide styles have had that
            // long to take effect.
            style.backgroundColor = OVERLAY_HIDDEN_COLOR;
            style.opacity = 0f;
            _modal.style.opacity = 0f;
            _modal.style.translate = new Translate(new Length(-100, LengthUnit.Percent), 0);

            _digitalPad.style.opacity = 0f;
            _digitalPad.style.translate = new Translate(0, new Length(100, LengthUnit.Percent));

            schedule.Execute(() => { style.display = DisplayStyle.None; }).StartingIn(300);
        }

        private void OnOverlayClicked(ClickEvent evt)
        {
            // Clicks inside the modal or pad also bubble here. Only a click whose target is the
            // overlay itself closes it.
            if (evt.target != this)
            {
                return;
            }

            Hide();
        }

        private Label CreateValueLabel(Tolerance.Status status,
            bool isNegative = false,
            bool isRight = false)
        {
            var label = VisualElementTools.CreateElement<Label>(new Label(),
                USSThreshold,
                isRight ? USSThresholdRight : string.Empty);

            var ussToleranceStatus = VisualElementTools.CreateElement(USSToleranceStatus,
                GetClassForStatus(status, isNegative));

            var unitLabel = VisualElementTools.CreateElement<Label>(
                new Label(Libraries.I18n.Current.settings.units.Mm), USSUnitLabel);

            label.Add(ussToleranceStatus);
            label.Add(unitLabel);

            return label;
        }

        private void SyncFromModel()
        {
            // Falls back to a default Tolerance when the model instance or its current value is
            // null.
            var tolerance = ToleranceModel.Instance?.Current ?? new Tolerance();

            var displayValue = FormatInputValue(tolerance.Excellent);
            _digitalPad.SetValue(displayValue);

            RefreshValues(tolerance);
        }

        private void UpdatePreviewFromPad()
        {
            // A temporary Tolerance built from the pad value feeds the labels without writing to
            // the model.
            RefreshValues(new Tolerance { Excellent = GetPadValue() });
        }

        private void ApplyToleranceAndHide()
        {
            // Afterwards the model is read back, so the labels show what the model kept rather
            // than the raw pad text.
            ToleranceModel.Instance?.SetExcellent(GetPadValue());
            SyncFromModel();
            Hide();
        }

        private void RefreshValues(Tolerance tolerance)
        {
            // Updates the text without raising a change event.
            _input.SetValueWithoutNotify(FormatInputValue(tolerance.Excellent));

            _valueAcceptableUp.text = FormatValue(tolerance.Acceptable);
            _valueAcceptableDown.text = FormatValue(-tolerance.Acceptable);
            // The bad labels reuse the acceptable bound with > and <. For example, Acceptable 0.1
            // gives 0.10, -0.10, >0.10 and <-0.10.
            _valueBadUp.text = ">" + FormatValue(tolerance.Acceptable);
            _valueBadDown.text = "<" + FormatValue(-tolerance.Acceptable);
        }

        private float GetPadValue()
        {
            // The pad text is read, a trailing dot is completed, and the result is parsed with the
            // invariant culture so "." is the decimal mark. Unparseable text yields 0, and a sign
            // is dropped by the absolute value, so "-0.5" gives 0.5.
            var value = GetPadDisplayValue();
            var normalizedValue = NormalizeValue(value);

            return float.TryParse(normalizedValue,
                System.Globalization.NumberStyles.Float,
                InvariantCulture,
                out var parsedValue)
                ? Mathf.Abs(parsedValue)
                : 0f;
        }

        private string GetPadDisplayValue()
        {
            // Null, empty or a lone sign count as "0", so a partly typed entry still parses.
            return _digitalPad?.InputLabel?.text switch
            {
                null => "0",
                "" => "0",
                "-" => "0",
                "+" => "0",
                var value => value
            };
        }

        private static string NormalizeValue(string value)
        {
            // A trailing dot, as typed mid-entry, gets a 0 appended: "2." becomes "2.0".
            return value.EndsWith(".", StringComparison.Ordinal)
                ? value + "0"
                : value;
        }

        private static string FormatInputValue(float value)
        {
            // Always unsigned with two decimals, so 1.5 gives "1.50" and -0.3 gives "0.30".
            return Mathf.Abs(value).ToString("0.00", InvariantCulture);
        }

        private static string FormatValue(float value)
        {
            // Values within Mathf.Epsilon of zero print as "0.00", so a tiny negative never shows
            // as "-0.00". Any other value keeps its sign through the negative section of the
            // format.
            return Mathf.Abs(value) < Mathf.Epsilon
                ? "0.00"
                : value.ToString("0.00;-0.00", InvariantCulture);
        }

        private string GetClassForStatus(Tolerance.Status status, bool isNegative)
        {
            // Maps a status and direction to the USS modifier class for the status element. An
            // unlisted status gets an empty class.
            return status switch
            {
                Tolerance.Status.Excellent => "tolerance-status--excellent",
                Tolerance.Status.Acceptable when isNegative => "tolerance-status--acceptable-down",
                Tolerance.Status.Acceptable => "tolerance-status--acceptable-up",
                Tolerance.Status.Bad when isNegative => "tolerance-status--bad-down",
                Tolerance.Status.Bad => "tolerance-status--bad-up",
                _ => string.Empty
            };
        }
    }
}

/*
 * Shows a modal overlay for editing the SmartControl ideal gap. It holds a header with an enable
 * switch, an input row, two threshold rows and a digital pad, and stays in sync with the model
 * through its change events while attached to a panel. Show makes the element visible and then
 * applies visible opacity and translation after a short scheduled delay. Hide applies the hidden
 * styles and, after 300 ms, detaches the element and clears the static Instance, which the static
 * Show checks so that a second overlay is not opened. Clicks on the pad only preview values.
 * Confirming the pad writes a rounded, non-negative gap to the model and hides the overlay.
 */
using System;
using System.Globalization;
using UI.Elements;
using Cysharp.Threading.Tasks;
using Libraries;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Models;

namespace APP.BasicAlignment.Modules.SmartControl
{
    [UxmlElement]
    public partial class ToleranceSmartControl : VisualElement
    {
        private const string StyleResource = "ToleranceSmartControl";

        private const string USSRoot = "tolerance-smart-control-overlay";
        private const string USSModal = "tolerance-smart-control";
        private const string USSHeader = "tolerance-smart-control__header";
        private const string USSTitle = "tolerance-smart-control__title";
        private const string USSSwitch = "tolerance-smart-control__switch";
        private const string USSInput = "tolerance-smart-control__input";
        private const string USSValues = "tolerance-smart-control__values";
        private const string USSValueContent = "tolerance-smart-control__value-content";
        private const string USSValueSign = "tolerance-smart-control__value-sign";
        private const string USSValuePrefix = "tolerance-smart-control__value-prefix";
        private const string USSInputValue = "tolerance-smart-control__input-value";
        private const string USSThreshold = "tolerance-smart-control__threshold";
        private const string USSThresholdValue = "tolerance-smart-control__threshold-value";
        private const string USSUnit = "tolerance-smart-control__unit";
        private const string USSIndicator = "tolerance-smart-control__indicator";
        private const string USSIndicatorExcellent = "tolerance-smart-control__indicator--excellent";
        private const string USSIndicatorAcceptable = "tolerance-smart-control__indicator--acceptable";
        private const string USSIndicatorBad = "tolerance-smart-control__indicator--bad";
        private const string USSActions = "tolerance-smart-control__actions";
        private const string USSClose = "tolerance-smart-control__close";
        private const string USSPad = "tolerance-smart-control__pad";

        /// <summary>
        /// Background for the overlay when hidden, fully transparent.
        /// </summary>
        private static readonly Color OverlayHiddenColor = new Color(0f, 0f, 0f, 0f);

        /// <summary>
        /// Background for the overlay when shown, black at 45% alpha.
        /// </summary>
        private static readonly Color OverlayVisibleColor = new Color(0f, 0f, 0f, .45f);

        /// <summary>
        /// Parsing and formatting use the invariant culture so that "." is the decimal separator on
        /// any device locale.
        /// </summary>
        private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Set once in the constructor and never null, because the constructor falls back to a new
        /// model.
        /// </summary>
        private readonly Models.SmartControl _smartControl;

        public static ToleranceSmartControl Instance { get; private set; }

        private VisualElement _modal;
        private Switch _switchControl;
        private DigitalPad _digitalPad;
        private Label _inputValue;
        private Label _acceptableValue;
        private Label _badValue;
        /// <summary>
        /// The last known parent. Show uses it to re-add the overlay after Hide has removed it from
        /// the hierarchy.
        /// </summary>
        private VisualElement _host;
        /// <summary>
        /// Stops handlers being added twice when the element is attached to a panel more than once.
        /// </summary>
        private bool _isSubscribed;

        /// <summary>
        /// Parameterless constructor, as required by UxmlElement and used by the static Show. It
        /// takes the measurement setup's SmartControl when there is one.
        /// </summary>
        public ToleranceSmartControl()
            : this(Models.MeasurementSetup.Instance?.SmartControl)
        {
        }

        /// <summary>
        /// Each new control overwrites Instance. The model falls back from the argument to the
        /// setup's SmartControl and then to a fresh SmartControl. The element starts with display
        /// None.
        /// </summary>
        public ToleranceSmartControl(Models.SmartControl smartControl)
        {
            Instance = this;
            _smartControl = smartControl
                ?? Models.MeasurementSetup.Instance?.SmartControl
                ?? new Models.SmartControl();
            usageHints = UsageHints.DynamicTransform;
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            style.display = DisplayStyle.None;
            AddToClassList(USSRoot);
            BuildLayout();
            SyncFromModel();

            RegisterCallback<ClickEvent>(OnOverlayClicked);
            // Model subscriptions follow panel attachment: attaching records the host and
            // subscribes, and detaching unsubscribes.
            RegisterCallback<AttachToPanelEvent>((AttachToPanelEvent _) => OnAttachedToPanel());
            RegisterCallback<DetachFromPanelEvent>((DetachFromPanelEvent _) => UnsubscribeFromModel());
        }

        /// <summary>
        /// A detached control is re-added to the remembered host, and if no host was ever recorded
        /// it is not added. The visible styles are applied 10 ms after display switches to Flex
        /// rather than in the same step.
        /// </summary>
        public void Show()
        {
            if (parent == null)
            {
                _host?.Add(this);
            }
            else
            {
                _host = parent;
            }

            SyncFromModel();
            style.display = DisplayStyle.Flex;
            schedule.Execute(() =>
            {
                style.backgroundColor = OverlayVisibleColor;
                style.opacity = 1;
                _modal.style.opacity = 1;
                _modal.style.translate = new Translate(0, 0);
                _digitalPad.style.opacity = 1;
                _digitalPad.style.translate = new Translate(0, 0);
            }).StartingIn(10);
        }

        public static async UniTaskVoid Show(VisualElement parent)
        {
            // Any existing Instance blocks a new overlay, including one still waiting out the 300
            // ms in Hide. Otherwise it waits five frames after adding before calling Show.
            if (Instance != null)
            {
                return;
            }
            var control = new ToleranceSmartControl();
            parent.Add(control);
            await UniTask.DelayFrame(5);
            control.Show();
        }

        /// <summary>
        /// Syncing from the model first discards any unconfirmed pad preview. The modal then slides
        /// left and the pad slides down, and removal and clearing Instance happen 300 ms later.
        /// </summary>
        public void Hide()
        {
            SyncFromModel();
            style.backgroundColor = OverlayHiddenColor;
            style.opacity = 0;
            _modal.style.opacity = 0;
            _modal.style.translate = new Translate(new Length(-100, LengthUnit.Percent), 0);
            _digitalPad.style.opacity = 0;
            _digitalPad.style.translate = new Translate(0, new Length(100, LengthUnit.Percent));
            schedule.Execute(() =>
            {
                style.display = DisplayStyle.None;
                RemoveFromHierarchy();
                Instance = null;
            }).StartingIn(300);
        }

        private void BuildLayout()
        {
            _modal = VisualElementTools.CreateElement(USSModal);
            _modal.usageHints = UsageHints.DynamicTransform;

            var header = VisualElementTools.CreateElement(USSHeader);
            var title = VisualElementTools.CreateElement<Label>(new Label("SmartControl"), USSTitle);
            _switchControl = new Switch(
                _smartControl.Enabled,
                OnSwitchChanged,
                null,
                Switch.Size.Small,
                "Switch");
            _switchControl.AddToClassList(USSSwitch);
            header.Add(title);
            header.Add(_switchControl);

            // Clicking the input row resets the pad to the model's stored gap.
            var inputRow = CreateValueRow(USSInput, USSIndicatorExcellent, out _inputValue, valueClass: USSInputValue);
            inputRow.RegisterCallback<ClickEvent>((ClickEvent _) => UpdatePadFromModel());

            var values = VisualElementTools.CreateElement(USSValues);
            values.Add(CreateValueRow(USSThreshold, USSIndicatorAcceptable, out _acceptableValue, valueClass: USSThresholdValue));
            // Both threshold rows show the same value, and the bad row adds a ">" prefix.
            values.Add(CreateValueRow(USSThreshold, USSIndicatorBad, out _badValue, ">", USSThresholdValue));

            var actions = VisualElementTools.CreateElement(USSActions);
            var closeButton = new ActionButton(
                Hide,
                string.Empty,
                ActionButton.Color.Transparent,
                true,
                USSClose,
                "plus-icon");
            actions.Add(closeButton);

            _modal.Add(header);
            _modal.Add(inputRow);
            _modal.Add(values);
            _modal.Add(actions);

            Add(_modal);

            // The pad's submit argument is ignored; ApplyGapAndHide reads the value from the pad's
            // input label.
            _digitalPad = new DigitalPad((_) => ApplyGapAndHide());
            _digitalPad.usageHints = UsageHints.DynamicTransform;
            _digitalPad.UnitsLabel.text = GetUnitsLabel();
            _digitalPad.AddToClassList(USSPad);
            // Any click on the pad recomputes the preview from the current pad text without
            // changing the model.
            _digitalPad.RegisterCallback<ClickEvent>((ClickEvent _) => UpdatePreviewFromPad());
            Add(_digitalPad);
        }

        /// <summary>
        /// Builds, from left to right, the indicator, an optional prefix, the "±" sign, the value
        /// label and then the units label.
        /// </summary>
        private VisualElement CreateValueRow(
            string rowClass,
            string indicatorClass,
            out Label valueLabel,
            string prefixText = null,
            string valueClass = USSThresholdValue)
        {
            var row = VisualElementTools.CreateElement(rowClass);
            var content = VisualElementTools.CreateElement(USSValueContent);
            content.Add(VisualElementTools.CreateElement(USSIndicator, indicatorClass));

            if (!string.IsNullOrEmpty(prefixText))
            {
                content.Add(VisualElementTools.CreateElement<Label>(new Label(prefixText), USSValuePrefix));
            }

            content.Add(VisualElementTools.CreateElement<Label>(new Label("±"), USSValueSign));
            valueLabel = VisualElementTools.CreateElement<Label>(new Label(), valueClass);
            content.Add(valueLabel);

            row.Add(content);
            row.Add(VisualElementTools.CreateElement<Label>(new Label(GetUnitsLabel()), USSUnit));
            return row;
        }

        private void OnOverlayClicked(ClickEvent evt)
        {
            // Only clicks whose target is the overlay itself close it; clicks that bubble up from
            // the modal or the pad are ignored.
            if (ReferenceEquals(evt.target, this) == false)
            {
                return;
            }
            Hide();
        }

        private void OnSwitchChanged(bool enabled)
        {
            _smartControl.Enabled = enabled;
        }

        private void OnAttachedToPanel()
        {
            _host = parent;
            SubscribeToModel();
        }

        private void SubscribeToModel()
        {
            if (_isSubscribed)
            {
                return;
            }
            _smartControl.OnChanged += SyncFromModel;
            _smartControl.OnEnabled += SyncEnabledFromModel;
            _isSubscribed = true;
        }

        private void UnsubscribeFromModel()
        {
            if (_isSubscribed == false)
            {
                return;
            }
            _smartControl.OnChanged -= SyncFromModel;
            _smartControl.OnEnabled -= SyncEnabledFromModel;
            _isSubscribed = false;
        }

        private void SyncFromModel()
        {
            SyncEnabledFromModel();
            UpdatePadFromModel();
            // Negative stored gaps are clamped to 0 before display.
            RefreshValues(NormalizeGap(_smartControl.IdealGap));
        }

        private void SyncEnabledFromModel()
        {
            if (_switchControl != null)
            {
                _switchControl.Value = _smartControl.Enabled;
            }
        }

        private void UpdatePadFromModel()
        {
            if (_digitalPad == null)
            {
                return;
            }

            _digitalPad.UnitsLabel.text = GetUnitsLabel();
            _digitalPad.SetValue(NormalizeGap(_smartControl.IdealGap).ToString(InvariantCulture));
        }

        private void UpdatePreviewFromPad()
        {
            RefreshValues(GetPadValue());
        }

        private void ApplyGapAndHide()
        {
            // The model is written before Hide, so the SyncFromModel inside Hide shows the value
            // that was just stored.
            _smartControl.IdealGap = GetPadValue();
            SyncFromModel();
            Hide();
        }

        /// <summary>
        /// Both thresholds are twice the gap. A gap of 3 shows "3.00" in the input row and "6.00"
        /// in both threshold rows.
        /// </summary>
        private void RefreshValues(int idealGap)
        {
            var inputValue = NormalizeGap(idealGap);
            var thresholdValue = inputValue * 2;

            _inputValue.text = FormatValue(inputValue);
            _acceptableValue.text = FormatValue(thresholdValue);
            _badValue.text = FormatValue(thresholdValue);
        }

        /// <summary>
        /// The pad text is parsed, made positive and rounded away from zero. For example, "2."
        /// becomes "2.0" and gives 2, "-3.6" gives 4, "2.5" gives 3, and text that cannot be parsed
        /// gives 0.
        /// </summary>
        private int GetPadValue()
        {
            var text = NormalizeValue(GetPadDisplayValue());
            return double.TryParse(
                       text,
                       NumberStyles.Float,
                       InvariantCulture,
                       out var value)
                ? Math.Max(0, (int)Math.Round(Math.Abs(value), MidpointRounding.AwayFromZero))
                : 0;
        }

        private string GetPadDisplayValue()
        {
            // A missing pad or label, empty text or a lone sign all read as "0".
            return _digitalPad?.InputLabel?.text switch
            {
                null => "0",
                "" => "0",
                "-" => "0",
                "+" => "0",
                var value => value
            };
        }

        private static int NormalizeGap(int value)
        {
            return Mathf.Max(0, value);
        }

        private static string NormalizeValue(string value)
        {
            // A trailing decimal point is completed with 0, so "5." becomes "5.0" before parsing.
            return value.EndsWith(".", StringComparison.Ordinal)
                ? $"{value}0"
                : value;
        }

        private static string FormatValue(int value)
        {
            // Integers are shown with two decimals, so 6 becomes "6.00".
            return value.ToString("0.00", InvariantCulture);
        }

        private static string GetUnitsLabel()
        {
            return I18n.Current.settings.units.Mm;
        }
    }
}

/*
 * A UI Toolkit overlay panel for choosing a measurement method preset or setting polling interval,
 * data filter and distance-range check by hand, then applying or cancelling. The constructor
 * builds the preset buttons, a three-position polling slider and two switches, then loads the
 * stored settings through RefreshFromModel. Edits live only in _pendingSettings and
 * _pendingPreset: a manual control change turns the preset into Custom, while ApplyState writes
 * the controls with _suppressPresetAutoChange raised so its own writes don't. Models.Settings is
 * written only by the apply button; cancel or a click on the backdrop reloads from the model and
 * raises Closed.
 */
using System;
using System.Collections.Generic;
using UI.Elements;
using Libraries;
using Libraries.Internationalization;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Measurements
{
	[UxmlElement]
	public class MethodSettings : VisualElement
	{
		public static readonly int APPEARANCE_DELAY_MS = 320;
		private const string StyleResource = "MethodSettings";

		private const string USSOverlay = "overlay";
		private const string USSRoot = "method-settings";
		private const string USSContent = "method-settings__content";
		private const string USSPresets = "method-settings__presets";
		private const string USSPreset = "method-settings__preset";
		private const string USSPresetActive = "method-settings__preset--active";
		private const string USSPresetHeader = "method-settings__preset-header";
		private const string USSPresetTitle = "method-settings__preset-title";
		private const string USSPresetDescription = "method-settings__preset-description";
		private const string USSPresetBadge = "method-settings__preset-badge";
		private const string USSControls = "method-settings__controls";
		private const string USSCard = "method-settings__card";
		private const string USSPollingCard = "method-settings__polling-card";
		private const string USSSwitchesCard = "method-settings__switches-card";
		private const string USSCardTitle = "method-settings__card-title";
		private const string USSCardDescription = "method-settings__card-description";
		private const string USSSettingsRow = "method-settings__settings-row";
		private const string USSDisabled = "disabled";
		private const string USSSeparator = "method-settings__separator";
		private const string USSToggleSwitch = "method-settings__toggle-switch";
		private const string USSActions = "method-settings__actions";
		private const string USSActionCancel = "method-settings__action-cancel";
		private const string USSActionApply = "method-settings__action-apply";

		/// <summary>
		/// Show and Hide switch the backdrop between these: fully transparent, or black at 45%
		/// alpha.
		/// </summary>
		private static readonly Color OVERLAY_HIDDEN_COLOR = new(0f, 0f, 0f, 0f);
		private static readonly Color OVERLAY_VISIBLE_COLOR = new(0f, 0f, 0f, 0.45f);

		private readonly VisualElement _root;
		private readonly VisualElement _distanceCheckRow;
		private readonly SettingsSlider _pollingSlider;
		private readonly UI.Elements.Switch _dataFilterSwitch;
		private readonly UI.Elements.Switch _distanceSwitch;
		private readonly Label _pollingDescriptionLabel;
		private readonly string[] _pollingDescriptionsByPosition;
		private readonly Dictionary<MethodSettingsPresetType, VisualElement> _presetElements = new();
		/// <summary>
		/// Slider position to polling interval in seconds: position 0 is off, 1 is one second, 2 is
		/// a quarter second, so the right end of the slider is the fastest polling rather than the
		/// largest number.
		/// </summary>
		private readonly float[] _pollingValuesByPosition =
		{
			0f,
			1f,
			0.25f,
		};

		/// <summary>
		/// Settings waiting to be saved; replaced on each control change or preset pick, and handed
		/// to the model only in ApplyChanges.
		/// </summary>
		private Libraries.TelmeZaAlgorithms.MeasurementMethod.MethodSettings _pendingSettings;
		private MethodSettingsPresetType _pendingPreset = MethodSettingsPresetType.Custom;
		/// <summary>
		/// Raised while ApplyState writes control values, so the change callbacks of the slider and
		/// switches don't flip the preset to Custom.
		/// </summary>
		private bool _suppressPresetAutoChange;
		/// <summary>
		/// True only when both devices support the distance check; when false, ApplyState leaves
		/// the distance switch as it is.
		/// </summary>
		private bool _distanceCheckEnabled;

		public MethodSettings() : this(StyleResource)
		{
		}

		public MethodSettings(string styleRes = StyleResource)
		{
			// Backdrop colour changes in Show and Hide, hence the colour hint.
			usageHints = UsageHints.DynamicColor;

			styleSheets.Add(Resources.Load<StyleSheet>(styleRes));

			AddToClassList("screen-content");
			AddToClassList(USSOverlay);

			var i18n = I18n.Current.measurement.methodSettings;
			_root = new VisualElement().CreateElement(USSRoot);
			// The panel is moved through translate in Show and Hide, hence the transform hint.
			_root.usageHints = UsageHints.DynamicTransform;

			var content = new VisualElement().CreateElement(USSContent);
			var presets = new VisualElement().CreateElement(USSPresets);
			var controls = new VisualElement().CreateElement(USSControls);

			Add(_root);
			_root.Add(content);
			content.Add(presets);
			content.Add(controls);

			// Buttons follow the order of BuildPresetUiDefinitions; keying them by type lets
			// SetActivePreset find the one to highlight.
			var presetDefinitions = BuildPresetUiDefinitions(i18n);
			for (var i = 0; i < presetDefinitions.Count; i++)
			{
				var definition = presetDefinitions[i];
				var preset = CreatePreset(definition);
				_presetElements[definition.Type] = preset;
				presets.Add(preset);
			}

			var pollingCard = new VisualElement().CreateElement(USSCard);
			pollingCard.AddToClassList(USSPollingCard);
			pollingCard.Add(new Label(i18n.PollingTitle).CreateElement(USSCardTitle));
			_pollingDescriptionLabel = new Label(i18n.PollingDescription).CreateElement(USSCardDescription);
			pollingCard.Add(_pollingDescriptionLabel);
			// One description per slider position, indexed like _pollingValuesByPosition; a blank
			// localized text falls back to the general polling description.
			_pollingDescriptionsByPosition = new[]
			{
				ResolvePollingDescription(i18n.PollingDescriptionOff, i18n.PollingDescription),
				ResolvePollingDescription(i18n.PollingDescriptionOne, i18n.PollingDescription),
				ResolvePollingDescription(i18n.PollingDescriptionHalf, i18n.PollingDescription),
			};
			// The range 0 to 2 gives three whole positions, one per entry of
			// _pollingValuesByPosition.
			_pollingSlider = new SettingsSlider(0f, 2f, 1f, 1f);
			_pollingSlider.MinLabelText = i18n.PollingOffLabel;
			_pollingSlider.MaxLabelText = ResolvePollingLabel(i18n.PollingMaxLabel, "0.25 " + i18n.PollingUnit);
			_pollingSlider.SetStaticValueLabel(ResolvePollingLabel(i18n.PollingCenterLabel, "1 " + i18n.PollingUnit));
			// The description follows the slider on every change, but the switch to Custom is
			// skipped while ApplyState is setting the value.
			_pollingSlider.OnValueChanged += _ =>
			{
				UpdatePollingDescription();
				if (_suppressPresetAutoChange)
					return;

				_pendingPreset = MethodSettingsPresetType.Custom;
				_pendingSettings = BuildSettingsFromControls();
				SetActivePreset(_pendingPreset);
			};
			pollingCard.Add(_pollingSlider);

			var switchesCard = new VisualElement().CreateElement(USSCard);
			switchesCard.AddToClassList(USSSwitchesCard);
			switchesCard.Add(CreateSettingRow(i18n.DataFilterTitle, out _dataFilterSwitch));
			switchesCard.Add(new VisualElement().CreateElement(USSSeparator));
			// The row is kept so SetDistanceCheckEnabled can mark it disabled.
			switchesCard.Add(_distanceCheckRow = CreateSettingRow(i18n.DistanceMeterTitle, out _distanceSwitch));

			controls.Add(pollingCard);
			controls.Add(switchesCard);

			var actions = new VisualElement().CreateElement(USSActions);
			var cancelBtn = new ActionButton(CancelChanges, string.Empty, ActionButton.Color.Transparent, true,
				USSActionCancel, "plus-icon");
			var applyBtn = new ActionButton(ApplyChanges, string.Empty, ActionButton.Color.Green, true, USSActionApply,
				"Confirm");

			actions.Add(cancelBtn);
			actions.Add(applyBtn);
			_root.Add(actions);

			// Registered on the overlay itself; OnOverlayClicked ignores clicks that bubble up
			// from the panel.
			RegisterCallback<ClickEvent>(OnOverlayClicked);

			// Must run after every control exists, because ApplyState writes into the slider and
			// both switches.
			RefreshFromModel();
		}

		public event Action Closed = delegate { };
		public event Action Applied = delegate { };

		public void Show()
		{
			style.backgroundColor = OVERLAY_VISIBLE_COLOR;
			_root.style.translate = new Translate(0, 0);
			_root.style.opacity = 1;
		}

		public void Hide()
		{
			style.backgroundColor = OVERLAY_HIDDEN_COLOR;
			// Hidden state moves the panel left by its own width and makes it transparent.
			_root.style.translate = new Translate(new Length(-100, LengthUnit.Percent), 0);
			_root.style.opacity = 0;
		}

		/// <summary>
		/// Reloads the saved method settings into the controls, dropping any pending edits;
		/// distance check counts as available only if both VLM and VLS report it.
		/// </summary>
		public void RefreshFromModel()
		{
			var settings = Models.Settings.Instance;
			var devices = Models.Devices.Instance;

			var currentSettings = settings.CurrentMethodSettings;
			SetDistanceCheckEnabled(devices.VLM.HasDistanceCheck && devices.VLS.HasDistanceCheck);
			ApplyState(currentSettings.Type, currentSettings);
		}

		private void SetDistanceCheckEnabled(bool isAvailable)
		{
			// When unavailable, the row is greyed out and the switch's Enabled is set false;
			// becoming available again does not set Enabled back here.
			_distanceCheckRow.EnableInClassList(USSDisabled, !isAvailable);
			if (!isAvailable)
			{
				_distanceSwitch.Enabled = false;
			}

			_distanceCheckEnabled = isAvailable;
		}

		/// <summary>
		/// RealTime, Standard and Expert appear only if the model has stored settings for them, or
		/// all of them when there is no model; Custom is always added last.
		/// </summary>
		private List<PresetUiDefinition> BuildPresetUiDefinitions(MeasurementMethodSettings i18n)
		{
			var definitions = new List<PresetUiDefinition>();
			var settingsModel = Models.Settings.Instance;
			var availablePresets = new[]
			{
				MethodSettingsPresetType.RealTime,
				MethodSettingsPresetType.Standard,
				MethodSettingsPresetType.Expert,
			};

			foreach (var presetType in availablePresets)
			{
				if (settingsModel == null || settingsModel.TryGetMethodPresetSettings(presetType, out _))
					definitions.Add(CreatePresetUiDefinition(i18n, presetType));
			}

			definitions.Add(CreatePresetUiDefinition(i18n, MethodSettingsPresetType.Custom));
			return definitions;
		}

		private PresetUiDefinition CreatePresetUiDefinition(MeasurementMethodSettings i18n, MethodSettingsPresetType type)
		{
			// Only Standard carries the recommended badge; a type outside the four cases throws.
			switch (type)
			{
				case MethodSettingsPresetType.RealTime:
					return new PresetUiDefinition(
						type,
						i18n.PresetRealtimeTitle,
						i18n.PresetRealtimeDescription
					);
				case MethodSettingsPresetType.Standard:
					return new PresetUiDefinition(
						type,
						i18n.PresetStandardTitle,
						i18n.PresetStandardDescription,
						i18n.PresetRecommended
					);
				case MethodSettingsPresetType.Expert:
					return new PresetUiDefinition(
						type,
						i18n.PresetExpertTitle,
						i18n.PresetExpertDescription
					);
				case MethodSettingsPresetType.Custom:
					return new PresetUiDefinition(
						type,
						i18n.PresetCustomTitle,
						i18n.PresetCustomDescription
					);
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		private VisualElement CreatePreset(PresetUiDefinition definition)
		{
			var preset = new Button(() => SelectPreset(definition.Type)).CreateElement(USSPreset);

			var header = new VisualElement().CreateElement(USSPresetHeader);
			header.Add(new Label(definition.Title).CreateElement(USSPresetTitle));
			// A null or blank badge adds no badge label.
			if (!string.IsNullOrWhiteSpace(definition.Badge))
			{
				header.Add(new Label(definition.Badge).CreateElement(USSPresetBadge));
			}

			preset.Add(header);
			preset.Add(new Label(definition.Description).CreateElement(USSPresetDescription));
			return preset;
		}

		private VisualElement CreateSettingRow(string caption, out UI.Elements.Switch settingSwitch)
		{
			var row = new VisualElement().CreateElement(USSSettingsRow);
			var label = new Label(caption).CreateElement(USSCardTitle);

			// Any user toggle turns the selection into Custom and rebuilds the pending settings
			// from the current controls, unless ApplyState is writing the value.
			settingSwitch = new UI.Elements.Switch(false, _ =>
			{
				if (_suppressPresetAutoChange)
					return;

				_pendingPreset = MethodSettingsPresetType.Custom;
				_pendingSettings = BuildSettingsFromControls();
				SetActivePreset(_pendingPreset);
			}, null, UI.Elements.Switch.Size.ExtraSmall);
			settingSwitch.AddToClassList(USSToggleSwitch);

			row.Add(label);
			row.Add(settingSwitch);
			return row;
		}

		/// <summary>
		/// Custom keeps whatever the controls show; a stored preset replaces the controls through
		/// ApplyState; a preset with no stored settings falls back to Custom.
		/// </summary>
		private void SelectPreset(MethodSettingsPresetType presetType)
		{
			if (presetType == MethodSettingsPresetType.Custom)
			{
				_pendingPreset = MethodSettingsPresetType.Custom;
				_pendingSettings = BuildSettingsFromControls();
				SetActivePreset(_pendingPreset);
				return;
			}

			if (Models.Settings.Instance.TryGetMethodPresetSettings(presetType, out var presetSettings))
			{
				ApplyState(presetType, presetSettings);
				return;
			}

			_pendingPreset = MethodSettingsPresetType.Custom;
			_pendingSettings = BuildSettingsFromControls();
			SetActivePreset(_pendingPreset);
		}

		private void ApplyState(MethodSettingsPresetType presetType, Libraries.TelmeZaAlgorithms.MeasurementMethod.MethodSettings settings)
		{
			_pendingPreset = presetType;
			_pendingSettings = settings;
			// The Type is stamped with the chosen preset so the saved settings remember which
			// preset they came from.
			_pendingSettings.Type = presetType;

			SetActivePreset(_pendingPreset);
			_suppressPresetAutoChange = true;
			// The stored interval is mapped to the nearest slider position, e.g. 0.5 s lies 0.5
			// from 0 and 1 but 0.25 from 0.25, so position 2.
			_pollingSlider.Value = GetSliderPositionByPollingValue(settings.PollingIntervalSeconds);
			_dataFilterSwitch.Value = settings.IsDataFilterEnabled;
			if (_distanceCheckEnabled)
			{
				_distanceSwitch.Value = settings.IsDistanceRangeEnabled;
			}

			// Cleared before UpdatePollingDescription, which does not depend on the flag.
			_suppressPresetAutoChange = false;

			UpdatePollingDescription();
		}

		/// <summary>
		/// Clears the highlight from every button, then marks one; a type with no button, such as a
		/// filtered-out preset, leaves none highlighted.
		/// </summary>
		private void SetActivePreset(MethodSettingsPresetType presetType)
		{
			foreach (var preset in _presetElements.Values)
			{
				preset.RemoveFromClassList(USSPresetActive);
			}

			if (_presetElements.TryGetValue(presetType, out var selectedPreset))
				selectedPreset.AddToClassList(USSPresetActive);
		}

		private Libraries.TelmeZaAlgorithms.MeasurementMethod.MethodSettings BuildSettingsFromControls()
		{
			// Uses _pendingPreset as the type, so callers set it to Custom first; the distance
			// switch value is read even when the check is unavailable.
			return Libraries.TelmeZaAlgorithms.MeasurementMethod.MethodSettings.Create(
				_pendingPreset,
				GetPollingValueBySliderPosition(_pollingSlider.Value),
				_dataFilterSwitch.Value,
				_distanceSwitch.Value
			);
		}

		private void ApplyChanges()
		{
			var settings = Models.Settings.Instance;
			// With no settings model nothing is saved and Applied is not raised.
			if (settings == null)
				return;

			settings.SaveCurrentMethodSettings(_pendingSettings);
			// The panel does not hide itself; listeners of Applied decide that.
			Applied();
		}

		private void CancelChanges()
		{
			// Reloading first means a later Show starts from the saved settings, not the abandoned
			// edits.
			RefreshFromModel();
			Closed();
		}

		private float GetPollingValueBySliderPosition(float sliderPosition)
		{
			// Rounds then clamps to a valid index, e.g. 1.6 rounds to 2, giving 0.25 s.
			var index = Mathf.Clamp(Mathf.RoundToInt(sliderPosition), 0, _pollingValuesByPosition.Length - 1);
			return _pollingValuesByPosition[index];
		}

		private float GetSliderPositionByPollingValue(float pollingValue)
		{
			var nearestIndex = 0;
			var nearestDistance = float.MaxValue;

			for (var i = 0; i < _pollingValuesByPosition.Length; i++)
			{
				// An approximate match returns at once; otherwise the smallest distance wins and a
				// tie keeps the earlier position.
				if (Mathf.Approximately(_pollingValuesByPosition[i], pollingValue))
					return i;

				var distance = Mathf.Abs(_pollingValuesByPosition[i] - pollingValue);
				if (distance >= nearestDistance)
					continue;

				nearestDistance = distance;
				nearestIndex = i;
			}

			return nearestIndex;
		}

		private void UpdatePollingDescription()
		{
			if (_pollingDescriptionLabel == null)
				return;

			// Same rounding and clamping as GetPollingValueBySliderPosition, so text and value
			// always refer to the same position.
			var index = Mathf.Clamp(Mathf.RoundToInt(_pollingSlider.Value), 0, _pollingDescriptionsByPosition.Length - 1);
			_pollingDescriptionLabel.text = _pollingDescriptionsByPosition[index];
		}

		private static string ResolvePollingDescription(string description, string fallback)
		{
			return string.IsNullOrWhiteSpace(description) ? fallback : description;
		}

		private static string ResolvePollingLabel(string label, string fallback)
		{
			return string.IsNullOrWhiteSpace(label) ? fallback : label;
		}

		private void OnOverlayClicked(ClickEvent evt)
		{
			// Only clicks on the backdrop itself count as cancel.
			if (evt.target != this)
				return;

			CancelChanges();
		}

		private readonly struct PresetUiDefinition
		{
			/// <summary>
			/// Display data for one preset button; Badge stays null for presets without one.
			/// </summary>
			public readonly MethodSettingsPresetType Type;
			public readonly string Title;
			public readonly string Description;
			public readonly string Badge;

			public PresetUiDefinition(MethodSettingsPresetType type, string title, string description,
				string badge = null)
			{
				Type = type;
				Title = title;
				Description = description;
				Badge = badge;
			}
		}

		/// <summary>
		/// Lets UXML create the element with the default stylesheet resource.
		/// </summary>
		[Serializable]
		public new class UxmlSerializedData : VisualElement.UxmlSerializedData
		{
			public override object CreateInstance()
			{
				return new MethodSettings();
			}
		}
	}
}

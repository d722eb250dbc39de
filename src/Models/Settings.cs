/*
 * Keeps the app's persisted settings: units, device addresses, filters, method settings and value
 * precision. Initialize keeps a single instance, loads the stored SettingsDto through a
 * PersistentMemoryRepository and registers a reaction that writes ToDto back each time it runs, so
 * property changes are saved without explicit calls. SetDataFromDto and ToDto map between the
 * model and the DTO. Method settings go through SaveCurrentMethodSettings, which replaces named
 * presets with their fixed values. SetModelMode switches the repository mode and then loads either
 * defaults (demo) or stored data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using API.SaveSystem;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using OneOf;
using UniMob;
using UnityEngine;

namespace Models
{
	public class Settings : UniMobModelMB, IReloadable
	{
		/// <summary>
		/// Fixed values for each named preset; Custom has no entry, so GetMethodPresetSettings
		/// falls back to the default settings for it.
		/// </summary>
		private static readonly Dictionary<MethodSettingsPresetType, MethodSettings> _methodPresets = new()
		{
			[MethodSettingsPresetType.RealTime] = MethodSettings.Create(MethodSettingsPresetType.RealTime, 0.25f, true, false),
			[MethodSettingsPresetType.Standard] = MethodSettings.Create(MethodSettingsPresetType.Standard, 1f, true, true),
			[MethodSettingsPresetType.Expert] = MethodSettings.Create(MethodSettingsPresetType.Expert, 0f, false, true)
		};

		[Uniform] public Units UnitType { get; set; }
		[Uniform] public bool UseDevLog { get; set; }
		[Uniform] public uint VibrationFilterLevel { get; set; } = 1;
		[Uniform] public CouplingType CouplingType { get; set; }
		[Uniform] public (string mAddress, string sAddress) SavedAddresses { get; set; } = ("", "");
		[Uniform] public DateTime? LastAlignmentDate { get; set; } = null;
		[Uniform] public byte SmartSpinDataFilter { get; set; } = 1;
		[Uniform] public MethodSettings CurrentMethodSettings { get; private set; } = GetDefaultMethodSettings();
		[Uniform] public double RMSESigmaMultiplier { get; set; } = 3;
		/// <summary>
		/// This property is not marked Uniform, so its setter saves the full DTO directly instead
		/// of relying on the reaction.
		/// </summary>
		public ValuePrecision ValuesPrecision
		{
			get => _valuesPrecision;
			set
			{
				_valuesPrecision = value;
				_repository.Save(ToDto());
			}
		}
		[Uniform] public bool IsLDMTurnedOn { get; set; } = true;
		public static Settings Instance { get; private set; }

		public ModelMode Mode => _repository.Mode;

		private PersistentMemoryRepository<SettingsDto> _repository;

		private ValuePrecision _valuesPrecision = ValuePrecision.Two;

		public override void Initialize()
		{
			// A second instance destroys its own game object and leaves the existing Instance and
			// its repository as they are.
			if (Instance != null && Instance != this)
			{
				Destroy(gameObject);
				return;
			}

			_repository = new PersistentMemoryRepository<SettingsDto>(new SettingsDto());
			LoadDataFromFile();

			Instance = this;

			// The lambda reads every persisted property through ToDto; UniMob reactions run again
			// when values they read change, and each run saves the whole DTO.
			Atom.Reaction(Lifetime, () =>
			{
				_repository.Save(ToDto());
			});
		}

		public override bool ClearAndReload()
		{
			return true;
		}

		public void Reload()
		{
			LoadDataFromFile();
		}

		public override void SetModelMode(ModelMode mode)
		{
			// The mode is set before loading, so the following reset or reload already sees the
			// new mode.
			_repository.Mode = mode;
			
			if (mode == ModelMode.Demo)
			{
				// Demo mode shows the defaults of a fresh SettingsDto instead of the stored
				// values.
				SetDataFromDto(new SettingsDto());
			}
			else
			{
				Reload();
			}
		}

		public void SetNewAlignmentDate()
		{
			LastAlignmentDate = LocalTime.Now;
		}

		private void LoadDataFromFile()
		{
			var dto = _repository.Load(new SettingsDto());
			SetDataFromDto(dto);
		}

		private SettingsDto ToDto()
		{
			// LastAlignmentDate.ToString() gives "" when there is no date, and SetDataFromDto's
			// TryParse turns that back into null.
			return new SettingsDto
			{
				unitType = UnitType,
				useDevLog = UseDevLog,
				filterVibrationLevel = VibrationFilterLevel,
				couplingType = CouplingType,
				savedAddresses = new List<string>() { SavedAddresses.mAddress, SavedAddresses.sAddress },
				lastAlignmentDate = LastAlignmentDate.ToString(),
				smartSpinDataFilter = SmartSpinDataFilter,
				methodSettingsPresetType = CurrentMethodSettings.Type,
				methodSettingsPollingIntervalSeconds = CurrentMethodSettings.PollingIntervalSeconds,
				methodSettingsIsDataFilterEnabled = CurrentMethodSettings.IsDataFilterEnabled,
				methodSettingsIsDistanceMeterEnabled = CurrentMethodSettings.IsDistanceRangeEnabled,
				valuePrecision = _valuesPrecision
			};
		}

		private void SetDataFromDto(SettingsDto dto)
		{
			UnitType = dto.unitType;
			UseDevLog = dto.useDevLog;
			VibrationFilterLevel = dto.filterVibrationLevel;
			CouplingType = dto.couplingType;
			// Needs at least two saved addresses; the DTO constructor supplies two empty strings.
			SavedAddresses = (dto.savedAddresses[0], dto.savedAddresses[1]);
			LastAlignmentDate = DateTime.TryParse(dto.lastAlignmentDate, out var date) ? date : null;
			SmartSpinDataFilter = dto.smartSpinDataFilter;
			// Assigned to the field rather than the property, so loading does not trigger the
			// property's own save.
			_valuesPrecision = dto.valuePrecision;
			var currentMethodSettings = new MethodSettings
			{
				Type = dto.methodSettingsPresetType,
				PollingIntervalSeconds = dto.methodSettingsPollingIntervalSeconds,
				IsDataFilterEnabled = dto.methodSettingsIsDataFilterEnabled,
				IsDistanceRangeEnabled = dto.methodSettingsIsDistanceMeterEnabled
			};
			// Goes through SaveCurrentMethodSettings, so stored values of a named preset are
			// replaced: a stored RealTime entry with a 5 s interval comes back with 0.25 s, the
			// data filter on and the distance range off.
			SaveCurrentMethodSettings(currentMethodSettings);
		}

		public bool TryGetMethodPresetSettings(MethodSettingsPresetType presetType, out MethodSettings settings) => _methodPresets.TryGetValue(presetType, out settings);

		public MethodSettings GetMethodPresetSettings(MethodSettingsPresetType presetType) => _methodPresets.TryGetValue(presetType, out var presetSettings) ? presetSettings : GetDefaultMethodSettings();

		public void SaveCurrentMethodSettings(MethodSettings settings)
		{
			// Only Custom settings, or a type missing from the preset table, keep the values the
			// caller passed in.
			if (settings.Type != MethodSettingsPresetType.Custom && _methodPresets.TryGetValue(settings.Type, out var presetSettings))
			{
				settings = presetSettings;
			}
			
			CurrentMethodSettings = settings;
		}

		/// <summary>
		/// Differs from the Standard preset only in the data filter flag, which is false here; it
		/// is the initial value before loading and the fallback for types without a preset.
		/// </summary>
		private static MethodSettings GetDefaultMethodSettings() => MethodSettings.Create(MethodSettingsPresetType.Standard, 1f, false, true);

		public string PrintWithPrecision(float value)
		{
			// Uses the precision's integer value as the number of decimals in a fixed-point
			// format: with 2, 3.14159 prints "3.14", and the invariant culture keeps '.' as the
			// separator whatever the device locale.
			return value.ToString($"F{(int)_valuesPrecision}", CultureInfo.InvariantCulture);
		}
		
		public string PrintWithPrecision(double value)
		{
			return value.ToString($"F{(int)_valuesPrecision}", CultureInfo.InvariantCulture);
		}
	}
}

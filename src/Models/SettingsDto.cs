/*
 * Holds the stored form of the Settings model as plain serializable fields, which Settings maps to
 * and from its properties.
 */
using System;
using System.Collections.Generic;
using API;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;

namespace Models
{
	[Serializable]
	public class SettingsDto : IPersistentMemoryDto
	{
		public Units unitType;
		public bool useDevLog;
		public uint filterVibrationLevel;
		public MeasuringType measuringType;
		public CouplingType couplingType;
		public List<string> savedAddresses;
		public string lastAlignmentDate;
		public byte smartSpinDataFilter;
		public MeasurementMethodType methodSettingsMethodType;
		public MethodSettingsPresetType methodSettingsPresetType;
		public float methodSettingsPollingIntervalSeconds;
		public bool methodSettingsIsDataFilterEnabled;
		public bool methodSettingsIsDistanceMeterEnabled;
		public ValuePrecision valuePrecision;

		/// <summary>
		/// Settings passes a new instance to the repository's Load and uses one directly in demo
		/// mode; savedAddresses gets two entries because Settings reads both indexes, and fields
		/// not set here keep their C# defaults (false, zero or the first enum value).
		/// </summary>
		public SettingsDto()
		{
			filterVibrationLevel = 1;
			savedAddresses = new List<string>() { "", "" };
			lastAlignmentDate = "";
			smartSpinDataFilter = 1;
			methodSettingsMethodType = MeasurementMethodType.SmartSpin;
			methodSettingsPresetType = MethodSettingsPresetType.Standard;
			methodSettingsPollingIntervalSeconds = 1;
			methodSettingsIsDistanceMeterEnabled = true;
			valuePrecision = ValuePrecision.Two;
		}
	}
}

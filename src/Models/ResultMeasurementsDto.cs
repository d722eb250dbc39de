/*
 * Stores measurement results in a serializable form and converts each one to and from the runtime
 * ResultMeasurement. ResultMeasurementsDto groups the regular and control result lists with their
 * selected ids, a shift array and the phase, and each list entry is a ResultMeasurementDto.
 * FromResultMeasurement splits the vector tuple and the nullable Info into plain fields, and
 * ToResultMeasurement puts them back together, so a result can be stored and rebuilt.
 */
using System;
using System.Collections.Generic;
using API;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;

namespace Models
{
	[Serializable]
	public class ResultMeasurementsDto : IPersistentMemoryDto
	{
		public List<ResultMeasurementDto> Results = new();
		public string SelectedResultId = "";
		public List<ResultMeasurementDto> ControlResults = new();
		public string SelectedControlResultId = "";
		/// <summary>
		/// Sized to four entries by default, so a newly created DTO holds four zeros here.
		/// </summary>
		public double[] LiveAlignmentShift = new double[4];
		public ResultsMeasurement.PhaseType Phase;
	}

	[Serializable]
	public class ResultMeasurementDto
	{
		public string Id = "";

		public float VerticalOffset;
		public float HorizontalOffset;
		public float VerticalFissure;
		public float HorizontalFissure;
		public float VerticalFissureSpacerShaft;
		public float HorizontalFissureSpacerShaft;
		/// <summary>
		/// The measurement's vector tuple is stored as two fields: Item1 goes into the M field and
		/// Item2 into the S field.
		/// </summary>
		public MeasurementVector MeasurementVectorM;
		public MeasurementVector MeasurementVectorS;
		/// <summary>
		/// Holds the default value when the source result had no Info, so InfoHasValue is what
		/// tells an empty Info from a real one.
		/// </summary>
		public Libraries.TelmeZaAlgorithms.MeasurementMethod.MeasurementInfo Info;
		/// <summary>
		/// True only if the measurement's Info had a value; ToResultMeasurement checks it to
		/// restore null instead of a default-filled Info.
		/// </summary>
		public bool InfoHasValue;
		public float Quality;
		public int TimeStamp;
		public bool HasThermalGrowth;
		public RawMeasurementsDto RawMeasurements;
		public MeasurementCalculationState CalculationState;
		public string CalculationContextHash = "";
		public int[] ExcludedMeasurementPointIndexes = Array.Empty<int>();

		/// <summary>
		/// Copies a runtime result into storable fields; a null context hash becomes "" and a null
		/// excluded-index array becomes empty, so the stored DTO holds neither as null.
		/// </summary>
		public static ResultMeasurementDto FromResultMeasurement(ResultMeasurement measurement)
		{
			return new ResultMeasurementDto
			{
				Id = measurement.Id,
				VerticalOffset = measurement.VerticalOffset,
				HorizontalOffset = measurement.HorizontalOffset,
				VerticalFissure = measurement.VerticalFissure,
				HorizontalFissure = measurement.HorizontalFissure,
				VerticalFissureSpacerShaft = measurement.VerticalFissureSpacerShaft,
				HorizontalFissureSpacerShaft = measurement.HorizontalFissureSpacerShaft,
				Quality = measurement.Quality,
				MeasurementVectorM = measurement.MeasurementVectors.Item1,
				MeasurementVectorS = measurement.MeasurementVectors.Item2,
				Info = measurement.Info ?? default,
				InfoHasValue = measurement.Info.HasValue,
				TimeStamp = measurement.TimeStamp,
				HasThermalGrowth = measurement.HasThermalGrowth,
				RawMeasurements = RawMeasurementsDto.FromMeasurements(measurement.RawMeasurements),
				CalculationState = measurement.CalculationState,
				CalculationContextHash = measurement.CalculationContextHash ?? "",
				ExcludedMeasurementPointIndexes = measurement.ExcludedMeasurementPointIndexes ?? Array.Empty<int>()
			};
		}

		/// <summary>
		/// Rebuilds the runtime result; RawMeasurements is converted only when present, so a DTO
		/// without raw data gives null raw measurements instead of throwing, and InfoHasValue
		/// decides whether Info comes back as a value or null.
		/// </summary>
		public ResultMeasurement ToResultMeasurement()
		{
			return new ResultMeasurement
			{
				Id = Id,
				VerticalOffset = VerticalOffset,
				HorizontalOffset = HorizontalOffset,
				VerticalFissure = VerticalFissure,
				HorizontalFissure = HorizontalFissure,
				VerticalFissureSpacerShaft = VerticalFissureSpacerShaft,
				HorizontalFissureSpacerShaft = HorizontalFissureSpacerShaft,
				Quality = Quality,
				MeasurementVectors = (MeasurementVectorM, MeasurementVectorS),
				RawMeasurements = RawMeasurements?.ToMeasurements(),
				CalculationState = CalculationState,
				CalculationContextHash = CalculationContextHash ?? "",
				TimeStamp = TimeStamp,
				Info = InfoHasValue ? Info : null,
				HasThermalGrowth = HasThermalGrowth,
				ExcludedMeasurementPointIndexes = ExcludedMeasurementPointIndexes ?? Array.Empty<int>()
			};
		}
	}
}

/*
 * Base data passed to the measurement method views, with a factory that builds the subclass for a
 * method type and a checked cast for callers expecting a specific subclass.
 */
using System;
using Models;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
	public abstract class MeasurementMethodViewData
	{
		public int PointsCount;
		public float? PointAngle;
		public bool RemoveMeasure;
		public bool IsPositionMeasureble;
		public MeasureDirection Direction;

		public virtual MeasurementMethodType Type => MeasurementMethodType.Oclock;

		/// <summary>
		/// Resets every field to its default; the SmartAngle subclass then sets PointAngle to 0
		/// instead of null.
		/// </summary>
		public virtual void Clear()
		{
			PointAngle = null;
			PointsCount = 0;
			RemoveMeasure = false;
			IsPositionMeasureble = false;
			Direction = MeasureDirection.None;
		}

		/// <summary>
		/// Throws InvalidCastException when metadata is null or another subclass; otherwise runs
		/// configure on the same instance and returns it.
		/// </summary>
		public static T Cast<T>(MeasurementMethodViewData metadata, Action<T> configure) where T : MeasurementMethodViewData
		{
			if (metadata is not T typedMetadata)
				throw new InvalidCastException(
					$"Expected {typeof(T).Name} but received {metadata?.GetType().Name ?? "null"}.");

			configure?.Invoke(typedMetadata);
			return typedMetadata;
		}

		public static MeasurementMethodViewData Create(MeasurementMethodType type)
		{
			// Any method type without a case here throws NotSupportedException.
			return type switch
			{
				MeasurementMethodType.Oclock => new ClockMethodViewData(),
				MeasurementMethodType.SmartAngle => new SmartAngleMethodViewData(),
				MeasurementMethodType.SmartPoints => new SmartPointsMethodViewData(),
				MeasurementMethodType.SmartSpin => new SmartSpinMethodViewData(),
				MeasurementMethodType.SmartSector => new SmartSectorMethodViewData(),
				_ => throw new NotSupportedException($"Measurement method '{type}' is not supported."),
			};
		}
	}
}

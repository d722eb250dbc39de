/*
 * Sector-based method that splits the circle into 45° sectors centred on multiples of 45. It
 * records which sectors the VLM angle has visited, in first-seen order. It needs four to eight
 * readings, raises the final-result flag at eight, and suggests the next sector to measure from a
 * phase given in radians. Initialize registers the sector boundaries as unmeasurable zones with
 * the rotation validator. Direction comes from the first two distinct sectors and is cached in
 * _direction after every added step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
	public class SmartSectorMethod : MeasurementMethodMulti
	{
		public const int SECTORS_INDEX_MULT = 45;
		private const float SECTOR_LENGTH = 22.5f;

		private List<SectorsPositions> _measuredSectors = new List<SectorsPositions>(8);
		private SectorsPositions? _recommendedSector = null;
		/// <summary>
		/// Shared by all instances and built once, on the first Initialize.
		/// </summary>
		private static float[] _unmeasurebleZones = null;

		public SmartSectorMethod()
		{
			_minPoints = 4;
			_maxPoints = 8;
			ShouldCalculateFinalResult = false;
			ShouldRecommend = true;

			MinimalDistanceBetweenTargetSteps = 23f;

			_completedStepsSoA = new Models.BothUnitsMeasurementsSoA();
			_completedStepsSoA.EstimatedLength = (short)_maxPoints;
			_completedStepsSoA.Allocate();

			InitSteps();
		}

		public override void Initialize()
		{
			base.Initialize();

			if (_unmeasurebleZones == null)
			{
				int[] sectorsValues = (int[])Enum.GetValues(typeof(SectorsPositions));
				_unmeasurebleZones = new float[sectorsValues.Length];

				for (int i = 0; i < sectorsValues.Length; i++)
				{
					// Each sector value plus 22.5 is the boundary between that sector and the
					// next.
					_unmeasurebleZones[i] = sectorsValues[i] + SECTOR_LENGTH;
				}
			}

			Models.DevicesRotationValidator.Instance.AddUnmeasurebleZones(_unmeasurebleZones, SECTOR_LENGTH);
		}

		protected override void AddCompletedMeasurementStep(Models.MeasurementStep step)
		{
			base.AddCompletedMeasurementStep(step);

			// Only a sector not seen before is added, so the list holds distinct sectors.
			SectorsPositions? recommendedSector = AngleToSector((float)step.Rotations.Item2);

			if (recommendedSector.HasValue && !_measuredSectors.Contains(recommendedSector.Value))
			{
				_measuredSectors.Add(recommendedSector.Value);
			}

			_direction = GetCurrentDirection();

			if (completedMeasurementSteps.Count >= _maxPoints)
			{
				ShouldCalculateFinalResult = true;
			}
		}

		public override void Clear()
		{
			base.Clear();

			_measuredSectors.Clear();
		}

		public override SectorsPositions? CalculateRecommendedSector(double phase)
		{
			double startNormalizationPhase = 0;
			int counter = 0;

			if (!_recommendedSector.HasValue)
			{
				// On the first call the candidate starts opposite the phase. Each measured sector
				// met in list order that matches the candidate moves it to phase + counter·π/2.
				startNormalizationPhase = phase + Math.PI;

				foreach (SectorsPositions sector in _measuredSectors)
				{
					if (AngleToSector((float)(startNormalizationPhase / Math.PI * 180d)) == sector)
					{
						counter++;
						startNormalizationPhase = phase + counter * (Math.PI / 2);
					}
				}
			}

			if (_recommendedSector.HasValue)
			{
				// Later calls start a quarter turn from the phase instead.
				startNormalizationPhase = phase + Math.PI / 2;

				foreach (SectorsPositions sector in _measuredSectors)
				{
					if (AngleToSector((float)(startNormalizationPhase / Math.PI * 180d)) == sector)
					{
						counter++;
						startNormalizationPhase = phase + counter * (Math.PI / 2);
					}
				}
			}

			// Converts the normalized radian value to degrees with the factor 180/π.
			startNormalizationPhase = TelmeZaAlgorithms.NormalizeRadians(startNormalizationPhase) / Math.PI * 180d;

			SectorsPositions? sectorIndex = AngleToSector((float)startNormalizationPhase);

			// A candidate that was already measured is replaced by the opposite sector. Phase 0
			// with no sectors measured gives 180°, which is sector 180.
			if (sectorIndex.HasValue && _measuredSectors.Contains(sectorIndex.Value))
			{
				sectorIndex = AngleToSector((float)startNormalizationPhase + 180);
			}

			_recommendedSector = sectorIndex;

			return _recommendedSector;
		}

		public static SectorsPositions? AngleToSector(float? angle)
		{
			if (!angle.HasValue)
			{
				return null;
			}

			// For example, -30 becomes 330, is shifted to 352.5 and falls in sector 315. 350 wraps
			// to 12.5 and falls in sector 0. 30 becomes 52.5, which is sector 45.
			float normalized = angle.Value % 360f;
			if (normalized < 0f)
			{
				normalized += 360f;
			}

			float shiftedAngle = normalized + SECTOR_LENGTH;

			if (shiftedAngle >= 360f)
			{
				shiftedAngle -= 360f;
			}

			return (SectorsPositions)((int)(shiftedAngle / 45f) * SECTORS_INDEX_MULT);
		}

		public override MeasureDirection GetCurrentDirection()
		{
			if (_measuredSectors.Count < 2)
				return MeasureDirection.Any;

			// measurements always near first measurement
			SectorsPositions start = _measuredSectors[0];
			SectorsPositions angle = _measuredSectors[1];

			// Sectors 315 then 0 give 45, which is clockwise; 0 then 315 give 315, which is
			// counterclockwise.
			int signedDiff = ((int)angle - (int)start + 360) % 360;

			if (signedDiff < 180.0)
			{
				return MeasureDirection.Clockwise;
			}
			else
			{
				return MeasureDirection.Counterclockwise;
			}
		}

		public override MeasurementInfo GetMeasurementInfo()
		{
			MeasurementInfo info = base.GetMeasurementInfo();
			info.Type = Models.MeasurementMethodType.SmartSector;
			return info;
		}
	}
}

/*
 * Judges whether two devices, VLS and VLM read from Devices.Instance, are rotated correctly for a
 * measurement, and is kept as a single instance. SetAreaForMeasure first sets the accuracy and
 * bubble mode through ClearAccuracy, then stores the target rotation, and may record the current
 * VLM angle as a measured sector. When accuracy equals ACCURACY_DISABLED, proximity comes from the
 * recorded sectors and the unmeasurable zones, where 1 means the angle is free. Otherwise
 * MathUtils measures proximity to the target in one or two directions. IsRotationValid combines
 * both devices' proximity with the S/M phase-difference check.
 */
using System;
using System.Linq;
using UnityEngine;
using UniMob;
using Libraries;

namespace Models
{
    public class DevicesRotationValidator : UniMobModelMB
    {
        public enum BubbleLevelMode
        {
            /// <summary>Bubble is the angle offset of each device from the target.</summary>
            Target,

            /// <summary>Bubble is the offset between the device angles.</summary>
            Relative
        }

        public const float ACCURACY = 3f;
        public const float LIVE_ACCURACY = 35f;
        /// <summary>
        /// Acts as a sentinel: GetProximityTargetRotation compares against it exactly to switch to
        /// sector checking.
        /// </summary>
        public const float ACCURACY_DISABLED = 360f;
        public const float PROXIMITY_BOUNDARY = 60f;
        /// <summary>Allowed phase difference between short and main (geometric tolerance, ±1.5° → 3° corridor).</summary>
        public const float PERMISSIBLE_DIFFERENCE_ROTATION_S_AND_M = 1.5f;

        public const float PERMISSIBLE_DIFFERENCE_ROTATION_S_AND_M_EXTENDED = 3f;

        /// <summary>
        /// Set in Initialize.
        /// </summary>
        public static DevicesRotationValidator Instance { get; private set; }

        public float TargetRotation { get; private set; }

        public float Accuracy { get; set; } = ACCURACY;

        /// <summary>
        /// Starts with 5 slots; ReinitializeBoundariesArray replaces it and drops any recorded
        /// sectors.
        /// </summary>
        private AtomFixedPointsBoundariesArray _measuredPointsBoundaries { get; set; } = new AtomFixedPointsBoundariesArray();

        private AtomFixedPointsBoundariesArray _unmeasurebleZones { get; set; } = new AtomFixedPointsBoundariesArray(8);

        public bool IsTwoDimensional { get; set; } = false;

        public (float, TargetType) ProximityTargetRotationS => GetProximityTargetRotation(Devices.Instance.VLS, Accuracy, TargetRotation, PROXIMITY_BOUNDARY);

        public (float, TargetType) ProximityTargetRotationM => GetProximityTargetRotation(Devices.Instance.VLM, Accuracy, TargetRotation, PROXIMITY_BOUNDARY);

        /// <summary>
        /// Only an exact proximity of 1 counts as valid.
        /// </summary>
        public bool IsRotationValidS => ProximityTargetRotationS.Item1 == 1;

        public bool IsRotationValidM => ProximityTargetRotationM.Item1 == 1;

        public bool IsRotationValidSM => IsRotationValidS && IsRotationValidM;

        public bool IsRotationDifferenceValid
        {
            get
            {
                // The check accepts a difference near 360 as well, which covers wrap-around: VLS
                // 359.5 and VLM 0.5 give 359, which is at least 358.5, so the pair passes.
                float difference = (float)System.Math.Abs(Devices.Instance.VLS.Angle - Devices.Instance.VLM.Angle);
                return difference <= PERMISSIBLE_DIFFERENCE_ROTATION_S_AND_M
                       || difference >= (360f - PERMISSIBLE_DIFFERENCE_ROTATION_S_AND_M);
            }
        }

        public bool IsRotationValid => IsRotationValidSM && IsRotationDifferenceValid;

        private (float percent, TargetType type) GetProximityTargetRotation(Device device, float accuracy, float targetRotation, float proximityBoundary)
        {
            float percent;
            TargetType targetType;
            if (accuracy == ACCURACY_DISABLED)
            {
                float angle = (float)device.Angle;
                percent = _measuredPointsBoundaries.CheckBoundaries(angle);
                if (!_unmeasurebleZones.IsEmpty())
                {
                    // Multiplying the two 0/1 results gives 0 when the angle lies in a measured
                    // sector or in an unmeasurable zone.
                    percent *= _unmeasurebleZones.CheckBoundaries(angle);
                }
                targetType = TargetType.None;
            }
            else if (IsTwoDimensional)
            {
                (float, float) percents = MathUtils.CalculateRotationProximityTwoPoints((float)device.Angle, targetRotation, proximityBoundary, accuracy);
                // The direction with the larger proximity wins, and a tie goes to Opposite.
                if (percents.Item1 > percents.Item2)
                {
                    percent = percents.Item1;
                    targetType = TargetType.Main;
                }
                else
                {
                    percent = percents.Item2;
                    targetType = TargetType.Opposite;
                }
            }
            else
            {
                percent = MathUtils.CalculateRotationProximity((float)device.Angle, targetRotation, proximityBoundary, accuracy);
                targetType = TargetType.Main;
            }
            return (percent, targetType);
        }

        public override void Initialize()
        {
            // A second instance destroys its own GameObject, leaving the existing one in place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        public (float levelS, float levelM) GetBubbleLevels(float angleS, float angleM)
        {
            // Scales the delta by the allowed range and clamps it: a delta of 1.5 against 3 gives
            // 0.5, and -6 gives -1.
            float NormalizeOffset(float angleDelta, float maxAngle) => Mathf.Clamp(angleDelta / maxAngle, -1f, 1f);

            if (_bubbleLevelMode == BubbleLevelMode.Target)
            {
                float target = TargetRotation;
                return (NormalizeOffset(Mathf.DeltaAngle(target, angleS), ACCURACY),
                        NormalizeOffset(Mathf.DeltaAngle(target, angleM), ACCURACY));
            }
            // In Relative mode the S level is fixed at 0, and the M level shows the S-to-M delta
            // against the ±1.5° corridor.
            return (0f, NormalizeOffset(Mathf.DeltaAngle(angleS, angleM), PERMISSIBLE_DIFFERENCE_ROTATION_S_AND_M));
        }

        private BubbleLevelMode _bubbleLevelMode = BubbleLevelMode.Target;

        private void ResolveBubbleLevelMode(float accuracy, bool isLive)
        {
            // Given GetAccuracy, only Oclock outside live mode gets an accuracy of 3 or less, so
            // only that case uses Target.
            _bubbleLevelMode = !isLive && accuracy <= ACCURACY
                ? BubbleLevelMode.Target
                : BubbleLevelMode.Relative;
        }

        public void ReinitializeBoundariesArray(int pointsCount)
        {
            _measuredPointsBoundaries = new AtomFixedPointsBoundariesArray(pointsCount);
        }

        public void AddUnmeasurebleZones(float[] angles, float sectorLength)
        {
            // The full sector length is halved into a half-length. The bool result is discarded,
            // so an angles array whose length is not 8 adds nothing.
            _unmeasurebleZones.AddBounadriesFromArray(angles, sectorLength / 2);
        }

        public void RemoveUnmeasurebleZones()
        {
            _unmeasurebleZones.Clear();
        }

        public void SetAreaForMeasure(
            float parameter,
            MeasurementMethodType currentMethod,
            bool isTwoDimensional = false,
            int pointsCount = 0,
            bool hasPermissibleBoundary = false)
        {
            // hasPermissibleBoundary is passed as the isLive flag, so live setups get
            // LIVE_ACCURACY and the Relative bubble mode.
            ClearAccuracy(currentMethod, hasPermissibleBoundary);
            IsTwoDimensional = isTwoDimensional;
            TargetRotation = parameter;

            if (hasPermissibleBoundary) return;

            // The count is taken before trimming. For example, with pointsCount 3 and two sectors
            // recorded, nothing is trimmed and a third sector is added. With pointsCount 2 and
            // three recorded, slot 2 is cleared and the method returns.
            int measuredPointsCount = _measuredPointsBoundaries.Count(boundary => boundary != null);
            bool isBoundariesArrayCleared = _measuredPointsBoundaries.RemoveClearedPoints(pointsCount);

            if (pointsCount == 0 || isBoundariesArrayCleared == true || measuredPointsCount >= pointsCount) return;

            switch (currentMethod)
            {
                case MeasurementMethodType.SmartAngle:
                case MeasurementMethodType.SmartPoints:
                    // Here parameter serves as the sector half-length, although it was also stored
                    // as TargetRotation.
                    _measuredPointsBoundaries.AddSectorBounadries((float)Devices.Instance.VLM.Angle, parameter);
                    break;
                case MeasurementMethodType.SmartSector:
                    var sector = Libraries.TelmeZaAlgorithms.MeasurementMethod.SmartSectorMethod.AngleToSector((float)Devices.Instance.VLM.Angle);
                    if (sector == null) break;
                    // The sector value, cast to int, is used as the sector's centre angle.
                    _measuredPointsBoundaries.AddSectorBounadries((int)sector, parameter);
                    break;
                case MeasurementMethodType.Oclock:
                case MeasurementMethodType.SmartSpin:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(currentMethod), currentMethod, "Unsupported measurement method");
            }
        }

        public void ClearAccuracy(MeasurementMethodType method, bool isLive = false)
        {
            Accuracy = GetAccuracy(method, isLive);
            ResolveBubbleLevelMode(Accuracy, isLive);
        }

        /// <summary>
        /// Only Oclock (turned by hand to fixed angles) gets the tight 3° accuracy; every other method is 35° when live,
        /// otherwise 360°, which disables target proximity.
        /// </summary>
        public float GetAccuracy(MeasurementMethodType method, bool isLive)
        {
            return method switch
            {
                MeasurementMethodType.Oclock => ACCURACY,
                _ => isLive ? LIVE_ACCURACY : ACCURACY_DISABLED
            };
        }

    }
}

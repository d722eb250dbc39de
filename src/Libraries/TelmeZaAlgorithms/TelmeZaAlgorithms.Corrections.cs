using System;
using Models;

namespace Libraries.TelmeZaAlgorithms
{
    /// <summary>
    /// Foot corrections. Feet are indexed S feet first, then M feet, each machine from left to
    /// right along the shaft axis: S back foot … S front foot, M front foot … M back foot. A
    /// machine's dimensions are (coupling to first foot, [first to middle foot], first to last
    /// foot). A foot's correction is its position relative to the reference line through the two
    /// locked feet (positive = too high / too far to 3 o'clock), i.e. the amount to move it back;
    /// locked feet read 0. Without two valid locked feet, or without S feet, the S machine is the
    /// reference.
    /// </summary>
    public static partial class TelmeZaAlgorithms
    {
        private const double MIN_FEET_SPAN = 1e-9;

        public static FootCorrections[] CalculateAllFeetCorrections(MeasurementResult result, EquipmentParameters equipment)
        {
            double[] positions = GetFeetPositions(equipment, out int countS);
            (double Angle, double Offset) vertical = (result.VerticalFissure / equipment.Coupling, result.VerticalOffset);
            (double Angle, double Offset) horizontal = (result.HorizontalFissure / equipment.Coupling, result.HorizontalOffset);

            (double Angle, double Offset) referenceV = GetReferenceLine(positions, countS, equipment.Locked, vertical);
            (double Angle, double Offset) referenceH = GetReferenceLine(positions, countS, equipment.Locked, horizontal);

            var corrections = new FootCorrections[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                corrections[i] = new FootCorrections
                {
                    Vertical = FootHeight(i, countS, positions[i], vertical, referenceV),
                    Horizontal = FootHeight(i, countS, positions[i], horizontal, referenceH)
                };
            }

            return corrections;
        }

        /// <summary>
        /// The M front (left) and back (right) feet relative to the S machine.
        /// </summary>
        [Obsolete("Doesn't work with BaseBound feature. Use CalculateAllFeetCorrections instead")]
        public static FeetCorrections CalculateFeetCorrections(MeasurementResult result, EquipmentParameters equipment)
        {
            double[] m = equipment.Dimensions.Item2;
            double front = m[0];
            double back = m[0] + m[m.Length - 1];
            double verticalAngle = result.VerticalFissure / equipment.Coupling;
            double horizontalAngle = result.HorizontalFissure / equipment.Coupling;

            return new FeetCorrections
            {
                VerticalLeft = result.VerticalOffset + verticalAngle * front,
                VerticalRight = result.VerticalOffset + verticalAngle * back,
                HorizontalLeft = result.HorizontalOffset + horizontalAngle * front,
                HorizontalRight = result.HorizontalOffset + horizontalAngle * back
            };
        }

        /// <summary>
        /// The position of each machine relative to the reference line through the locked feet,
        /// as results scaled to the tolerance: Item1 for M (and the spacer), Item2 for S, which is
        /// non-zero only when a locked foot is on M.
        /// </summary>
        public static (MeasurementResult M, MeasurementResult S) CalculateMachineViewResult(
            MeasurementResult result,
            EquipmentParameters equipment,
            Tolerance tolerance)
        {
            double[] positions = GetFeetPositions(equipment, out int countS);
            (double Angle, double Offset) vertical = (result.VerticalFissure / equipment.Coupling, result.VerticalOffset);
            (double Angle, double Offset) horizontal = (result.HorizontalFissure / equipment.Coupling, result.HorizontalOffset);

            (double Angle, double Offset) referenceV = GetReferenceLine(positions, countS, equipment.Locked, vertical);
            (double Angle, double Offset) referenceH = GetReferenceLine(positions, countS, equipment.Locked, horizontal);

            MeasurementResult machineM = CreateResult(
                vertical.Offset - referenceV.Offset,
                (vertical.Angle - referenceV.Angle) * equipment.Coupling,
                horizontal.Offset - referenceH.Offset,
                (horizontal.Angle - referenceH.Angle) * equipment.Coupling,
                equipment);
            MeasurementResult machineS = CreateResult(
                -referenceV.Offset,
                -referenceV.Angle * equipment.Coupling,
                -referenceH.Offset,
                -referenceH.Angle * equipment.Coupling,
                equipment);

            return (MeasurementResult.NormalizeBasedTolerance(machineM, tolerance),
                MeasurementResult.NormalizeBasedTolerance(machineS, tolerance));
        }

        /// <summary>
        /// The result the feet describe once each foot has been moved by its virtual shift, so
        /// that its correction becomes current − shift (the value the virtual alignment fields
        /// show). The inverse of <see cref="CalculateAllFeetCorrections"/>: the M line comes from
        /// the M front and back feet, the S line from the S feet, and the result is their
        /// difference. Shifts missing for a foot count as 0.
        /// </summary>
        public static VLResult<MeasurementResult, Failure> InvertMeasurementResultFromFeetCorrectionsOriginal(
            FootCorrections[] currentCorrections,
            FootCorrections[] virtualShifts,
            EquipmentParameters equipment)
        {
            double[] positions = GetFeetPositions(equipment, out int countS);
            int countM = positions.Length - countS;

            if (currentCorrections == null || currentCorrections.Length != positions.Length)
            {
                return new Failure(nameof(InvertMeasurementResultFromFeetCorrectionsOriginal),
                    "The corrections do not match the feet of the machines.", FailureType.Warning);
            }

            if (countM < 2 || Math.Abs(positions[positions.Length - 1] - positions[countS]) < MIN_FEET_SPAN)
            {
                return new Failure(nameof(InvertMeasurementResultFromFeetCorrectionsOriginal),
                    "The distance between the feet of M is unknown.", FailureType.Warning);
            }

            var vertical = new double[positions.Length];
            var horizontal = new double[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                FootCorrections shift = virtualShifts != null && i < virtualShifts.Length ? virtualShifts[i] : default;
                vertical[i] = currentCorrections[i].Vertical - shift.Vertical;
                horizontal[i] = currentCorrections[i].Horizontal - shift.Horizontal;
            }

            (double Angle, double Offset) lineV = MachineLineDifference(positions, countS, vertical);
            (double Angle, double Offset) lineH = MachineLineDifference(positions, countS, horizontal);

            return CreateResult(
                lineV.Offset,
                lineV.Angle * equipment.Coupling,
                lineH.Offset,
                lineH.Angle * equipment.Coupling,
                equipment);
        }

        /// <summary>
        /// The lift of a loosened foot from the spread of the laser readings (mm) of the unit on
        /// that machine. The machine is taken to pivot on its back foot, so the unit moves by
        /// lift · (unit to back foot) / (first to last foot).
        /// </summary>
        public static double CalculateSoftFootCorrection(
            double laserDisplacementMillimeters,
            EquipmentParameters equipment,
            MachineType lockedMachine)
        {
            double[] shaft = equipment.Dimensions.Item1;
            double[] feet = lockedMachine == MachineType.M ? equipment.Dimensions.Item2 : equipment.Dimensions.Item3;

            if (feet == null || feet.Length < 2)
                return laserDisplacementMillimeters;

            double betweenFeet = feet[feet.Length - 1];
            double unitPosition = lockedMachine == MachineType.M ? shaft[1] : shaft[1] - shaft[0];
            double pivotPosition = lockedMachine == MachineType.M ? feet[0] + betweenFeet : -(feet[0] + betweenFeet);
            double lever = Math.Abs(pivotPosition - unitPosition);

            if (betweenFeet <= 0 || lever <= 0)
                return laserDisplacementMillimeters;

            return laserDisplacementMillimeters * betweenFeet / lever;
        }

        /// <summary>
        /// Axis positions of all feet in index order; S positions are negative.
        /// </summary>
        private static double[] GetFeetPositions(EquipmentParameters equipment, out int countS)
        {
            double[] m = equipment.Dimensions.Item2 ?? Array.Empty<double>();
            double[] s = equipment.Dimensions.Item3 ?? Array.Empty<double>();
            countS = s.Length;

            var positions = new double[s.Length + m.Length];
            for (int i = 0; i < s.Length; i++)
            {
                // S runs from its back foot to its front foot.
                positions[s.Length - 1 - i] = -MachineFootDistance(s, i);
            }

            for (int i = 0; i < m.Length; i++)
            {
                positions[s.Length + i] = MachineFootDistance(m, i);
            }

            return positions;
        }

        /// <summary>
        /// Distance from the coupling to the machine's i-th foot, counted from the coupling side.
        /// </summary>
        private static double MachineFootDistance(double[] dimensions, int i) =>
            i == 0 ? dimensions[0] : dimensions[0] + dimensions[i];

        /// <summary>
        /// The reference line (angle, offset at the coupling) in the frame of the S machine.
        /// </summary>
        private static (double Angle, double Offset) GetReferenceLine(
            double[] positions,
            int countS,
            (int? Moves, int? Rigidity) locked,
            (double Angle, double Offset) machineM)
        {
            if (countS == 0
                || locked.Item1 is not int first || locked.Item2 is not int second
                || first == second
                || first < 0 || second < 0 || first >= positions.Length || second >= positions.Length)
            {
                return (0, 0);
            }

            bool firstOnM = first >= countS;
            bool secondOnM = second >= countS;

            if (firstOnM && secondOnM)
                return machineM;

            if (!firstOnM && !secondOnM)
                return (0, 0);

            double x1 = positions[first];
            double x2 = positions[second];
            if (Math.Abs(x2 - x1) < MIN_FEET_SPAN)
                return (0, 0);

            double y1 = firstOnM ? machineM.Offset + machineM.Angle * x1 : 0;
            double y2 = secondOnM ? machineM.Offset + machineM.Angle * x2 : 0;
            double angle = (y2 - y1) / (x2 - x1);

            return (angle, y1 - angle * x1);
        }

        private static double FootHeight(
            int index,
            int countS,
            double position,
            (double Angle, double Offset) machineM,
            (double Angle, double Offset) reference)
        {
            double machine = index >= countS ? machineM.Offset + machineM.Angle * position : 0;
            return machine - (reference.Offset + reference.Angle * position);
        }

        /// <summary>
        /// The M feet line minus the S feet line. An S machine without a usable span contributes
        /// the mean of its values and no angle.
        /// </summary>
        private static (double Angle, double Offset) MachineLineDifference(double[] positions, int countS, double[] values)
        {
            (double Angle, double Offset) lineM = LineThrough(positions[countS], values[countS],
                positions[positions.Length - 1], values[positions.Length - 1]);

            (double Angle, double Offset) lineS = (0, 0);
            if (countS >= 2 && Math.Abs(positions[countS - 1] - positions[0]) >= MIN_FEET_SPAN)
            {
                lineS = LineThrough(positions[0], values[0], positions[countS - 1], values[countS - 1]);
            }
            else if (countS > 0)
            {
                double sum = 0;
                for (int i = 0; i < countS; i++)
                    sum += values[i];
                lineS = (0, sum / countS);
            }

            return (lineM.Angle - lineS.Angle, lineM.Offset - lineS.Offset);
        }

        private static (double Angle, double Offset) LineThrough(double x1, double y1, double x2, double y2)
        {
            double angle = (y2 - y1) / (x2 - x1);
            return (angle, y1 - angle * x1);
        }
    }
}

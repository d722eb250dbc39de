/*
 * Shared small measurement types: four enums, one of them a bit-flag set, and two plain correction
 * structs.
 */
namespace Libraries.TelmeZaAlgorithms
{
    public enum ClockPositions
    {
        Twelve,
        Three,
        Six,
        Nine
    }

    /// <summary>
    /// Marked Obsolete with a message that points to using FootCorrections arrays instead of this
    /// four-field struct.
    /// </summary>
    [System.Obsolete("Doesn't work with BaseBound feature. Use FootCorrections[] type instead")]
    public struct FeetCorrections
    {
        public double VerticalLeft;
        public double VerticalRight;
        public double HorizontalLeft;
        public double HorizontalRight;
    }

    public struct FootCorrections
    {
        public double Vertical;
        public double Horizontal;
    }

    /// <summary>
    /// Each issue has its own bit, so issues combine. For example, NoMeasurements |
    /// PositionInstability equals 5, and None (0) means no bits are set.
    /// </summary>
    [System.Flags]
    public enum LiveAlignmentPositionIssue
    {
        None = 0,
        NoMeasurements = 1 << 0,
        UnitAngleDeviation = 1 << 1,
        PositionInstability = 1 << 2
    }

    public enum RMSEStatus
    {
        SigmaX1,
        SigmaX2,
        SigmaX3
    }
    public enum Units
    {
        Mm,
        Inch
    }
}

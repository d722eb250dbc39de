namespace Models
{
    /// <summary>
    /// Serializable enum with explicit values. MeasurementMethodType below jumps from 4 to 99, so
    /// its values are not contiguous.
    /// </summary>
    [System.Serializable]
    public enum MeasurementCalculationState
    {
        Unknown = 0,
        Actual = 1,
        Stale = 2,
        RawDataMissing = 3,
        RecalculationFailed = 4
    }

    public enum MeasurementMethodType
    {
        Oclock = 0,
        SmartAngle = 1,
        SmartPoints = 2,
        SmartSpin = 3,
        SmartSector = 4,
        LiveAlignment = 99
    }
}

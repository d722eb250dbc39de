/*
 * Serializable holder of string entries, one per named error case, each defaulting to an empty
 * string so a missing entry reads as "" rather than null. The class only stores values; nothing
 * here raises or checks errors.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Errors
    {
        public string ConnectionLostMsg = "";
        public string WrongUnitsDataMsg = "";
        public string NotEnoughUnitsDistance = "";
        public string RejectedMeasurementQuality = "";
        public string IncompleteFilteredMeasurementPair = "";
        public string InsufficientMeasurementConvergence = "";
        public string NotEnoughValidMeasurementPoints = "";
        public string InvalidSineFitInput = "";
        public string IllConditionedSineFit = "";
        public string InvalidSineFitResult = "";
        public string InvalidOclockMeasurements = "";
        public string InvalidCalculatedMeasurementResult = "";
    }
}

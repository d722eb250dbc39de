/*
 * Plain set of numeric settings. A default instance has every number at zero and the flag set to
 * false.
 */
namespace Models
{
    public struct RMSEParams
    {
        public double SigmaMultiplier;
        public int SigmaPrecisionDigits;
        public int MaxIterations;
        public int MinPointsForRMSE;
        public bool CorrectVauesWithDistance;
        public int SmallSampleMaxPoints;
    }
}

/*
 * Plain data holder for three plane coefficients, a 2D residual grid and two summary floats.
 */
namespace APP.Geometry.Models
{
    public sealed class FlatnessResult
    {
        public float PlaneA;
        public float PlaneB;
        public float PlaneC;
        public float[,] Residuals;
        public float FlatnessT;
        public float Max;
    }
}

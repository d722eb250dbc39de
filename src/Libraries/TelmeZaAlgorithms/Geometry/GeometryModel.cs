/*
 * Two plain coefficient holders: LineFit has A and C, and PlaneFit has A, B and C.
 */
namespace Libraries.TelmeZaAlgorithms.Geometry
{
    public struct LineFit
    {
        public double A;
        public double C;
    }

    public struct PlaneFit
    {
        public double A;
        public double B;
        public double C;
    }
}

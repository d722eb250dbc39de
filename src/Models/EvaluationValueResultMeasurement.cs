/*
 * Three levels numbered 0 to 2. The default value is Excellent.
 */
namespace Models
{
    public enum EvaluationValueResultMeasurement
    {
        Excellent,
        Acceptable,
        Bad
    }
}

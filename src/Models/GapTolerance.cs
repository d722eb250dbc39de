/*
 * Four levels numbered 0 to 3. None comes last, so the default value is Excellent.
 */
namespace Models
{
    public enum GapTolerance
    {
        Excellent,
        Acceptable,
        Bad,
        None
    }
}

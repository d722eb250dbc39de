/*
 * Two severity values with explicit numbers. Error is 0 and therefore the default.
 */
namespace Libraries
{
    public enum FailureType
    {
        Error = 0,
        Warning = 1
    };
}

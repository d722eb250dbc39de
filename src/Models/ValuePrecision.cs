/*
 * Precision levels whose values 1 to 3 match their names. There is no member for zero, so the
 * default value has no name.
 */
namespace Models
{
    public enum ValuePrecision
    {
        One = 1,
        Two = 2,
        Three = 3
    }
}

/*
 * Two measuring kinds. Plates is 0 and therefore the default value.
 */
namespace Models
{
    public enum MeasuringType
    {
        Plates,
        AdjustableSupport
    }
}

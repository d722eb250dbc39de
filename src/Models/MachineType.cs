/*
 * Two machine values with explicit numbers. M is 0 and therefore the default.
 */
namespace Models
{
    public enum MachineType
    {
        M = 0,
        S = 1
    }
}

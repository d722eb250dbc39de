/*
 * Two coupling kinds with explicit values 0 and 1. Standard is the default value.
 */
namespace Models
{
    public enum CouplingType
    {
        Standard = 0,
        SpacerShaft = 1
    }
}

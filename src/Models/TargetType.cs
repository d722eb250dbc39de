/*
 * Three targets. Main is 0, so an uninitialized field reads as Main.
 */
namespace Models
{
    public enum TargetType
    {
        Main,
        Opposite,
        None
    }
}

/*
 * Two modes. Normal is 0 and therefore the default value.
 */
namespace Models
{
    public enum ModelMode
    {
        Normal,
        Demo
    }
}

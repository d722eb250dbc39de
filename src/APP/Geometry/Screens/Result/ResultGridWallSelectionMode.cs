/*
 * Two selection modes. Auto is explicitly 0, so it is the default value.
 */
namespace APP.Geometry.Screens.Result
{
    public enum ResultGridWallSelectionMode
    {
        Auto = 0,
        Manual
    }
}

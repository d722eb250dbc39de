/*
 * Two wall sides, with Min explicitly 0 and Max 1. Min is the default value.
 */
namespace APP.Geometry.Screens.Result
{
    public enum ResultGridWallSide
    {
        Min = 0,
        Max
    }
}

/*
 * Two visualizer kinds. HeightColumn is 0, so it is the default value.
 */
namespace APP.Geometry.Screens.Result
{
    public enum ResultVisualizerType
    {
        HeightColumn = 0,
        SurfaceChart
    }
}

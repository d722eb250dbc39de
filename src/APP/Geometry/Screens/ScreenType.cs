namespace APP.Geometry.Screens
{
    /// <summary>
    /// Home is -1 so that Setup starts at zero and the rest follow in screen order.
    /// </summary>
    public enum ScreenType
    {
        Home = -1,
        Setup,
        Dimensions,
        Measurement,
        Result,
        Report
    }
}

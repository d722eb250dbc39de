namespace APP.Geometry.Screens
{
    /// <summary>
    /// Home is -1 so that Setup starts at zero and the rest follow in screen order; None means no
    /// screen has been shown yet.
    /// </summary>
    public enum ScreenType
    {
        None = -2,
        Home = -1,
        Setup,
        Dimensions,
        Measurement,
        Result,
        Report
    }
}

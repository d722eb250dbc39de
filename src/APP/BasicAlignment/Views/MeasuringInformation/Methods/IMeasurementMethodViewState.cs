namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
    /// <summary>
    /// What a method view captures before it is rebuilt and applies again afterwards; each view
    /// keeps its own private state class.
    /// </summary>
    public interface IMeasurementMethodViewState
    {
    }
}

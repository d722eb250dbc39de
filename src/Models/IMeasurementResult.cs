/*
 * Generic contract with six read-write T properties, two of which are spacer-shaft variants.
 */
namespace Models
{
    public interface IMeasurementResult<T>
    {
        T VerticalOffset { get; set; }
        T HorizontalOffset { get; set; }

        T VerticalFissure { get; set; }
        T HorizontalFissure { get; set; }
        T VerticalFissureSpacerShaft { get; set; }
        T HorizontalFissureSpacerShaft { get; set; }
    }
}

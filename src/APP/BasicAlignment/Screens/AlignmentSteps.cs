/*
 * Lists the alignment workflow steps from setup to live.
 */
namespace APP.BasicAlignment.Screens
{
    public enum AlignmentSteps
    {
        SETUP,
        SOFTFOOT,
        MEASURE,
        RESULTS,
        LIVE
    }
}

/*
 * Lists the two languages offered for calibration localization.
 */
namespace APP.Calibration.Localization
{
    public enum CalibrationLanguage
    {
        English,
        Chinese
    }
}

/*
 * Eight named values spaced 45 apart from 0 to 315, so casting one to int gives its number.
 */
namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
    public enum SectorsPositions
    {
        N =   0,
        NE =  45,
        E =   90,
        SE =  135,
        S =   180,
        SW =  225,
        W =   270,
        NW =  315
    }
}

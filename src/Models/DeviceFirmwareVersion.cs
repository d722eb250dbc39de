/*
 * Numbered firmware levels. Values 2 and 3 have no name, so casting them gives an unnamed value.
 */
namespace Models
{
    public enum DeviceFirmwareVersion
    {
        Unknown = 0,
        Demo = 1,
        Basic4 = 4,
        Basic5 = 5,
        Advanced = 6
    }
}

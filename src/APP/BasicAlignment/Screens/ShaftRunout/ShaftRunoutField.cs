/*
 * Names the six shaft runout fields; Count gives their number for sizing.
 */
namespace APP.BasicAlignment.Screens.ShaftRunout
{
    public enum ShaftRunoutField
    {
        STop,
        SCardan,
        SBottom,
        MTop,
        MCardan,
        MBottom,
        Count
    }
}

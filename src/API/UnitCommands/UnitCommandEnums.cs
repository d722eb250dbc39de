/*
 * Declares byte-sized values for unit commands: angle filter levels, LCD screen types and
 * tolerance marks, plus the unit's LEDs.
 */
namespace API.UnitCommands
{
    public enum AngleFilterLevelInner : byte
    {
        ODR4 = 0,
        ODR10 = 1,
        ODR20 = 2,
        ODR45 = 3,
        ODR100 = 4,
        ODR200 = 5,
        ODR400 = 6,
        ODR800 = 7,
        NONE = 255
    }

    public enum LCDScreenType : byte
    {
        Info,
        Result,
        Charts,
        None = 99
    }

    public enum LCDTolerance : byte
    {
        Good,
        Normal,
        Bad
    }

    public enum UnitLED
    {
        Red,
        Green
    }
}

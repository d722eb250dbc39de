using System;

namespace Libraries
{
    /// <summary>
    /// Local wall-clock time through a cached time zone, so the zone lookup happens once
    /// (WarmUp at start-up) instead of on the first screen that shows a time.
    /// </summary>
    public static class LocalTime
    {
        private static TimeZoneInfo _zone;

        private static TimeZoneInfo Zone => _zone ??= TimeZoneInfo.Local;

        public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone);

        public static void WarmUp()
        {
            _ = Zone;
        }

        public static DateTime FromUnixTimeSeconds(long seconds)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime, Zone);
        }

        /// <summary>
        /// A UTC time is taken as is; any other kind is read as local time.
        /// </summary>
        public static long ToUnixTimeSeconds(DateTime time)
        {
            if (time.Kind == DateTimeKind.Utc)
                return new DateTimeOffset(time).ToUnixTimeSeconds();

            DateTime local = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            return new DateTimeOffset(local, Zone.GetUtcOffset(local)).ToUnixTimeSeconds();
        }
    }
}

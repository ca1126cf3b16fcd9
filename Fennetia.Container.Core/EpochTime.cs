/*
 * Converts between DateTime and whole seconds counted from the Unix epoch in UTC, and finds the
 * epoch value of the next midnight.
 */
using System;

namespace Fennetia.Container.Core
{
    public static class EpochTime
    {
        private static readonly DateTime BaseDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToEpoch(DateTime dateTime)
        {
            // The tick difference is rounded to the nearest second, so 1.5 seconds past the epoch
            // gives 2.
            return Convert.ToInt64((dateTime - BaseDate).TotalSeconds);
        }

        public static DateTime FromEpoch(long epochTime)
        {
            return BaseDate.AddSeconds(epochTime);
        }

        /// <summary>
        /// A value already at midnight is returned as it is; 10:30 on a day maps to 00:00 of the
        /// following day.
        /// </summary>
        public static long NextMidnight(this DateTime dateTime)
        {
            if (dateTime.TimeOfDay.Ticks == 0)
            {
                return ToEpoch(dateTime);
            }

            return ToEpoch(dateTime.Date.AddDays(1));
        }
    }
}

/*
 * Builds a DateTime from the sim's day-of-week number and seconds of day, anchored to the current
 * local week.
 */
namespace Utilities
{
    using System;

    /// <summary>
    /// Utility methods for handling time-related operations.
    /// </summary>
    public static class TimeUtilities
    {
        public static DateTime GetSimZuluDateTime(CommonData commonData)
        {
            // DayOfWeek counts Sunday as 0, so this is this week's Sunday at midnight.
            DateTime startOfWeek = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
            DateTime zulu = startOfWeek.AddDays(commonData.PlayerData.simDayOfWeekNum);

            return zulu.AddSeconds(commonData.PlayerData.simZuluSecondsOfDay);
        }
    }
}

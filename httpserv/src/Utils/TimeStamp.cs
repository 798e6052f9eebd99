/*
 * Formats a time as an HTTP date from fixed English name tables, so the thread culture cannot
 * change the result.
 */
using System;
using System.Globalization;

namespace httpserv.Utils
{
    public class TimeStamp
    {
        static string[] weekDays = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        static string[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        public static string Get(DateTime t)
        {
            // Month runs from 1 to 12, hence the -1 index. DayOfWeek counts from Sunday as 0,
            // which matches the order of weekDays.
            return weekDays[(int)t.DayOfWeek] + ", " + t.ToString("dd ", CultureInfo.InvariantCulture) + months[t.Month - 1] + t.ToString(" yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT";
        }
    }
}

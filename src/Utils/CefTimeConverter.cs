using System;

namespace CEFBrowserProcess.Utils
{
    internal static class CefTimeConverter
    {
        private static readonly DateTime s_BaseTimeOrigin = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// CEF base time counts microseconds since 1601-01-01 UTC.
        /// </summary>
        public static long FromDateTimeToBaseTime(DateTime i_Time)
        {
            return (i_Time.ToUniversalTime() - s_BaseTimeOrigin).Ticks / 10;
        }
    }
}

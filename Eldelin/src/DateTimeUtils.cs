/*
 * Converts a DateTime to whole seconds since the Unix epoch, dropping any fraction.
 */
using System;

namespace Eldelin
{
    public static class DateTimeUtils
    {
        public static Int64 UtcToTimeT(this DateTime d)
        {
            var ts = (d - new DateTime(1970, 1, 1));
            return (Int64)ts.TotalSeconds;
        }
    }
}

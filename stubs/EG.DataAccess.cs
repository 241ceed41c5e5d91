// Stand-in for the host's value converters (namespace GARRETRA.EG.DataAccess), written from their
// callers in src/: dates count days from 1 Jan 1960, datetimes seconds from that midnight, times
// seconds from midnight.
using System;
using GARRETRA.Shared;

namespace GARRETRA.EG.DataAccess
{
    public static class DateTimeValuesConverter
    {
        public static double DotNetToGARRETRADate(DateTime value)
        {
            return UtilityFunctions.GetGARRETRADateFromDateTimeValue(value);
        }

        public static double DotNetToGARRETRADatetime(DateTime value)
        {
            return UtilityFunctions.GetGARRETRADateTimeFromDateTimeValue(value);
        }

        public static double DotNetToGARRETRATime(TimeSpan value)
        {
            return value.TotalSeconds;
        }
    }
}

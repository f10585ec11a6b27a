using System;

namespace DSVMWareInventory
{
    /// <summary>
    /// date and time as days since 1899-12-30
    /// </summary>
    static class TimeUtils
    {
        /// <summary>
        /// converts a date and time to days since 1899-12-30, the time of day as the fraction
        /// </summary>
        public static double DateTimeToFloat(DateTime dt)
        {
            return dt.ToOADate();
        }

        /// <summary>
        /// converts a time of day to a fraction of a day
        /// </summary>
        public static double EncodeTime(int hour, int minute, int second, int millisecond)
        {
            return new TimeSpan(0, hour, minute, second, millisecond).TotalDays;
        }
    }
}

using System;

namespace CommonLib
{
    public class CommUtil
    {
        /// <summary>
        /// Seconds from 1970-01-01 00:00 to the given time, as a time_t.
        /// </summary>
        public static uint ConvertSystemTimeToLocalTimeT(DateTime tTime)
        {
            return (uint)(tTime - DateTime.UnixEpoch).TotalSeconds;
        }
    }
}

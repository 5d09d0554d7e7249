// Stand-in for the maker's CVWebLibStandard library, which cannot be had here:
// only the members that the discussion back end uses.
using System;
using CvEntitiesMsg;

namespace CVWebLibStandard
{
    public class UserInfo
    {
        public UserEntity userEntity;
        public string fullName;
    }

    public static class Helpers
    {
        // Unix times are seconds since 1970-01-01 UTC.
        public static DateTime UnixTimeToDateTime(UInt64 unixTime)
        {
            return DateTime.UnixEpoch.AddSeconds(unixTime);
        }

        public static long DateTimeToUnixTime(DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }
    }
}

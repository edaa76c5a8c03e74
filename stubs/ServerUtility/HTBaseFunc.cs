// Replacement for the maker's ServerUtility library, which can't be had: small string and value helpers.
using System;

namespace ServerUtility
{
    public static class HTBaseFunc
    {
        /// <summary>
        /// Replaces every occurrence of oldValue
        /// </summary>
        public static string ReplaceStrAll(string str, string oldValue, string newValue)
        {
            return str.Replace(oldValue, newValue);
        }

        /// <summary>
        /// "." or "" mean this machine, 127.0.0.1; any other address comes back as it is
        /// </summary>
        public static string DealLocalIP(string address)
        {
            return address == "." || address == "" ? "127.0.0.1" : address;
        }

        public static DateTime NullToDateTime(object value)
        {
            return Convert.ToDateTime(value);
        }

        /// <summary>
        /// "" for null
        /// </summary>
        public static string NullToStr(object value)
        {
            return Convert.ToString(value);
        }
    }
}

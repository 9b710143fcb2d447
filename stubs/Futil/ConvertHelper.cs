// Stand-in for the maker's Futil library (not published): string conversions with fixed fallbacks.
using System;

namespace Futil
{
    public static class ConvertHelper
    {
        /// <summary>The int, or 0 when the text is not one.</summary>
        public static int stringToInt(this string s)
        {
            int i;
            return int.TryParse(s, out i) ? i : 0;
        }

        /// <summary>The int, or 0 when the text is not one.</summary>
        public static int ConvertToInt(string s)
        {
            return stringToInt(s);
        }

        /// <summary>The int, or int.MinValue (meaning "unset") when the text is not one.</summary>
        public static int ConvertToIntWithMinValue(string s)
        {
            int i;
            return int.TryParse(s, out i) ? i : int.MinValue;
        }

        /// <summary>The date, or DateTime.MinValue (written as NULL) when the text is not one.</summary>
        public static DateTime stringToDateTime(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, out d) ? d : DateTime.MinValue;
        }

        /// <summary>A database date formatted; "" for null or DBNull.</summary>
        public static string getDbValueToShortDate(object v, string format)
        {
            return v.ToDateString(format);
        }
    }
}

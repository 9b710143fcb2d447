// Stand-in for the maker's Futil library (not published): input checks.
using System;
using System.Text.RegularExpressions;

namespace Futil
{
    public static class ValidateHelper
    {
        /// <summary>Optional sign, digits, optional decimals ("25.50", "-3").</summary>
        public static bool IsNumber(string s)
        {
            return !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"^[+-]?\d+(\.\d+)?$");
        }

        public static bool IsDate(string s)
        {
            DateTime d;
            return !string.IsNullOrEmpty(s) && DateTime.TryParse(s, out d);
        }

        public static bool IsInt(string s)
        {
            int i;
            return !string.IsNullOrEmpty(s) && int.TryParse(s, out i);
        }

        /// <summary>Every character is a CJK ideograph.</summary>
        public static bool CheckStringChinese(string s)
        {
            return !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"^[\u4e00-\u9fa5]+$");
        }
    }
}

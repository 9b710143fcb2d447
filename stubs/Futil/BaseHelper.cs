// Stand-in for the maker's Futil library (not published): HTML text and weekdays.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

namespace Futil
{
    public static class BaseHelper
    {
        static readonly string[] WeekNames = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };

        /// <summary>The text of an HTML fragment: tags stripped, entities decoded; null gives "".</summary>
        public static string GetHtmlText(string html)
        {
            return string.Join(" ", HtmlToLines(html)).Trim();
        }

        /// <summary>"星期一" .. "星期日".</summary>
        public static string CaculateWeekDay(DateTime d)
        {
            return WeekNames[(int)d.DayOfWeek];
        }

        /// <summary>Weekday number as in the reminder settings: Monday 1 .. Sunday 7.</summary>
        public static int CaculateWeekDayINT(DateTime d)
        {
            return d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;
        }

        /// <summary>The text of an HTML document, one entry per block (p, div, li, heading, row...) or br.</summary>
        internal static List<string> HtmlToLines(string html)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(html)) return lines;
            string s = Regex.Replace(html, @"<!--.*?-->|<(head|script|style)\b[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ");
            s = Regex.Replace(s, @"<br\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</?(p|div|h[1-6]|li|ul|ol|tr|table|blockquote|pre|section|article|header|footer|title|hr)\b[^>]*>", "\u0001", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", "");
            s = HttpUtility.HtmlDecode(s).Replace('\u00a0', ' ');
            s = Regex.Replace(s, @"[ \n]*\u0001[\u0001 \n]*", "\n");
            s = Regex.Replace(s, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", "");
            foreach (string line in s.Split('\n')) lines.Add(line.Trim());
            while (lines.Count > 0 && lines[0] == "") lines.RemoveAt(0);
            while (lines.Count > 0 && lines[lines.Count - 1] == "") lines.RemoveAt(lines.Count - 1);
            return lines;
        }
    }
}

// Stand-in for the maker's Futil library (not published): Chinese lunar date text.
using System;
using System.Globalization;

namespace Futil
{
    public static class CnCanlendar_nongli
    {
        static readonly ChineseLunisolarCalendar Calendar = new ChineseLunisolarCalendar();
        const string Stems = "甲乙丙丁戊己庚辛壬癸";
        const string Branches = "子丑寅卯辰巳午未申酉戌亥";
        static readonly string[] Months = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
        static readonly string[] Days = { "初", "十", "廿", "三" };
        const string Digits = "一二三四五六七八九十";

        /// <summary>Lunar date such as "庚子年闰四月初五"; "" outside the calendar's range (1901-2100).</summary>
        public static string GetChineseDateTime(DateTime d)
        {
            if (d < Calendar.MinSupportedDateTime || d > Calendar.MaxSupportedDateTime) return "";
            int year = Calendar.GetYear(d), month = Calendar.GetMonth(d), day = Calendar.GetDayOfMonth(d);
            int leap = Calendar.GetLeapMonth(year);
            bool isLeap = leap > 0 && month == leap;
            if (leap > 0 && month >= leap) month--;
            int cycle = Calendar.GetSexagenaryYear(d);
            string text = "" + Stems[Calendar.GetCelestialStem(cycle) - 1] + Branches[Calendar.GetTerrestrialBranch(cycle) - 1] + "年";
            text += (isLeap ? "闰" : "") + Months[month - 1] + "月";
            if (day == 10) return text + "初十";
            if (day == 20) return text + "二十";
            if (day == 30) return text + "三十";
            return text + Days[day / 10] + Digits[(day - 1) % 10];
        }
    }
}

// Stand-in for the maker's Futil library (not published): lenient conversions of database and request values.
using System;

namespace Futil
{
    public static class ConvertExt
    {
        /// <summary>The value as int; null, DBNull or anything unparsable gives -1.</summary>
        public static int ToInt(this object o)
        {
            if (o == null || o == DBNull.Value) return -1;
            try { return Convert.ToInt32(o); }
            catch (Exception) { return -1; }
        }

        /// <summary>The value as long; null, DBNull or anything unparsable gives -1.</summary>
        public static long ToLong(this object o)
        {
            if (o == null || o == DBNull.Value) return -1;
            try { return Convert.ToInt64(o); }
            catch (Exception) { return -1; }
        }

        /// <summary>The DateTime, or the value parsed; null or unparsable gives DateTime.MinValue.</summary>
        public static DateTime ToDateTime(this object o)
        {
            if (o == null || o == DBNull.Value) return DateTime.MinValue;
            if (o is DateTime) return (DateTime)o;
            DateTime d;
            return DateTime.TryParse(o.ToString(), out d) ? d : DateTime.MinValue;
        }

        public static string ToDateString(this DateTime d, string format)
        {
            return d.ToString(format);
        }

        /// <summary>Formatted date; null gives "".</summary>
        public static string ToDateString(this DateTime? d, string format)
        {
            return d.HasValue ? d.Value.ToString(format) : "";
        }

        /// <summary>Formatted date; null, DBNull or unparsable gives "".</summary>
        public static string ToDateString(this object o, string format)
        {
            if (o == null || o == DBNull.Value) return "";
            if (o is DateTime) return ((DateTime)o).ToString(format);
            DateTime d;
            return DateTime.TryParse(o.ToString(), out d) ? d.ToString(format) : "";
        }
    }
}

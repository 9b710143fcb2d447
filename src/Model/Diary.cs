/*
 * Maps one diary entry: weather and mood codes, sharing, owner, lunar date and weekday kept as
 * text, content, attachment group, its own GUID, the day it is for, and timestamps.
 */
using System;

namespace Model
{
    /// <summary>Diary entry (table diary).</summary>
    public class Diary
    {
        public int ID { get; set; }
        public int? WEATHER { get; set; }
        public int? MOOD { get; set; }
        public int? AUTHTYPE { get; set; }
        public int? ISDEFAULTAUTH { get; set; }
        public int? USERID { get; set; }
        public string LUNARDATE { get; set; }
        public string WEEK { get; set; }
        public string CONTENT { get; set; }
        public string CONTENT2 { get; set; }
        public string AFFIXGUID { get; set; }
        public string DIAGUID { get; set; }
        public DateTime? DATE { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

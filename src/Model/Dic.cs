/*
 * Maps one category row: its parent, type, numeric code, status, order, star and system flags,
 * owner and name.
 */
using System;

namespace Model
{
    /// <summary>Category / dictionary row (table dic).</summary>
    public class Dic
    {
        public int ID { get; set; }
        /// <summary>
        /// The parent's ID, not its DICCODE; ChartBIZ.TwoLevelKeys resolves parents this way.
        /// </summary>
        public int? PID { get; set; }
        public int? DICTYPEID { get; set; }
        public int? DICCODE { get; set; }
        public int? DICSTATUS { get; set; }
        public int? DICORDER { get; set; }
        public int? ISSTAR { get; set; }
        public int? ISSYS { get; set; }
        public int? USERID { get; set; }
        public string DICTYPEGUID { get; set; }
        public string DICNAME { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

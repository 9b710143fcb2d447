/*
 * Holds one access-log row: which user opened which URL of which module, from which IP and
 * referring page, and when.
 */
using System;

namespace Model
{
    /// <summary>Access log record (table accesslog).</summary>
    public class Accesslog
    {
        public int ID { get; set; }
        public int? USERID { get; set; }
        public int? FROMSS { get; set; }
        public string URL { get; set; }
        public string MODULE { get; set; }
        public string IP { get; set; }
        public string REFER_URL { get; set; }
        public DateTime? ACCESSTIME { get; set; }
    }
}

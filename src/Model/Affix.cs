/*
 * Maps one uploaded file: its record and module number, its owner, the AFFIXGUID that the owning
 * records also carry, and its stored, original and thumbnail names.
 */
using System;

namespace Model
{
    /// <summary>Attachment (table affix).</summary>
    public class Affix
    {
        public int ID { get; set; }
        public int? BIZID { get; set; }
        public int? AFFIXTYPE { get; set; }
        public int? USERID { get; set; }
        public string AFFIXGUID { get; set; }
        public string CURNAME { get; set; }
        public string ORINAME { get; set; }
        public string THUNAME { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

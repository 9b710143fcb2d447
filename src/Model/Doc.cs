/*
 * Maps one document: type, optional plan, star, sharing, owner, title, content, attachment group,
 * its own GUID and timestamps.
 */
using System;

namespace Model
{
    /// <summary>Document (table doc).</summary>
    public class Doc
    {
        public int ID { get; set; }
        public int? DOCTYPE { get; set; }
        public int? PLANID { get; set; }
        public int? STAR { get; set; }
        public int? AUTHTYPE { get; set; }
        public int? ISDEFAULTAUTH { get; set; }
        public int? USERID { get; set; }
        public string TITLE { get; set; }
        public string CONTENT { get; set; }
        public string CONTENT2 { get; set; }
        public string AFFIXGUID { get; set; }
        public string DOCGUID { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

/*
 * Maps one event: owner, sharing, category pair, star, optional plan, linked contacts and content.
 * ISTX, TXTYPE, TXREP, TXTIME and TXENDTIME describe its reminder.
 */
using System;

namespace Model
{
    /// <summary>Event with optional recurring reminder (table events).</summary>
    public class Events
    {
        public int ID { get; set; }
        public int? USERID { get; set; }
        public int? AUTHTYPE { get; set; }
        public int? ISDEFAULTAUTH { get; set; }
        public int? BIGTYPE { get; set; }
        public int? SMALLTYPE { get; set; }
        public int? STAR { get; set; }
        public int? PLANID { get; set; }
        public int? ISTX { get; set; }
        public int? TXTYPE { get; set; }
        public string EVEGUID { get; set; }
        public string PERSONIDS { get; set; }
        public string TXREP { get; set; }
        public string CONTENT { get; set; }
        public string CONTENT2 { get; set; }
        public string AFFIXGUID { get; set; }
        /// <summary>
        /// When the event happens; the reminder has its own start and end in TXTIME and TXENDTIME.
        /// </summary>
        public DateTime? WHENTIME { get; set; }
        public DateTime? TXTIME { get; set; }
        public DateTime? TXENDTIME { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

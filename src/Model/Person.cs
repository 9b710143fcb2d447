/*
 * Maps one contact: sex, type, status, star, owner, name, phone, email, user code, intro, its own
 * GUID, birthday and timestamps.
 */
using System;

namespace Model
{
    /// <summary>Contact (table person).</summary>
    public class Person
    {
        public int ID { get; set; }
        public int? SEX { get; set; }
        public int? PERSONTYPE { get; set; }
        public int? STATUS { get; set; }
        public int? STAR { get; set; }
        public int? USERID { get; set; }
        public string PERSONNAME { get; set; }
        public string PHONE { get; set; }
        public string EMAIL { get; set; }
        public string USERCODE { get; set; }
        public string INTRO { get; set; }
        public string PERGUID { get; set; }
        public DateTime? BIRTHDAY { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

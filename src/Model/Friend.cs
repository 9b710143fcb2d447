using System;

namespace Model
{
    /// <summary>Friend link (table friend); STATUS 0 pending, 1 accepted, 2 rejected.</summary>
    public class Friend
    {
        public int ID { get; set; }
        public int? USERID { get; set; }
        public int? FRIENDID { get; set; }
        public int? STATUS { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

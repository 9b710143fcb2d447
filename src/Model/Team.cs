using System;

namespace Model
{
    /// <summary>Team membership (table team); TEAMCODE is the team dic ID as text.</summary>
    public class Team
    {
        public int ID { get; set; }
        public int? PERSONID { get; set; }
        public int? STATUS { get; set; }
        public string TEAMCODE { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

/*
 * Maps one plan or sub-task: parent by ID and GUID, owner, status, priority, reminder flag, star,
 * work time, name, type, content, attachment group, planned and real start and end, and
 * timestamps.
 */
using System;

namespace Model
{
    /// <summary>Plan or sub-task (table plan).</summary>
    public class Plan
    {
        public int ID { get; set; }
        /// <summary>
        /// The parent plan's ID for a sub-task; PPLANGUID carries the parent's GUID.
        /// </summary>
        public int? PID { get; set; }
        public int? USERID { get; set; }
        public int? PLANSTATUS { get; set; }
        public int? PRIORIRY_CODE { get; set; }
        public int? ISTX { get; set; }
        public int? STAR { get; set; }
        public int? WORKTIME { get; set; }
        public string PLANGUID { get; set; }
        public string PPLANGUID { get; set; }
        public string PLANNAME { get; set; }
        public string PLANTYPE { get; set; }
        public string CONTENT { get; set; }
        public string CONTENT2 { get; set; }
        public string AFFIXGUID { get; set; }
        public DateTime? STARTTIME { get; set; }
        public DateTime? ENDTIME { get; set; }
        public DateTime? REALSTARTTIME { get; set; }
        public DateTime? REALENDTIME { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

/*
 * Builds a client copy of a Plan by copying each mapped column. It adds no properties of its own,
 * and PortalOBJ's planlist and tasklist hold this type.
 */
namespace Model
{
    /// <summary>A copy of a Plan as sent to the client.</summary>
    public class PlanEx : Plan
    {
        /// <summary>Copies every column of the given record.</summary>
        public PlanEx(Plan plan)
        {
            // A column added to Plan must also be copied here, or it stays unset on the copy.
            ID = plan.ID;
            PID = plan.PID;
            USERID = plan.USERID;
            PLANSTATUS = plan.PLANSTATUS;
            PRIORIRY_CODE = plan.PRIORIRY_CODE;
            ISTX = plan.ISTX;
            STAR = plan.STAR;
            WORKTIME = plan.WORKTIME;
            PLANGUID = plan.PLANGUID;
            PPLANGUID = plan.PPLANGUID;
            PLANNAME = plan.PLANNAME;
            PLANTYPE = plan.PLANTYPE;
            CONTENT = plan.CONTENT;
            CONTENT2 = plan.CONTENT2;
            AFFIXGUID = plan.AFFIXGUID;
            STARTTIME = plan.STARTTIME;
            ENDTIME = plan.ENDTIME;
            REALSTARTTIME = plan.REALSTARTTIME;
            REALENDTIME = plan.REALENDTIME;
            ADDTIME = plan.ADDTIME;
            EDITTIME = plan.EDITTIME;
        }
    }
}

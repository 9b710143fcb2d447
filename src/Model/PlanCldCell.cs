/*
 * Holds the plans shown in one day of the plan calendar.
 */
using System.Collections.Generic;

namespace Model
{
    /// <summary>One day of the plan calendar.</summary>
    public class PlanCldCell
    {
        public PlanCldCell()
        {
            // Starts empty, so plans can be added to a new cell without a null check.
            planCldCellDataList = new List<PlanCldCellData>();
        }

        public List<PlanCldCellData> planCldCellDataList { get; set; }
    }
}

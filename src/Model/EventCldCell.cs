/*
 * Holds the events of one calendar day; the list starts empty, so callers can add to it without a
 * null check.
 */
using System.Collections.Generic;

namespace Model
{
    /// <summary>One day of the event calendar.</summary>
    public class EventCldCell
    {
        public EventCldCell()
        {
            eventCldCellDataList = new List<EventCldCellData>();
        }

        public List<EventCldCellData> eventCldCellDataList { get; set; }
    }
}

namespace Model
{
    /// <summary>Plan counts of a list, read from SQL aliases.</summary>
    public class PlanCount
    {
        public int TodayTodoCount { get; set; }
        public int RecordCount { get; set; }
        public int NoStartCount { get; set; }
        public int GoingCount { get; set; }
        public int DoneCount { get; set; }
    }
}

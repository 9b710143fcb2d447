namespace Model
{
    /// <summary>One event shown in an event calendar day.</summary>
    public class EventCldCellData
    {
        public int ID { get; set; }
        public string TITLE { get; set; }
        public int STAR { get; set; }
        public int ISTX { get; set; }
        public bool ISSHOW { get; set; }
        public int ROWINDEX { get; set; }
    }
}

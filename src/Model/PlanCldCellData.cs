namespace Model
{
    /// <summary>One plan shown in a plan calendar day.</summary>
    public class PlanCldCellData
    {
        public int ID { get; set; }
        public string GUID { get; set; }
        public string PLANNAME { get; set; }
        public int STATUS { get; set; }
        public bool ISSHOW { get; set; }
        public int ROWINDEX { get; set; }
    }
}

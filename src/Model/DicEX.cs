namespace Model
{
    /// <summary>A category as sent to the client.</summary>
    public class DicEX
    {
        public int ID { get; set; }
        public long PID { get; set; }
        public string DICTYPECODE { get; set; }
        public string DICCODE { get; set; }
        public string DICNAME { get; set; }
    }
}

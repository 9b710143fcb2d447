namespace Model
{
    /// <summary>A name/value pair read from SQL aliases (e.g. the year lists).</summary>
    public class IKey
    {
        public int name { get; set; }
        public int value { get; set; }
    }
}

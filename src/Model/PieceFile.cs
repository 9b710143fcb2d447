namespace Model
{
    /// <summary>One piece of a chunked upload.</summary>
    public class PieceFile
    {
        public int Index { get; set; }
        public string FileName { get; set; }
    }
}

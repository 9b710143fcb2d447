namespace Model
{
    /// <summary>An uploaded file as reported to the client; ext includes the dot.</summary>
    public class FileURL
    {
        public int id { get; set; }
        public string currname { get; set; }
        public string origname { get; set; }
        public string thuname { get; set; }
        public string url { get; set; }
        public int isimg { get; set; }
        public string ext { get; set; }
        public int width { get; set; }
    }
}

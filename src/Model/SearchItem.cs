/*
 * Plain carrier for one search hit, whose AddTime is a string rather than a DateTime.
 */
namespace Model
{
    /// <summary>One search hit.</summary>
    public class SearchItem
    {
        public int ID { get; set; }
        public string Module { get; set; }
        public string Content { get; set; }
        public string AddTime { get; set; }
    }
}

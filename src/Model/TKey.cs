using System;

namespace Model
{
    /// <summary>An entry of the latest-changes list: text, record id, view page and time.</summary>
    public class TKey
    {
        public string name { get; set; }
        public string value { get; set; }
        public string type { get; set; }
        public DateTime? time { get; set; }
    }
}

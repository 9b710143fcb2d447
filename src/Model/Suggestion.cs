/*
 * Plain carrier for one feedback row, with a nullable ADDTIME that can be left without any time.
 */
using System;

namespace Model
{
    /// <summary>Feedback (table suggestion).</summary>
    public class Suggestion
    {
        public int ID { get; set; }
        public string USERNAME { get; set; }
        public string EMAIL { get; set; }
        public string CONTENT { get; set; }
        public DateTime? ADDTIME { get; set; }
    }
}

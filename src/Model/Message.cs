/*
 * Maps one message: type, status, related record, receiver, the users who added and last edited
 * it, text and timestamps.
 */
using System;

namespace Model
{
    /// <summary>Message to a user (table message).</summary>
    public class Message
    {
        public int ID { get; set; }
        public int? TYPE { get; set; }
        public int? STATUS { get; set; }
        public int? BIZID { get; set; }
        public int? RECEIVER_ID { get; set; }
        public int? ADDUSERID { get; set; }
        public int? EDITUSERID { get; set; }
        public string CONTENT { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

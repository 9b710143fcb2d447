/*
 * Plain carrier for one login token, whose USERID and ADDTIME are nullable and can stay unset.
 */
using System;

namespace Model
{
    /// <summary>Login token (table usertoken).</summary>
    public class UserToken
    {
        public int ID { get; set; }
        public int? USERID { get; set; }
        public string TOKEN { get; set; }
        public DateTime? ADDTIME { get; set; }
    }
}

/*
 * Plain carrier for one user account with no logic or checks of its own. ID is a non-null int,
 * while the int flags and every date are nullable and can be left unset. Login name, password,
 * email, token and the codes are plain strings.
 */
using System;

namespace Model
{
    /// <summary>User account (table users).</summary>
    public class Users
    {
        public int ID { get; set; }
        public int? USERTYPE { get; set; }
        public int? ISACTIVE { get; set; }
        public int? REGSOURCE { get; set; }
        public string LOGINNAME { get; set; }
        public string PASSWORD { get; set; }
        public string EMAIL { get; set; }
        public string USERNAME { get; set; }
        public string TOKEN { get; set; }
        public string USERGUID { get; set; }
        public string DIYCODE { get; set; }
        public string USERCODE { get; set; }
        public string EMAILTESTCODE { get; set; }
        public DateTime? EMAILTESTTIME { get; set; }
        public DateTime? BEFORELOGINTIME { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

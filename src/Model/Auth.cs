using System;

namespace Model
{
    /// <summary>Per-user grant on a record (table auth); USERID is the grantee, OPTYPE 1 read / 2 write.</summary>
    public class Auth
    {
        public int ID { get; set; }
        public int? MODELTYPE { get; set; }
        public int? DATAID { get; set; }
        public int? USERID { get; set; }
        public int? OPTYPE { get; set; }
        public DateTime? ADDTIME { get; set; }
    }
}

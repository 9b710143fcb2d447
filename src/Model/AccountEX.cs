/*
 * Wraps an Account for display. The constructor copies each mapped column one by one. The extra
 * properties hold category, book, contact, plan and owner names plus the current user's access,
 * and the caller fills them. A column added to Account must be copied here too, or it stays unset
 * on AccountEX.
 */
namespace Model
{
    /// <summary>An Account with display names and the current user's access (OPTYPE).</summary>
    public class AccountEX : Account
    {
        /// <summary>Copies every column of the given record.</summary>
        public AccountEX(Account account)
        {
            ID = account.ID;
            USERID = account.USERID;
            AUTHTYPE = account.AUTHTYPE;
            ISDEFAULTAUTH = account.ISDEFAULTAUTH;
            BIGTYPE = account.BIGTYPE;
            SMALLTYPE = account.SMALLTYPE;
            BOOKCODE = account.BOOKCODE;
            PLANID = account.PLANID;
            MONEY = account.MONEY;
            BALANCE = account.BALANCE;
            STAR = account.STAR;
            NOJRSZ = account.NOJRSZ;
            PERSONIDS = account.PERSONIDS;
            CONTENT = account.CONTENT;
            CONTENT2 = account.CONTENT2;
            AFFIXGUID = account.AFFIXGUID;
            ACCGUID = account.ACCGUID;
            WHENTIME = account.WHENTIME;
            ADDTIME = account.ADDTIME;
            EDITTIME = account.EDITTIME;
        }

        /// <summary>
        /// Set by the code that builds the list; the copy constructor leaves it and the properties
        /// below at their defaults.
        /// </summary>
        public int? BIGTYPEID { get; set; }
        public string BIGTYPETEXT { get; set; }
        public int? SMALLTYPEID { get; set; }
        public string SMALLTYPETEXT { get; set; }
        public int? BOOKID { get; set; }
        public string BOOKTEXT { get; set; }
        public string PERSONNAMES { get; set; }
        public string PLANNAME { get; set; }
        public string USERNAME { get; set; }
        /// <summary>
        /// The current user's access: 0 owner, 1 read, 2 write, -1 none.
        /// </summary>
        public int OPTYPE { get; set; }
    }
}

/*
 * Wraps an Events row for display. The copy constructor copies each mapped column, and the
 * parameterless one leaves everything at its default for callers that fill the object themselves.
 * The extra properties hold category, reminder-type, contact, plan and owner names plus the
 * current user's access. A column added to Events must be copied here too.
 */
namespace Model
{
    /// <summary>An Events with display names and the current user's access (OPTYPE).</summary>
    public class EventsEX : Events
    {
        /// <summary>
        /// Nothing is copied here; every property keeps its default until the caller sets it.
        /// </summary>
        public EventsEX()
        {
        }

        /// <summary>Copies every column of the given record.</summary>
        public EventsEX(Events events)
        {
            ID = events.ID;
            USERID = events.USERID;
            AUTHTYPE = events.AUTHTYPE;
            ISDEFAULTAUTH = events.ISDEFAULTAUTH;
            BIGTYPE = events.BIGTYPE;
            SMALLTYPE = events.SMALLTYPE;
            STAR = events.STAR;
            PLANID = events.PLANID;
            ISTX = events.ISTX;
            TXTYPE = events.TXTYPE;
            EVEGUID = events.EVEGUID;
            PERSONIDS = events.PERSONIDS;
            TXREP = events.TXREP;
            CONTENT = events.CONTENT;
            CONTENT2 = events.CONTENT2;
            AFFIXGUID = events.AFFIXGUID;
            WHENTIME = events.WHENTIME;
            TXTIME = events.TXTIME;
            TXENDTIME = events.TXENDTIME;
            ADDTIME = events.ADDTIME;
            EDITTIME = events.EDITTIME;
        }

        /// <summary>
        /// Set by the caller, never by the copy constructor.
        /// </summary>
        public int? BIGTYPEID { get; set; }
        public string BIGTYPETEXT { get; set; }
        public int? SMALLTYPEID { get; set; }
        public string SMALLTYPETEXT { get; set; }
        public int? TXTYPEID { get; set; }
        public string TXTYPETEXT { get; set; }
        public string PERSONNAMES { get; set; }
        public string PLANNAME { get; set; }
        public string USERNAME { get; set; }
        /// <summary>
        /// The current user's access: 0 owner, 1 read, 2 write, -1 none.
        /// </summary>
        public int OPTYPE { get; set; }
    }
}

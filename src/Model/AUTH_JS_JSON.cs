namespace Model
{
    /// <summary>One grantee of a shared record: user, name and access (1 read, 2 write).</summary>
    public class AUTH_JS_JSON
    {
        public int USERID { get; set; }
        public string USERNAME { get; set; }
        public int OPTYPE { get; set; }
    }
}

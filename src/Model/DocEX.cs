namespace Model
{
    /// <summary>A Doc with display names and the current user's access (OPTYPE).</summary>
    public class DocEX : Doc
    {
        /// <summary>Copies every column of the given record.</summary>
        public DocEX(Doc doc)
        {
            ID = doc.ID;
            DOCTYPE = doc.DOCTYPE;
            PLANID = doc.PLANID;
            STAR = doc.STAR;
            AUTHTYPE = doc.AUTHTYPE;
            ISDEFAULTAUTH = doc.ISDEFAULTAUTH;
            USERID = doc.USERID;
            TITLE = doc.TITLE;
            CONTENT = doc.CONTENT;
            CONTENT2 = doc.CONTENT2;
            AFFIXGUID = doc.AFFIXGUID;
            DOCGUID = doc.DOCGUID;
            ADDTIME = doc.ADDTIME;
            EDITTIME = doc.EDITTIME;
        }

        public string DOCTYPETEXT { get; set; }
        public string PLANNAME { get; set; }
        public string USERNAME { get; set; }
        public int OPTYPE { get; set; }
    }
}

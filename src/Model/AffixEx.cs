namespace Model
{
    /// <summary>An Affix with its module name and the ID of the owning record.</summary>
    public class AffixEx : Affix
    {
        /// <summary>Copies every column of the given record.</summary>
        public AffixEx(Affix affix)
        {
            ID = affix.ID;
            BIZID = affix.BIZID;
            AFFIXTYPE = affix.AFFIXTYPE;
            USERID = affix.USERID;
            AFFIXGUID = affix.AFFIXGUID;
            CURNAME = affix.CURNAME;
            ORINAME = affix.ORINAME;
            THUNAME = affix.THUNAME;
            ADDTIME = affix.ADDTIME;
            EDITTIME = affix.EDITTIME;
        }

        public string BIZNAME { get; set; }
        public int RecordID { get; set; }
    }
}

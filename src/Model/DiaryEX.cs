namespace Model
{
    /// <summary>A Diary with the owner's name and the current user's access (OPTYPE).</summary>
    public class DiaryEX : Diary
    {
        /// <summary>Copies every column of the given record.</summary>
        public DiaryEX(Diary diary)
        {
            ID = diary.ID;
            WEATHER = diary.WEATHER;
            MOOD = diary.MOOD;
            AUTHTYPE = diary.AUTHTYPE;
            ISDEFAULTAUTH = diary.ISDEFAULTAUTH;
            USERID = diary.USERID;
            LUNARDATE = diary.LUNARDATE;
            WEEK = diary.WEEK;
            CONTENT = diary.CONTENT;
            CONTENT2 = diary.CONTENT2;
            AFFIXGUID = diary.AFFIXGUID;
            DIAGUID = diary.DIAGUID;
            DATE = diary.DATE;
            ADDTIME = diary.ADDTIME;
            EDITTIME = diary.EDITTIME;
        }

        public string USERNAME { get; set; }
        public int OPTYPE { get; set; }
    }
}

/*
 * Extends Person with two display fields, filled from a given Person by copying fourteen of its
 * values.
 */
using Model;

namespace Business
{
    public class PersonEX : Person
    {
        /// <summary>
        /// The person argument is read directly, so it must not be null. A value not listed here is
        /// not copied. PERSONTYPETEXT and USERNAME stay null until a caller sets them.
        /// </summary>
        public PersonEX(Person person)
        {
            ID = person.ID;
            PERSONNAME = person.PERSONNAME;
            SEX = person.SEX;
            PHONE = person.PHONE;
            EMAIL = person.EMAIL;
            BIRTHDAY = person.BIRTHDAY;
            PERSONTYPE = person.PERSONTYPE;
            USERCODE = person.USERCODE;
            STATUS = person.STATUS;
            INTRO = person.INTRO;
            STAR = person.STAR;
            USERID = person.USERID;
            ADDTIME = person.ADDTIME;
            EDITTIME = person.EDITTIME;
        }
        /// <summary>
        /// 人员类型
        /// </summary>
        public string PERSONTYPETEXT { get; set; }
        /// <summary>
        /// 帐号用户名
        /// </summary>
        public string USERNAME { get; set; }

    }
}

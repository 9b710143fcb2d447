/*
 * Maps one money entry: owner, sharing, category pair, book, optional plan, amount, running
 * balance, linked contacts, notes, attachment group and timestamps.
 */
using System;

namespace Model
{
    /// <summary>Money entry in an account book (table account); MONEY and BALANCE in cents.</summary>
    public class Account
    {
        public int ID { get; set; }
        public int? USERID { get; set; }
        /// <summary>
        /// Holds an AuthType number (1 Self, 2 Publication, 3 Spec, 4 Partial).
        /// </summary>
        public int? AUTHTYPE { get; set; }
        public int? ISDEFAULTAUTH { get; set; }
        public int? BIGTYPE { get; set; }
        public int? SMALLTYPE { get; set; }
        public int? BOOKCODE { get; set; }
        public int? PLANID { get; set; }
        /// <summary>
        /// Whole cents, for example 12.50 is stored as 1250.
        /// </summary>
        public int? MONEY { get; set; }
        public int? BALANCE { get; set; }
        public int? STAR { get; set; }
        public int? NOJRSZ { get; set; }
        public string PERSONIDS { get; set; }
        public string CONTENT { get; set; }
        public string CONTENT2 { get; set; }
        public string AFFIXGUID { get; set; }
        public string ACCGUID { get; set; }
        public DateTime? WHENTIME { get; set; }
        public DateTime? ADDTIME { get; set; }
        public DateTime? EDITTIME { get; set; }
    }
}

using System.Collections.Generic;

namespace Model
{
    /// <summary>One page of money entries with the income/expense totals (cents).</summary>
    public class AccountData
    {
        public List<AccountEX> LIST { get; set; }
        public int INCOME { get; set; }
        public int EXPENSE { get; set; }
        public int NETINCOME { get; set; }
    }
}

using System.Collections.Generic;

namespace Model
{
    /// <summary>One month or year of the money report; amounts in cents.</summary>
    public class AccountReportRow
    {
        public string YearORMonth { get; set; }
        public int NetIncome { get; set; }
        public List<int> IncomeList { get; set; }
        public List<Dic> IncomeDicList { get; set; }
        public List<int> ExpenseList { get; set; }
        public List<Dic> ExpenseDicList { get; set; }
    }
}

/*
 * Gathers everything the dashboard shows in one object: registration and last-login info, recent
 * plans, tasks, events, money entries, documents and contacts, chart data, and totals.
 */
using System.Collections.Generic;

namespace Model
{
    /// <summary>Everything the dashboard shows.</summary>
    public class PortalOBJ
    {
        public int RegDays { get; set; }
        public string BeforeLoginTime { get; set; }
        public List<PlanEx> planlist { get; set; }
        public List<PlanEx> tasklist { get; set; }
        public List<Plan> starplanlist { get; set; }
        public List<Events> eventlist { get; set; }
        public List<Account> accountlist { get; set; }
        public List<Doc> doclist { get; set; }
        public List<Person> personlist { get; set; }
        public List<TKey> lastest_list { get; set; }
        /// <summary>
        /// The chart fields are JSON text, not objects, so the client must parse each one again.
        /// </summary>
        public string jh_legend_json { get; set; }
        public string jh_series_data_json { get; set; }
        /// <summary>
        /// The _code_json fields carry category codes that sit beside the names in the matching
        /// _json field.
        /// </summary>
        public string sj_legend_code_json { get; set; }
        public string sj_legend_json { get; set; }
        public string sj_series_data_json { get; set; }
        public string zc_legend_code_json { get; set; }
        public string zc_legend_json { get; set; }
        public string zc_series_data_json { get; set; }
        public string sl_x_data_json { get; set; }
        public string sl_series_data_json { get; set; }
        public string sjxl_x_code_json { get; set; }
        public string sjxl_x_data_json { get; set; }
        public string sjxl_series_data_json { get; set; }
        public string wd_x_code_json { get; set; }
        public string wd_x_data_json { get; set; }
        public string wd_series_data_json { get; set; }
        /// <summary>
        /// A character count, unlike PlanWorkTime and the money totals below, which are
        /// preformatted strings.
        /// </summary>
        public int DiaryCharNum { get; set; }
        public string PlanWorkTime { get; set; }
        /// <summary>
        /// Money totals are already text here, while Account keeps amounts as int cents.
        /// </summary>
        public string TodayIn { get; set; }
        public string TodayPay { get; set; }
        public string ThisMonthIn { get; set; }
        public string ThisMonthPay { get; set; }
        public string ThisYearIn { get; set; }
        public string ThisYearPay { get; set; }
        public string TotalIn { get; set; }
        public string TotalPay { get; set; }
        public string TotalBalance { get; set; }
        public int DocCharNum { get; set; }
        /// <summary>
        /// Count of messages shown on the dashboard.
        /// </summary>
        public int MsgCount { get; set; }
    }
}

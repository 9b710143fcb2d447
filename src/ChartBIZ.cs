/*
 * Turns a statistics query into '#'-joined JSON strings for the charts. FetchValues sums the value
 * column per key, and each Create method lines these sums up with the categories that DicBIZ
 * returns. Pie output keeps only categories that have data. Bar and two-level output keep every
 * listed category, with 0 for gaps, so the code, name and value arrays have the same length and
 * order. FetchValues and TwoLevelKeys both join parent code and code with '_', so the two keys
 * match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Model;
using Futil;

namespace Business
{
    /// <summary>
    /// 图表数据：统计 SQL 返回 name（分类编码）、value（数量或金额）及两级统计的 pname（上级分类编码），
    /// 按当前用户的分类（DicBIZ.FetchDicList）转成图表所用的 JSON 数组。
    /// </summary>
    public class ChartBIZ
    {
        /// <summary>
        /// Every chart query runs as raw SQL through this context on the connection string named
        /// fyydbconn.
        /// </summary>
        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");
        public DicBIZ _DicBIZ = new DicBIZ();

        /// <summary>饼图："编码#名称#{name,value}"，只含有数据的分类</summary>
        public string Create_Series_Data_JSON(string sql, string dictypeCode, string dicWhere, NHashtable param = null)
        {
            Dictionary<string, decimal> values = FetchValues(sql, param);
            // Codes are compared as text, so the SQL's name column must give the same text as
            // DICCODE (for example 12, not 012).
            List<Dic> dics = _DicBIZ.FetchDicList(dictypeCode, dicWhere).Where(d => values.ContainsKey(d.DICCODE.ToString())).ToList();
            // The values lookup here cannot miss, because the filter above kept only codes that
            // exist in values.
            return JsonHelper.SerializeObject(dics.Select(d => d.DICCODE)) + "#"
                + JsonHelper.SerializeObject(dics.Select(d => d.DICNAME)) + "#"
                + JsonHelper.SerializeObject(dics.Select(d => new { name = d.DICNAME, value = values[d.DICCODE.ToString()] }));
        }

        /// <summary>该类型全部分类的名称</summary>
        public string Create_Legend_JSON(string dictypeCode)
        {
            return JsonHelper.SerializeObject(_DicBIZ.FetchDicList(dictypeCode).Select(d => d.DICNAME));
        }

        /// <summary>柱图："编码#名称#数值"，该类型全部分类，无数据为 0</summary>
        public string Create_zSeries_Data_JSON(string sql, string dictypeCode)
        {
            // With no parameters, FetchValues uses an empty NHashtable.
            Dictionary<string, decimal> values = FetchValues(sql, null);
            List<Dic> dics = _DicBIZ.FetchDicList(dictypeCode);
            return JsonHelper.SerializeObject(dics.Select(d => d.DICCODE)) + "#"
                + JsonHelper.SerializeObject(dics.Select(d => d.DICNAME)) + "#"
                + JsonHelper.SerializeObject(dics.Select(d => ValueOf(values, d.DICCODE.ToString())));
        }

        /// <summary>两级分类（选中的分类）的编码对“上级编码_编码”</summary>
        public string Create_Legend_TowCode_JSON(string sql, string dictypeCode, string dicWhere)
        {
            return JsonHelper.SerializeObject(TwoLevelKeys(dictypeCode, dicWhere).Select(k => k.Key));
        }

        /// <summary>两级分类（选中的分类）的名称</summary>
        public string Create_Legend_JSON(string sql, string dictypeCode, string dicWhere)
        {
            return JsonHelper.SerializeObject(TwoLevelKeys(dictypeCode, dicWhere).Select(k => k.Value.DICNAME));
        }

        /// <summary>两级分类（选中的分类）的数值，无数据为 0</summary>
        public string Create_zSeries_Data_JSON(string sql, string dictypeCode, string dicWhere)
        {
            Dictionary<string, decimal> values = FetchValues(sql, null);
            return JsonHelper.SerializeObject(TwoLevelKeys(dictypeCode, dicWhere).Select(k => ValueOf(values, k.Key)));
        }

        /// <summary>选中的分类，各以“上级编码_编码”为键（子分类的 PID 是上级分类的 ID）</summary>
        private List<KeyValuePair<string, Dic>> TwoLevelKeys(string dictypeCode, string dicWhere)
        {
            // The full list is read once so parents can be found by ID, even when dicWhere filters
            // them out of the selected list.
            List<Dic> all = _DicBIZ.FetchDicList(dictypeCode);
            return _DicBIZ.FetchDicList(dictypeCode, dicWhere).Select(d =>
            {
                Dic parent = all.FirstOrDefault(p => p.ID == d.PID);
                // A child with code 7 whose parent has code 3 gets key "3_7"; with no parent found
                // the key is "0_7".
                return new KeyValuePair<string, Dic>((parent == null ? 0 : parent.DICCODE) + "_" + d.DICCODE, d);
            }).ToList();
        }

        /// <summary>执行统计 SQL：键为 name（有 pname 时为“pname_name”），值为 value</summary>
        private Dictionary<string, decimal> FetchValues(string sql, NHashtable param)
        {
            DataTable dt = _Callano_DbContext.Object.FetchDataTable(sql, param ?? new NHashtable());
            Dictionary<string, decimal> values = new Dictionary<string, decimal>();
            foreach (DataRow row in dt.Rows)
            {
                // A pname column makes two-level keys, for example pname 3 and name 7 give "3_7";
                // without it the key is the name alone.
                string key = (dt.Columns.Contains("pname") ? row["pname"] + "_" : "") + row["name"];
                // Rows with the same key add up, for example (7, 10) and (7, 5) give 15; a DBNull
                // value counts as 0.
                values[key] = ValueOf(values, key) + (row["value"] == DBNull.Value ? 0 : Convert.ToDecimal(row["value"]));
            }
            return values;
        }

        private static decimal ValueOf(Dictionary<string, decimal> values, string key)
        {
            decimal v;
            // A key with no data reads as 0.
            return values.TryGetValue(key, out v) ? v : 0;
        }
    }
}

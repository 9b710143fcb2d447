// Stand-in for the maker's Futil library (not published): paging request, parameters and tree node.
using System.Collections;

namespace Futil
{
    /// <summary>Query parameters; keys are bound with or without a leading '@'.</summary>
    public class NHashtable : Hashtable
    {
        public void Add(string key, object value)
        {
            base[key.TrimStart('@')] = value;
        }
    }

    public class PagedQuery
    {
        public string IdField { get; set; } = "ID";
        public int PageSize { get; set; }
        public int PageIndex { get; set; } = 1;
        public string SortClause { get; set; }
        public string WhereClause { get; set; }
        public NHashtable ParamList { get; set; } = new NHashtable();
        /// <summary>Conditions of the example given to FetchPageList, so that FetchCount counts the same rows.</summary>
        public string ExampleClause { get; set; }
    }

    public class MyTreeNode
    {
        public int ID { get; set; }
        public int REALID { get; set; }
        public string NAME { get; set; }
        public int PID { get; set; }
        public int TYPE { get; set; }
        public string BAK { get; set; }
        public int BAK2 { get; set; }
    }
}

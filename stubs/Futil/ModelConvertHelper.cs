// Stand-in for the maker's Futil library (not published): DataTable rows to objects.
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Futil
{
    public static class ModelConvertHelper<T> where T : new()
    {
        /// <summary>One T per row; columns go to the same-named writable properties (any case), converted; DBNull is skipped.</summary>
        public static IList<T> ConvertToModel(DataTable dt)
        {
            var list = new List<T>();
            var props = new List<KeyValuePair<DataColumn, PropertyInfo>>();
            foreach (DataColumn col in dt.Columns)
            {
                var p = typeof(T).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p != null && p.CanWrite) props.Add(new KeyValuePair<DataColumn, PropertyInfo>(col, p));
            }
            foreach (DataRow row in dt.Rows)
            {
                var item = new T();
                foreach (var kv in props)
                {
                    object v = row[kv.Key];
                    if (v == DBNull.Value) continue;
                    Type t = Nullable.GetUnderlyingType(kv.Value.PropertyType) ?? kv.Value.PropertyType;
                    kv.Value.SetValue(item, t.IsInstanceOfType(v) ? v : Convert.ChangeType(v, t));
                }
                list.Add(item);
            }
            return list;
        }
    }
}

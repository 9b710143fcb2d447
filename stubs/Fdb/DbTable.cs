// Stand-in for the maker's Fdb data library (not published): one entity table over MySqlConnector.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Futil;

namespace Fdb
{
    /// <summary>
    /// Table typeof(T).Name, columns = T's properties. In examples null, int.MinValue,
    /// DateTime.MinValue and ID 0 are unset. New SQL takes every value as a parameter.
    /// </summary>
    public class DbTable<T> : DbBase where T : class, new()
    {
        private static readonly PropertyInfo[] Props = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToArray();
        private static readonly string Table = "`" + typeof(T).Name + "`";

        public DbTable(string connName) : base(connName)
        {
        }

        public T Fetch(int id)
        {
            var p = new Dictionary<string, object> { { "id", id } };
            return Map("select * from " + Table + " where `ID`=@id", p).FirstOrDefault();
        }

        /// <summary>Exact equality of the set properties; null when nothing is set or nothing matches.</summary>
        public T Fetch(T example)
        {
            var p = new Dictionary<string, object>();
            string where = Where(example, false, p, "");
            if (where == "") return null;
            return Map("select * from " + Table + " where " + where + " limit 1", p).FirstOrDefault();
        }

        public T Fetch(string sql)
        {
            return Map(sql, null).FirstOrDefault();
        }

        public T Fetch(string sql, NHashtable p)
        {
            return Map(sql, p).FirstOrDefault();
        }

        public List<T> FetchList(string sql)
        {
            return Map(sql, null);
        }

        public List<T> FetchList(string sql, NHashtable p)
        {
            return Map(sql, p);
        }

        public List<T> FetchList(T example)
        {
            return FetchList(example, null);
        }

        /// <summary>Example (strings with '%' as one OR-ed LIKE group) AND-ed with the raw where.</summary>
        public List<T> FetchList(T example, string where)
        {
            var p = new Dictionary<string, object>();
            string w = And(Where(example, true, p, ""), where);
            return Map("select * from " + Table + (w == "" ? "" : " where " + w), p);
        }

        /// <summary>
        /// One page. q.WhereClause is left as it is; the example's conditions go to q.ExampleClause and
        /// their values into q.ParamList (keys "ex_" + column), so FetchCount(q) counts the same rows.
        /// </summary>
        public List<T> FetchPageList(T example, PagedQuery q)
        {
            if (q.ParamList == null) q.ParamList = new NHashtable();
            var p = new Dictionary<string, object>();
            q.ExampleClause = Where(example, true, p, "ex_");
            foreach (var kv in p) q.ParamList.Add(kv.Key, kv.Value);
            string w = And(q.ExampleClause, q.WhereClause);
            string sort = string.IsNullOrWhiteSpace(q.SortClause) ? (string.IsNullOrWhiteSpace(q.IdField) ? "ID" : q.IdField) : q.SortClause;
            string sql = "select * from " + Table + (w == "" ? "" : " where " + w) + " order by " + sort;
            if (q.PageSize > 0) sql += " limit " + (Math.Max(q.PageIndex, 1) - 1) * q.PageSize + "," + q.PageSize;
            return Map(sql, q.ParamList);
        }

        public int FetchCount(PagedQuery q)
        {
            string w = And(q.ExampleClause, q.WhereClause);
            return FetchCount("select count(*) from " + Table + (w == "" ? "" : " where " + w), q.ParamList);
        }

        /// <summary>Set properties only; ID left out when 0; ID = LAST_INSERT_ID().</summary>
        public ExecuteResult Insert(T entity)
        {
            var cols = new List<string>();
            var p = new Dictionary<string, object>();
            foreach (var prop in Props)
            {
                object v = prop.GetValue(entity);
                if (IsUnset(prop, v)) continue;
                cols.Add(prop.Name);
                p[prop.Name] = v;
            }
            string sql = "insert into " + Table + " (" + string.Join(",", cols.Select(c => "`" + c + "`")) + ") values ("
                + string.Join(",", cols.Select(c => "@" + c)) + ")";
            return Execute(sql, p, true);
        }

        /// <summary>By ID; non-null properties only; int.MinValue and DateTime.MinValue write NULL.</summary>
        public ExecuteResult Update(T entity)
        {
            var sets = new List<string>();
            var p = new Dictionary<string, object>();
            PropertyInfo idProp = null;
            foreach (var prop in Props)
            {
                if (IsId(prop)) { idProp = prop; continue; }
                object v = prop.GetValue(entity);
                if (v == null) continue;
                if ((v is int && (int)v == int.MinValue) || (v is DateTime && (DateTime)v == DateTime.MinValue)) v = null;
                sets.Add("`" + prop.Name + "`=@" + prop.Name);
                p[prop.Name] = v;
            }
            if (idProp == null) return new ExecuteResult { Success = false, ResultString = typeof(T).Name + " has no ID" };
            if (sets.Count == 0) return new ExecuteResult { Success = true, ResultString = "" };
            p["ex_id"] = idProp.GetValue(entity);
            return Execute("update " + Table + " set " + string.Join(",", sets) + " where `ID`=@ex_id", p, false);
        }

        public ExecuteResult Delete(int id)
        {
            var p = new Dictionary<string, object> { { "id", id } };
            return Execute("delete from " + Table + " where `ID`=@id", p, false);
        }

        /// <summary>Deletes the rows equal to the example's set properties; an empty example is refused.</summary>
        public ExecuteResult Delete(T example)
        {
            var p = new Dictionary<string, object>();
            string where = Where(example, false, p, "");
            if (where == "") return new ExecuteResult { Success = false, ResultString = "Delete: empty example" };
            return Execute("delete from " + Table + " where " + where, p, false);
        }

        private List<T> Map(string sql, System.Collections.IDictionary p)
        {
            return ModelConvertHelper<T>.ConvertToModel(Query(sql, p)).ToList();
        }

        /// <summary>
        /// Conditions of the example's set properties, AND-ed; with allowLike, strings holding '%'
        /// become LIKE conditions OR-ed as one group. Values go into p under prefix + column.
        /// </summary>
        private static string Where(T example, bool allowLike, Dictionary<string, object> p, string prefix)
        {
            var and = new List<string>();
            var like = new List<string>();
            foreach (var prop in Props)
            {
                object v = prop.GetValue(example);
                if (IsUnset(prop, v)) continue;
                string name = prefix + prop.Name;
                p[name] = v;
                if (allowLike && v is string && ((string)v).Contains("%")) like.Add("`" + prop.Name + "` like @" + name);
                else and.Add("`" + prop.Name + "`=@" + name);
            }
            if (like.Count > 0) and.Add("(" + string.Join(" or ", like) + ")");
            return string.Join(" and ", and);
        }

        private static string And(string a, string b)
        {
            bool hasA = !string.IsNullOrWhiteSpace(a), hasB = !string.IsNullOrWhiteSpace(b);
            if (hasA && hasB) return a + " and (" + b + ")";
            return hasA ? a : hasB ? "(" + b + ")" : "";
        }

        private static bool IsId(PropertyInfo prop)
        {
            return string.Equals(prop.Name, "ID", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUnset(PropertyInfo prop, object v)
        {
            if (v == null) return true;
            if (v is int) return (int)v == int.MinValue || ((int)v == 0 && IsId(prop));
            return v is DateTime && (DateTime)v == DateTime.MinValue;
        }
    }
}

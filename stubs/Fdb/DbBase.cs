// Stand-in for the maker's Fdb data library (not published): raw SQL over MySqlConnector.
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using Futil;
using MySqlConnector;

namespace Fdb
{
    /// <summary>
    /// Runs SQL on the connection string of the given name, one connection per command.
    /// Parameters come from a dictionary whose keys are bound as @key (a leading '@' is allowed).
    /// </summary>
    public class DbBase
    {
        private readonly string _connName;

        public DbBase(string connName)
        {
            _connName = connName;
        }

        public DataTable FetchDataTable(string sql)
        {
            return Query(sql, null);
        }

        public DataTable FetchDataTable(string sql, NHashtable p)
        {
            return Query(sql, p);
        }

        /// <summary>First column of the first row; DBNull and no row give null.</summary>
        public object FetchDataObject(string sql)
        {
            return Scalar(sql, null);
        }

        public int FetchCount(string sql, NHashtable p)
        {
            object o = Scalar(sql, p);
            return o == null ? 0 : Convert.ToInt32(o);
        }

        public ExecuteResult ExecuteSQLWithResult(string sql)
        {
            return Execute(sql, null, false);
        }

        protected DataTable Query(string sql, IDictionary p)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, p))
            using (var da = new MySqlDataAdapter(cmd))
            {
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        protected object Scalar(string sql, IDictionary p)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, p))
            {
                object o = cmd.ExecuteScalar();
                return o == DBNull.Value ? null : o;
            }
        }

        /// <summary>Success with ResultString "" (and ID = LAST_INSERT_ID() when asked), or the error text.</summary>
        protected ExecuteResult Execute(string sql, IDictionary p, bool insert)
        {
            var r = new ExecuteResult { ResultString = "" };
            try
            {
                using (var conn = Open())
                using (var cmd = Command(conn, sql, p))
                {
                    cmd.ExecuteNonQuery();
                    if (insert) r.ID = (int)cmd.LastInsertedId;
                }
                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.ResultString = ex.Message;
            }
            return r;
        }

        private MySqlConnection Open()
        {
            var cs = ConfigurationManager.ConnectionStrings[_connName];
            if (cs == null) throw new InvalidOperationException("No connection string named " + _connName);
            var conn = new MySqlConnection(cs.ConnectionString);
            conn.Open();
            return conn;
        }

        private static MySqlCommand Command(MySqlConnection conn, string sql, IDictionary p)
        {
            var cmd = new MySqlCommand(sql, conn);
            if (p != null)
            {
                foreach (DictionaryEntry e in p)
                {
                    string name = "@" + e.Key.ToString().TrimStart('@');
                    if (!cmd.Parameters.Contains(name)) cmd.Parameters.AddWithValue(name, e.Value ?? DBNull.Value);
                }
            }
            return cmd;
        }
    }
}

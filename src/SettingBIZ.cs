/*
 * Reads and replaces per-record access grants in the auth table, where a record is named by a
 * module number plus a data id. The check, the single fetch, the module list and the SQL fragment
 * only see the user that SessionBIZ.FetchCurrUser returns. The grantee listing, SaveAuth and
 * DelAuth cover every user's grant on the record.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Model;
using Futil;
using Newtonsoft.Json;

namespace Business
{
    /// <summary>
    /// 数据授权：记录（模块 1日记 2计划 3事件 4记账 5文档）对指定用户的读(1)、写(2)授权，存于表 auth。
    /// </summary>
    public class SettingBIZ
    {
        /// <summary>邮件设置，来自 Web.config 的 appSettings</summary>
        public static string EMTOKEN = ConfigurationManager.AppSettings["EMTOKEN"];
        public static string EMKEY = ConfigurationManager.AppSettings["EMKEY"];

        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");

        /// <summary>当前用户对该记录有读或写授权</summary>
        public bool IS_Data_Viewable(int module, int dataId)
        {
            Auth auth = FetchAuth(module, dataId);
            // Any OPTYPE other than R or W, or no grant row at all, gives false.
            return auth != null && (auth.OPTYPE == (int)OpType.R || auth.OPTYPE == (int)OpType.W);
        }

        /// <summary>当前用户对该记录的授权，没有则为 null</summary>
        public Auth FetchAuth(int module, int dataId)
        {
            // Needs a logged-in user: if FetchCurrUser returns null, reading its ID throws.
            return _Callano_DbContext.Auth.Fetch(new Auth { MODELTYPE = module, DATAID = dataId, USERID = SessionBIZ.FetchCurrUser().ID });
        }

        /// <summary>当前用户在该模块得到的全部授权</summary>
        public List<Auth> FetchAuthList(int module)
        {
            return _Callano_DbContext.Auth.FetchList(new Auth { MODELTYPE = module, USERID = SessionBIZ.FetchCurrUser().ID });
        }

        /// <summary>该记录的被授权人列表</summary>
        public List<AUTH_JS_JSON> Fetch_Auth_List(int module, int dataId)
        {
            NHashtable p = new NHashtable();
            p.Add("module", module);
            p.Add("dataid", dataId);
            string sql = "select a.USERID,u.USERNAME,a.OPTYPE from auth a left join users u on u.ID=a.USERID where a.MODELTYPE=@module and a.DATAID=@dataid order by a.ID";
            // The left join keeps grants whose user row is gone, and USERNAME is then null.
            return ModelConvertHelper<AUTH_JS_JSON>.ConvertToModel(_Callano_DbContext.Auth.FetchDataTable(sql, p)).ToList();
        }

        /// <summary>拼入列表查询“authtype=4 AND”之后的条件：记录已授权给当前用户</summary>
        public string BuildAuthWhere(int module)
        {
            // For module 2 and user 7 this gives " id in (select DATAID from auth where
            // MODELTYPE=2 and USERID=7)", so the listed table needs an id column.
            return " id in (select DATAID from auth where MODELTYPE=" + module + " and USERID=" + SessionBIZ.FetchCurrUser().ID + ")";
        }

        /// <summary>用提交的授权列表（JSON）替换该记录的授权</summary>
        public ExecuteResult SaveAuth(string authJson, int module, int dataId)
        {
            ExecuteResult er = DelAuth(module, dataId);
            // An empty list "[]" leaves the record with no grants. A JSON null gives a null list,
            // so the foreach throws after the old grants are already deleted.
            foreach (AUTH_JS_JSON a in JsonConvert.DeserializeObject<List<AUTH_JS_JSON>>(authJson))
            {
                // A failed delete skips every insert, and the first failed insert skips the rest.
                // That failure is what gets returned.
                if (!er.Success) break;
                er = _Callano_DbContext.Auth.Insert(new Auth { MODELTYPE = module, DATAID = dataId, USERID = a.USERID, OPTYPE = a.OPTYPE, ADDTIME = DateTime.Now });
            }
            return er;
        }

        /// <summary>删除该记录的全部授权</summary>
        public ExecuteResult DelAuth(int module, int dataId)
        {
            return _Callano_DbContext.Auth.Delete(new Auth { MODELTYPE = module, DATAID = dataId });
        }
    }
}

/*
 * Reads and edits user-owned category entries, stored as Dic rows grouped by a Dictype code, and
 * serves them as JSON over HTTP. The listing and lookup methods funnel into one SQL builder that
 * limits rows to the current session user's own entries plus shared system entries (ISSYS=1). The
 * handler methods (names ending in HND, plus the listing that takes an HttpContext) read request
 * fields, map a client-side type name to a Dictype code, and write a serialized Result. Ownership
 * checks compare each row's USERID with the session user before it is shown, edited or deleted.
 * CreateDefaultDic copies template rows with userid 0 to a new user.
 */
using Futil;
using Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Business
{
    /// <summary>
    /// Holds no state besides the database context, so each instance opens its own context, and
    /// every lookup goes back to the database with no caching.
    /// </summary>
    public class DicBIZ
    {
        /// <summary>
        /// The context is built from the connection name "fyydbconn" when the instance is created
        /// and is shared by every method below.
        /// </summary>
        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");

        /// <summary>
        /// Doubles each single quote so a code can sit inside a quoted SQL literal; for example
        /// O'Hara becomes O''Hara. Null passes through unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns null when no entry has that name; otherwise converts DICCODE to int, so a
        /// non-numeric code would throw here.
        /// </summary>
        public int? FetchDicVal(string dictypeCODE, string dicname)
        {
            Dic _Dic = FetchDic(dictypeCODE, dicname);
            if (_Dic == null)
                return null;
            return Convert.ToInt32(_Dic.DICCODE);
        }

        /// <summary>
        /// Filtering happens in memory on the current user's full list for the type, so the first
        /// match in dicorder order wins when names repeat.
        /// </summary>
        public Dic FetchDic(string dictypeCODE, string dicname)
        {
            return FetchDicList(dictypeCODE).Where(p => p.DICNAME == dicname).FirstOrDefault();
        }

        public Dic FetchDic(string dictypeCODE, int diccode)
        {
            return FetchDicList(dictypeCODE).Where(p => p.DICCODE == diccode).FirstOrDefault();
        }

        /// <summary>
        /// Matches both the code and the parent id, since the same code can appear under different
        /// parents.
        /// </summary>
        public Dic FetchDic(string dictypeCODE, int pid, int diccode)
        {
            return FetchDicList(dictypeCODE).Where(p => p.DICCODE == diccode && p.PID == pid).FirstOrDefault();
        }

        /// <summary>
        /// Unlike the other overloads, this one queries the database directly, taking the user id
        /// as an argument instead of reading the session, and returns a single row.
        /// </summary>
        public Dic FetchDic(int userid, string dictypeCODE, int pid, int diccode)
        {
            // The subquery uses limit 1, so only the first dictype with this code is used.
            string sql = @"select * from dic where dictypeid=(select id from dictype where dictype_code='" + EscapeSql(dictypeCODE) + "' limit 1)";
            sql += " and diccode=" + diccode + " and pid=" + pid;
            sql += " and (userid=" + userid + " or issys=1)";

            return _Callano_DbContext.Dic.Fetch(sql);
        }

        /// <summary>
        /// An empty where string makes FetchDicList add no extra condition, leaving only the type
        /// and user filters.
        /// </summary>
        public Dic FetchDic(int userid, string dictypeCODE, int diccode)
        {
            return FetchDicList(userid, dictypeCODE, string.Empty).Where(p => p.DICCODE == diccode).FirstOrDefault();
        }

        /// <summary>
        /// Reads the user id from the session, so it needs a logged-in request context.
        /// </summary>
        public List<Dic> FetchDicList(string dictypeCODE)
        {
            return FetchDicList(ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID), dictypeCODE, string.Empty);
        }

        /// <summary>
        /// Returns the lowest-dicorder row that meets the extra condition, or null when none does.
        /// </summary>
        public Dic FetchDicByWhere(string dictypeCODE, string where)
        {
            return FetchDicList(dictypeCODE, where).FirstOrDefault();
        }

        public List<Dic> FetchDicList(string dictypeCODE, string where)
        {
            return FetchDicList(ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID), dictypeCODE, where);
        }

        /// <summary>
        /// 查询分类信息
        /// </summary>
        public List<Dic> FetchDicList(int userid, string dictypeCODE, string where)
        {
            // Builds the query in three parts: type filter, optional caller condition, then user
            // filter and ordering. For example, code SZ, where "pid=0" and user 5 give:
            // ...dictype_code='SZ') and pid=0 and (userid=5 or issys=1) order by dicorder asc.
            string sql = @"select * from dic where dictypeid=(select id from dictype where dictype_code='" + EscapeSql(dictypeCODE) + "')";
            if (!string.IsNullOrEmpty(where))
                sql += " and ";

            // The where text is appended as it is, so callers must pass a valid SQL condition;
            // adding an empty string changes nothing.
            sql += where;
            // A user id of 0 leaves out the owner filter, so rows of every user are returned.
            if (userid == 0)
            {
                sql += " order by dicorder asc";
            }
            else
            {
                sql += " and (userid=" + userid + " or issys=1) order by dicorder asc";
            }

            return _Callano_DbContext.Dic.FetchList(sql);
        }

        /// <summary>
        /// 通过传入分类类型查询该类型可用的分类
        /// </summary>
        public List<DicEX> FetchDicEXList(string dictypeCODE)
        {
            List<DicEX> _DicEXList = new List<DicEX>();
            // The owner filter is applied again in memory. For a nonzero session id the query
            // already applied it, so this only changes the result when the session id converts to
            // 0.
            foreach (var dicitem in FetchDicList(dictypeCODE).Where(p => p.USERID == ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) || p.ISSYS == 1).ToList())
            {
                DicEX _DicEX = new DicEX();
                _DicEX.DICTYPECODE = dictypeCODE;
                // DICCODE is normalized through int and then to string, so a missing code is sent
                // as whatever ConvertExt.ToInt returns for it.
                _DicEX.DICCODE = ConvertExt.ToInt(dicitem.DICCODE).ToString();
                _DicEX.DICNAME = dicitem.DICNAME;
                _DicEX.ID = dicitem.ID;
                _DicEX.PID = ConvertExt.ToLong(dicitem.PID);
                _DicEXList.Add(_DicEX);
            }

            return _DicEXList;
        }

        /// <summary>
        /// 单个查询分类信息，查最顶端分类
        /// </summary>
        public List<Dic> FetchDicListByOne(Dic dic)
        {
            // Loads every TEAM entry owned by the given entry's user, and both walking up and
            // collecting down use only this list.
            List<Dic> teamDicList = _Callano_DbContext.Dic.FetchList("select * from dic where dictypeid=(select id from dictype where dictype_code='TEAM') and userid=" + dic.USERID);

            Dic topdic = dic;


            // Walks up the PID chain to the root. For example, with entry 9 (pid 4) and entry 4
            // (pid 0), topdic ends at 4.
            while (topdic != null && topdic.PID > 0)
            {
                topdic = teamDicList.Where(p => ConvertExt.ToInt(p.ID) == topdic.PID).FirstOrDefault();

                // If a parent id is missing from the list, the walk starts over from the original
                // entry, which then becomes the root of the subtree.
                if (topdic == null)
                {
                    topdic = dic;
                    break;
                }
            }

            return FetchDicListByOne(topdic, teamDicList);
        }

        /// <summary>
        /// 单个查询分类信息;递归查询具体分类下的项
        /// </summary>
        public List<Dic> FetchDicListByOne(Dic dic, List<Dic> all_diclist)
        {
            // The starting entry is included only when it is a root (PID 0). In the fallback case
            // above, the result holds only its descendants.
            List<Dic> _dicList = new List<Dic>();

            if (dic.PID == 0)
                _dicList.Add(dic);

            // Collects each direct child and then, recursively, that child's descendants, so the
            // result flattens the whole subtree.
            foreach (var item in all_diclist.Where(p => p.PID == ConvertExt.ToInt(dic.ID)).ToList())
            {
                _dicList.Add(item);

                foreach (var subdic in FetchDicListByOne(item, all_diclist))
                {
                    _dicList.Add(subdic);
                }
            }

            // Each recursion level sorts by DICORDER, so the final list is ordered by DICORDER
            // across all depths, not grouped by branch.
            return _dicList.OrderBy(p => p.DICORDER).ToList();
        }

        /// <summary>
        /// 查询分类列表
        /// </summary>
        public void FetchDicList(HttpContext context)
        {
            Result<Dic> result = new Result<Dic>();

            try
            {
                string name = context.Request["DICTYPE"];
                string keyword = context.Request["KEYWORD"];
                string showinbox = context.Request["SHOWINBOX"];

                //分类代码
                switch (name)
                {
                    case "plan":
                        name = "JHFL";
                        break;
                    case "events":
                        name = "SJ";
                        break;
                    case "accounts":
                        name = "SZ";
                        break;
                    case "account_book":
                        name = "ZBFL";
                        break;
                    case "doc":
                        name = "WJLX";
                        break;
                    case "affix":
                        name = "FJLX";
                        break;
                    case "person":
                        name = "RYFL";
                        break;
                    case "log":
                        name = "MKFL";
                        break;
                    case "team":
                        name = "TEAM";
                        break;
                    default:
                        // This return leaves before the JSON write at the end, so an unknown type
                        // gets no response body at all.
                        return;
                }

                if (name == "TEAM")
                {
                    // In inbox mode, TEAM roots of other users are listed only when a non-blank
                    // keyword is given; otherwise Data is not assigned.
                    if (showinbox == "true")
                    {
                        if (!string.IsNullOrEmpty(keyword) && keyword.Trim() != "")
                        {
                            string sql = "select * from dic where dictypeid=(select id from dictype where dictype_code='" + name + "')";
                            // The session id is inserted straight into the SQL, and pid=0 keeps
                            // only root entries.
                            sql += " and pid=0 and userid<>" + SessionBIZ.FetchCurrUser().ID + " order by dicorder asc";

                            result.Data = _Callano_DbContext.Dic.FetchList(sql);
                        }
                    }
                    else
                    {
                        result.Data = FetchDicList(name);
                    }
                }
                else
                {
                    result.Data = FetchDicList(name);
                }

                if (!string.IsNullOrEmpty(keyword) && result.Data != null)
                {
                    // IndexOf(string) is a case-sensitive substring match using the current
                    // culture; a null DICNAME here would throw and fall to the catch.
                    result.Data = result.Data.Where(p => p.DICNAME.IndexOf(keyword) > -1).ToList();

                    //左侧树过滤时，都置为一级节点
                    foreach (var item in result.Data)
                    {
                        // The PID change is made only on the returned objects and is never saved
                        // to the database.
                        item.PID = 0;
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // The full exception text, including the stack trace, goes back to the client in
                // ErrorString.
                result.ErrorString = ex.ToString();
            }

            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd"));
        }

        /// <summary>
        /// 添加或更新分类
        /// </summary>
        public void AddDicHND(HttpContext context)
        {
            // Kept apart from AddDic so other code can use the Result without writing a response.
            Result<int> result = AddDic(context);
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }

        public Result<int> AddDic(HttpContext context)
        {
            Result<int> result = new Result<int>();

            try
            {
                string id = context.Request["ID"];
                string pid = context.Request["PID"];
                string dicname = context.Request["FLMC"];
                string name = context.Request["DICTYPE"];
                string dicstar = context.Request["STAR"];
                string dicorder = context.Request["SORT"];

                if (string.IsNullOrEmpty(dicname))
                {
                    result.Success = false;
                    result.ErrorString = "请输入分类名称!";
                    return result;
                }

                // Rejects the request only when ID, PID and DICTYPE are all empty; any one of them
                // is enough to pass.
                if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(pid) && string.IsNullOrEmpty(name))
                {
                    result.Success = false;
                    result.ErrorString = "参数无效!";
                    return result;
                }

                if (!string.IsNullOrEmpty(dicorder))
                {
                    if (!ValidateHelper.IsInt(dicorder))
                    {
                        result.Success = false;
                        result.ErrorString = "排序号格式不对!";
                        return result;
                    }
                }

                // Stays at this placeholder when DICTYPE has no case below. Unlike the listing,
                // affix and log have no case here, so the Dictype lookup for a new entry uses the
                // placeholder.
                string dictypeCODE = "error!!!";

                //分类代码
                switch (name)
                {
                    case "plan":
                        dictypeCODE = "JHFL";
                        break;
                    case "events":
                        dictypeCODE = "SJ";
                        break;
                    case "accounts":
                        dictypeCODE = "SZ";
                        break;
                    case "account_book":
                        dictypeCODE = "ZBFL";
                        break;
                    case "doc":
                        dictypeCODE = "WJLX";
                        break;
                    case "person":
                        dictypeCODE = "RYFL";
                        break;
                    case "team":
                        dictypeCODE = "TEAM";
                        break;
                }

                Dic _Dic = new Dic();

                //修改更新情况
                if (!string.IsNullOrEmpty(id))
                {
                    // A non-numeric ID throws here and is reported through the catch block.
                    _Dic.ID = Convert.ToInt32(id);
                    // When editing, the stored row replaces the new object, so its DICTYPEID, PID,
                    // DICCODE and ADDTIME are kept and the PID from the request is ignored.
                    _Dic = _Callano_DbContext.Dic.Fetch(new Dic { ID = _Dic.ID });
                    if (_Dic == null)
                    {
                        result.Success = false;
                        result.ErrorString = "无此ID!";
                        return result;
                    }
                    // An entry owned by another user gives the same message as a missing one.
                    if (_Dic.USERID != SessionBIZ.FetchCurrUser().ID)
                    {
                        result.Success = false;
                        result.ErrorString = "无此ID!";
                        return result;
                    }
                }
                else
                {
                    Dictype _dictype = _Callano_DbContext.Dictype.Fetch(new Dictype { DICTYPE_CODE = dictypeCODE });
                    if (_dictype == null)
                    {
                        result.Success = false;
                        result.ErrorString = "分类不存在!";
                        return result;
                    }
                    // Only new entries get their type and parent from the request, and a missing
                    // PID makes the entry a root.
                    _Dic.DICTYPEGUID = _dictype.DICGUID;
                    _Dic.DICTYPEID = ConvertExt.ToInt(_dictype.ID);

                    if (!string.IsNullOrEmpty(pid))
                    {
                        _Dic.PID = Convert.ToInt32(pid);
                    }
                    else
                    {
                        _Dic.PID = 0;
                    }
                }
                _Dic.DICNAME = dicname;
                _Dic.DICSTATUS = 1;
                // Convert.ToInt32 turns a null STAR into 0, but a non-numeric value throws.
                _Dic.ISSTAR = Convert.ToInt32(dicstar);
                // Every save through this path marks the entry as user-owned (ISSYS 0) and active,
                // and assigns it to the session user.
                _Dic.ISSYS = 0;
                if (!string.IsNullOrEmpty(dicorder))
                {
                    // Without SORT, a new entry keeps the default DICORDER of a new Dic, and an
                    // edited one keeps its stored order.
                    _Dic.DICORDER = Convert.ToInt32(dicorder);
                }
                _Dic.USERID = ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                _Dic.ADDTIME = _Dic.ADDTIME ?? DateTime.Now;
                _Dic.EDITTIME = DateTime.Now;

                ExecuteResult executeResult = new ExecuteResult();
                if (_Dic.ID > 0)
                {
                    executeResult = _Callano_DbContext.Dic.Update(_Dic);
                }
                else
                {
                    // A new entry needs a second write: the insert returns the new id, which then
                    // becomes its DICCODE. For example, insert id 57 gives DICCODE 57.
                    executeResult = _Callano_DbContext.Dic.Insert(_Dic);
                    if (executeResult.Success)
                    {
                        _Dic.ID = executeResult.ID;
                        //默认序号
                        _Dic.DICCODE = ConvertExt.ToInt(_Dic.ID);
                        executeResult = _Callano_DbContext.Dic.Update(_Dic);
                    }
                }

                // On insert, Success reflects the second write (the DICCODE update), not the
                // insert alone.
                result.Success = executeResult.Success;
                result.ErrorString = executeResult.ResultString;
                if (executeResult.Success)
                {
                    if (dictypeCODE == "ZBFL")
                    {
                        // Keeps the ledger-type default flag consistent for this user. Unstarring
                        // one entry stars the entry named 默认账本, and starring one clears the flag
                        // on all the user's other entries of this type.
                        if (_Dic.ISSTAR == 0)
                        {
                            //默认账本恢复为默认
                            executeResult = _Callano_DbContext.Dic.ExecuteSQLWithResult("update Dic set ISSTAR=1 where dictypeid=" + _Dic.DICTYPEID + " and dicname='默认账本' and userid=" + ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID));
                        }
                        else
                        {
                            //其他账本都取消默认
                            executeResult = _Callano_DbContext.Dic.ExecuteSQLWithResult("update Dic set ISSTAR=0 where dictypeid=" + _Dic.DICTYPEID + " and id<>" + _Dic.ID + " and userid=" + ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID));
                        }
                    }

                    // The account-type flag update above replaces executeResult, but its outcome
                    // is not copied into result.
                    result.Data = new List<int>();
                    result.Data.Add(ConvertExt.ToInt(_Dic.ID));

                    // Sets the static _IsLoad flag on Fdb.Sqlite.fetchdic, and only after a
                    // successful save.
                    Fdb.Sqlite.fetchdic._IsLoad = true;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// 查看
        /// </summary>
        public void ViewDicHND(HttpContext context)
        {
            // Dates in the returned entry are formatted to the minute.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(FetchDic(context), "yyyy-MM-dd HH:mm"));
        }

        public Result<Dic> FetchDic(HttpContext context)
        {
            Result<Dic> result = new Result<Dic>();
            try
            {
                string id = context.Request["ID"];

                if (string.IsNullOrEmpty(id))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }

                // The id is parsed with ConvertHelper.stringToInt, not Convert.ToInt32 as in
                // AddDic.
                int dicid = ConvertHelper.stringToInt(id);
                Dic _Dic = _Callano_DbContext.Dic.Fetch(dicid);

                if (_Dic == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                // A row owned by another user gets the same not-found message as a missing row, so
                // callers cannot tell the two apart.
                if (_Dic.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }

                result.Success = true;
                result.Data = new List<Dic>();
                result.Data.Add(_Dic);

            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        public void DelDicHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(DelDic(context)));
        }

        public Result DelDic(HttpContext context)
        {
            Result result = new Result();
            try
            {
                string id = context.Request["ID"];

                if (string.IsNullOrEmpty(id))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }

                int dicid = ConvertHelper.stringToInt(id);
                Dic _Dic = _Callano_DbContext.Dic.Fetch(dicid);

                if (_Dic == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                if (_Dic.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }

                // The type is looked up from the row's own DICTYPEID, because the request carries
                // only the id.
                Dictype _dictype = _Callano_DbContext.Dictype.Fetch(ConvertExt.ToInt(_Dic.DICTYPEID));
                if (_dictype == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到dictype！";
                    return result;
                }

                if (_dictype.DICTYPE_CODE == "ZBFL")
                {
                    // An account-type entry cannot be deleted while any of the user's Account rows
                    // has a bookcode equal to its DICCODE. A null or empty count is treated as no
                    // rows.
                    object SQLcount = _Callano_DbContext.Account.FetchDataObject("select count(1) from Account where userid=" + ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) + " and bookcode=" + _Dic.DICCODE);
                    if (SQLcount != null && !string.IsNullOrEmpty(SQLcount.ToString()) && Convert.ToInt32(SQLcount.ToString()) > 0)
                    {
                        result.Success = false;
                        result.ErrorString = "该账本下有数据，无法删除！";
                        return result;
                    }
                }

                // Only the row with this id is deleted.
                ExecuteResult executeResult = _Callano_DbContext.Dic.Delete(dicid);
                result.Success = executeResult.Success;
                result.ErrorString = executeResult.ResultString;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        public ExecuteResult CreateDefaultDic(Users user)
        {
            ExecuteResult er = new ExecuteResult();
            // Templates are rows with userid 0 whose type has ISCUSTOM=1. Rows come in dicorder
            // order, so copies are inserted in that order.
            string sql = "select * from dic where dictypeid in (select id from dictype where ISCUSTOM=1) and userid=0 order by dicorder asc";
            List<Dic> _Dic_List = _Callano_DbContext.Dic.FetchList(sql);

            foreach (var dic in _Dic_List)
            {
                //找一级分类节点
                if (dic.PID == 0)
                {
                    //同时找到次级分类
                    List<Dic> child_Dic_List = _Dic_List.Where(p => p.PID == ConvertExt.ToInt(dic.ID)).ToList();

                    //布置默认的一级分类（除ISSYS）
                    if (dic.ISSYS == 0)
                    {
                        // The template object itself is changed and reused as the insert payload;
                        // after the insert its ID holds the new row's id, so the children get that
                        // id as their parent.
                        dic.ID = 0;
                        if (dic.DICNAME == "默认账本")
                        {
                            dic.ISSTAR = 1;
                        }
                        dic.USERID = ConvertExt.ToInt(user.ID);
                        dic.ADDTIME = DateTime.Now;
                        dic.EDITTIME = DateTime.Now;

                        er = _Callano_DbContext.Dic.Insert(dic);
                        if (!er.Success)
                        {
                            // Returns on the first failed insert, and rows inserted before it stay
                            // in place.
                            er.Success = false;
                            er.ResultString = "新建默认参数失败：" + er.ResultString;
                            return er;
                        }
                        dic.ID = er.ID;
                    }

                    // System roots (ISSYS 1) are not copied, but their children can still be.
                    // Those children then point at the template root's id, because dic.ID was not
                    // replaced.
                    if (user.REGSOURCE > 0 && dic.DICTYPEID == 3 && user.LOGINNAME != "test")
                        continue;

                    // Children are copied only for users with REGSOURCE above 0, and not for type
                    // id 3 unless the login name is test. For example, a user with REGSOURCE 0
                    // gets only the root entries.
                    if (user.REGSOURCE <= 0)
                        continue;

                    // Only direct children of roots are copied; deeper levels in the templates are
                    // not reached by this loop.
                    foreach (var child_dic in child_Dic_List)
                    {
                        child_dic.ID = 0;
                        child_dic.PID = ConvertExt.ToInt(dic.ID);
                        child_dic.USERID = ConvertExt.ToInt(user.ID);
                        child_dic.ADDTIME = DateTime.Now;
                        child_dic.EDITTIME = DateTime.Now;

                        er = _Callano_DbContext.Dic.Insert(child_dic);
                        if (!er.Success)
                        {
                            er.Success = false;
                            er.ResultString = "新建默认参数失败：" + er.ResultString;
                            return er;
                        }
                    }

                }
            }
            // Reached only when every insert succeeded, or when there were no templates at all.
            er.Success = true;
            return er;
        }

    }
}

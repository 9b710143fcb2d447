/*
 * Serves a per-user event log over HTTP: listing, per-day calendar cells, viewing, saving,
 * soft-deleting, and Excel import and export. Each handler reads values from HttpContext.Request
 * and filters rows through the shared _Callano_DbContext, using either raw SQL or a probe Events
 * object. It adds dictionary names from DicBIZ and permission levels from SettingBIZ, then writes
 * a JSON Result through HttpHelper.ResponseJsonWrite. FetchEvents, AddEvent, DelEvents and
 * ImportEvents return their Result, and thin HND wrappers serialize it. Queries are scoped to the
 * session user from SessionBIZ.FetchCurrUser, and the listings, calendar, year list and export
 * leave out rows with bigtype<=0, which is the state DelEvents puts an event into. Every
 * SettingBIZ call here passes the constant 3 together with the event ID.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Model;
using Futil;
using System.Data;
using System.Linq;

namespace Business
{
    /// <summary>
    /// Each EventBIZ builds its own database context and helper BIZ objects in field initializers,
    /// so _PageSize and the other fields belong to one instance and are not shared between
    /// instances.
    /// </summary>
    public class EventBIZ
    {
        /// <summary>
        /// Every query and update in this class goes through this one context, which is bound to
        /// the connection name "fyydbconn".
        /// </summary>
        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");
        public DicBIZ _DicBIZ = new DicBIZ();
        public DocBIZ _DocBIZ = new DocBIZ();
        public SettingBIZ _SettingBIZ = new SettingBIZ();

        /// <summary>
        /// Rows per page for the paged lists. FetchXiangXianEventList sets this field to 10 on this
        /// instance, so later list calls on the same object also page by 10.
        /// </summary>
        public int _PageSize = 20;

        //获取事件年
        public void FetchEventYear(HttpContext context)
        {
            Result<IKey> result = new Result<IKey>();
            try
            {
                // The constant 0 fills the name column so each row maps onto IKey. Only years of
                // the session user's events with bigtype>0 are returned, newest first, one row per
                // year.
                string sql = "select distinct 0 name,year(whentime) value from events where bigtype>0 and userid=" + SessionBIZ.FetchCurrUser().ID + " order by value desc";
                DataTable dt = _Callano_DbContext.Events.FetchDataTable(sql);
                // ModelConvertHelper maps the DataTable columns name and value onto IKey
                // properties; an empty table gives an empty list and still reports Success.
                List<IKey> _list = ModelConvertHelper<IKey>.ConvertToModel(dt).ToList();
                result.Data = _list;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // The client receives the full exception text, stack trace included, in
                // ErrorString.
                result.ErrorString = ex.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// Returns whatever Events.Fetch yields for a probe that has only EVEGUID set. Unlike
        /// FetchEvents, this method checks no ownership or authorization.
        /// </summary>
        public Model.Events FetchEventByGUID(string guid)
        {
            Events search = new Events();
            search.EVEGUID = guid;
            return _Callano_DbContext.Events.Fetch(search);
        }

        //查看事件
        public void ViewEventsHND(HttpContext context)
        {
            // Dates in the JSON are written to minute precision ("yyyy-MM-dd HH:mm").
            Result<EventsEX> eventresult = FetchEvents(context);
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(eventresult, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// Loads one event for display and decides the caller's access level. When it succeeds,
        /// Data always holds two entries: index 0 is the event with resolved type names, and index
        /// 1 is eventEx, which carries default type values only on the default-authorization path
        /// and is blank otherwise. MSG carries the event's authorization list as JSON. Reserve
        /// carries the access level that the client acts on. Every early return sets Success to
        /// false, except the missing-template case.
        /// </summary>
        public Result<EventsEX> FetchEvents(HttpContext context)
        {
            Result<EventsEX> result = new Result<EventsEX>();
            Events search = new Events();
            EventsEX eventEx = new EventsEX();
            string ID = context.Request["ID"];
            string Guid = context.Request["GUID"];
            string isDefaultAuth = context.Request["RAED_DEFAULT_AUTH"];
            string type = context.Request["TYPE"];
            Model.Dic Dic = null;
            List<AUTH_JS_JSON> auth_jsons;
            try
            {
                result.Reserve = "0";//reserve为0表示操作有权限，为1表示操作无权限，仅有只读权限！
                // Any value other than "1" loads a specific event by ID or GUID and checks access.
                // The value "1" takes the else branch, which loads the caller's
                // default-authorization template event instead.
                if (isDefaultAuth != "1")//取默认授权
                {
                    if (string.IsNullOrEmpty(ID) && string.IsNullOrEmpty(Guid))
                    {
                        result.Success = false;
                        result.ErrorString = "缺少参数！";
                        return result;
                    }

                    // When both ID and GUID are supplied, ID wins and GUID is ignored.
                    if (!string.IsNullOrEmpty(ID))
                    {
                        int _id = ConvertHelper.stringToInt(ID);
                        search = _Callano_DbContext.Events.Fetch(_id);
                    }
                    else
                    {
                        search.EVEGUID = Guid;
                        search = _Callano_DbContext.Events.Fetch(search);
                        
                    }
                    // Events.Fetch returns null for an unknown key, and this branch turns that
                    // into a "not found" result rather than an exception.
                    if (search == null)
                    {
                        result.Success = false;
                        result.ErrorString = "未找到！";
                        return result;
                    }
                    // The owner skips every check below, so Reserve stays "0" and the TYPE
                    // restriction does not apply.
                    if (search.USERID == SessionBIZ.FetchCurrUser().ID)
                    {
                        //当前操作人为创建人时全操作
                    }
                    else
                    {
                        // An event marked Self is hidden completely from everyone except its
                        // owner.
                        if (search.AUTHTYPE == (int)AuthType.Self)
                        {
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                        else if (search.AUTHTYPE == (int)AuthType.Publication)
                        {
                            // Publication gives Reserve "1" and Spec gives "2". FetchEventList
                            // maps the same two types to OpType.R and OpType.W.
                            result.Reserve = "1";
                        }
                        else if (search.AUTHTYPE == (int)AuthType.Spec)
                        {
                            result.Reserve = "2";
                        }
                        else//自定义授权
                        {
                            // For custom authorization the caller must first pass
                            // IS_Data_Viewable. The per-user Auth row then supplies the level as a
                            // decimal string, so OPTYPE 2 gives "2". When there is no Auth row,
                            // Reserve keeps its initial "0".
                            if (!_SettingBIZ.IS_Data_Viewable(3, search.ID.ToInt()))
                            {
                                result.Success = false;
                                result.ErrorString = "无权访问！";
                                return result;
                            }
                            Auth _Auth = _SettingBIZ.FetchAuth(3, search.ID.ToInt());
                            if (_Auth != null)
                            {
                                result.Reserve = _Auth.OPTYPE.ToInt().ToString();
                            }

                        }

                        //从其他模块查看时只有write权限才可以进入
                        if (type == "1" && result.Reserve != "2")
                        {
                            // This check runs only in the non-owner branch. A custom Auth with
                            // OPTYPE 2 passes it just as Spec does, while "0", "1" or any other
                            // value is refused.
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                    }
                }
                else
                {
                    // These dictionary entries are looked up by name and placed in eventEx as the
                    // client's fallback type values. The second lookup runs only when the first
                    // entry exists, so a missing big type also leaves the small type blank.
                    Dic = _DicBIZ.FetchDic("SJ", "待定");
                    if (Dic != null)
                    {
                        eventEx.BIGTYPEID = Dic.ID;
                        eventEx.BIGTYPETEXT = Dic.DICNAME;
                        eventEx.BIGTYPE = Dic.DICCODE;
                        Dic = _DicBIZ.FetchDic("SJ", "默认");
                        if (Dic != null)
                        {
                            eventEx.SMALLTYPEID = Dic.ID;
                            eventEx.SMALLTYPETEXT = Dic.DICNAME;
                            eventEx.SMALLTYPE = Dic.DICCODE;
                        }
                    }
                    // The probe matches the session user's event that carries ISDEFAULTAUTH=1.
                    // AddEvent clears this flag on all of a user's events before it sets the flag
                    // on one.
                    search.ISDEFAULTAUTH = 1;
                    search.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    search = _Callano_DbContext.Events.Fetch(search);
                    if (search == null)
                    {
                        // A user with no template still gets Success=true and the usual two-entry
                        // Data shape, with a blank event at index 0. MSG is "[]", an empty JSON
                        // array in place of the authorization list, so the client can parse it the
                        // same way.
                        result.Success = true;
                        result.ErrorString = "未设置默认授权！";
                        result.MSG = "[]";
                        result.Data = new List<EventsEX>();
                        result.Data.Add(new EventsEX());
                        result.Data.Add(eventEx);
                        return result;
                    }

                }

                EventsEX searchEx = new EventsEX(search);
                // Reserve "0" covers the owner, the default-template path, and custom Auth rows
                // whose OPTYPE is 0. It resolves names with the FetchDic overload that takes no
                // user ID. All other levels pass the event's USERID as the first argument.
                if (result.Reserve == "0")
                {
                    Dic = _DicBIZ.FetchDic("SJ", 0, search.BIGTYPE.ToInt());
                    if (Dic != null)
                    {
                        searchEx.BIGTYPEID = Dic.ID;
                        searchEx.BIGTYPETEXT = Dic.DICNAME;
                        // The small type code is looked up under the big type's dictionary ID as
                        // its parent. The same code can therefore resolve to different names under
                        // different big types.
                        Dic Dic2 = _DicBIZ.FetchDic("SJ", Dic.ID.ToInt(), search.SMALLTYPE.ToInt());
                        if (Dic2 != null)
                        {
                            searchEx.SMALLTYPEID = Dic2.ID;
                            searchEx.SMALLTYPETEXT = Dic2.DICNAME;
                        }
                    }
                }
                else
                {
                    Dic = _DicBIZ.FetchDic(search.USERID.ToInt(), "SJ", 0, search.BIGTYPE.ToInt());
                    if (Dic != null)
                    {
                        searchEx.BIGTYPEID = Dic.ID;
                        searchEx.BIGTYPETEXT = Dic.DICNAME;
                        Dic Dic2 = _DicBIZ.FetchDic(search.USERID.ToInt(), "SJ", Dic.ID.ToInt(), search.SMALLTYPE.ToInt());
                        if (Dic2 != null)
                        {
                            searchEx.SMALLTYPEID = Dic2.ID;
                            searchEx.SMALLTYPETEXT = Dic2.DICNAME;
                        }

                    }

                }
                // The repeat kind (TXTYPE) is resolved against the "CFLX" dictionary, and only a
                // found entry fills TXTYPEID and TXTYPETEXT.
                Dic = _DicBIZ.FetchDic("CFLX", search.TXTYPE.ToInt());
                if (Dic != null)
                {
                    searchEx.TXTYPEID = Dic.ID;
                    searchEx.TXTYPETEXT = Dic.DICNAME;
                }

                // PERSONIDS is a comma-separated ID list. For "4,9", where person 9 no longer
                // exists, PERSONNAMES becomes only the name of person 4, with no stray comma,
                // because the separator is added only once a name is already present.
                if (!string.IsNullOrEmpty(search.PERSONIDS))
                {
                    string _PERSONNAMES = "";
                    string[] _PERSONIDS = search.PERSONIDS.Split(',');
                    for (int i = 0; i < _PERSONIDS.Length; i++)
                    {
                        // Convert.ToInt32 throws on an empty or non-numeric piece, such as the
                        // middle piece of "4,,9". The outer catch then turns the whole view into a
                        // failure.
                        int _PERSONID = Convert.ToInt32(_PERSONIDS[i]);
                        Model.Person p = _Callano_DbContext.Person.Fetch(_PERSONID);
                        if (p != null)
                        {
                            if (string.IsNullOrEmpty(_PERSONNAMES))
                            {
                                _PERSONNAMES = p.PERSONNAME;
                            }
                            else
                            {
                                _PERSONNAMES += "," + p.PERSONNAME;
                            }
                        }
                    }
                    searchEx.PERSONNAMES = _PERSONNAMES;

                }

                // PLANNAME is filled only when PLANID is set and the plan row still exists.
                // Otherwise it is left unset.
                if (search.PLANID != null)
                {
                    Model.Plan p = _Callano_DbContext.Plan.Fetch(Convert.ToInt32(search.PLANID));
                    if (p != null)
                    {
                        searchEx.PLANNAME = p.PLANNAME;
                    }

                }

                //授权列表
                auth_jsons = _SettingBIZ.Fetch_Auth_List(3, search.ID.ToInt());

                // MSG carries the authorization list as a JSON string, separate from Data, so the
                // client must parse it a second time.
                result.Success = true;
                result.MSG = JsonHelper.SerializeObject(auth_jsons);
                // The order matters: the client reads the event from index 0 and the defaults from
                // index 1.
                result.Data = new List<EventsEX>();
                result.Data.Add(searchEx);
                result.Data.Add(eventEx);

            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
                return result;
            }

            return result;

        }

        //获取事件列表
        public void FetchEventList(HttpContext context)
        {
            // Returns one page of events matching the filters as JSON, with each row's resolved
            // type names, creator name and the caller's OPTYPE. Filters go partly into the probe
            // object (USERID, BIGTYPE, SMALLTYPE, CONTENT2) and partly into pager.WhereClause as
            // SQL text, and FetchPageList receives both.
            Result<EventsEX> result = new Result<EventsEX>();
            result.Data = new List<EventsEX>();
            try
            {
                string YEAR = context.Request["YEAR"];
                string MONTH = context.Request["MONTH"];
                string DAY = context.Request["DAY"];
                string PAGEINDEX = context.Request["PAGEINDEX"];
                string KEYWORD = context.Request["KEYWORD"];
                string SJDL = context.Request["SJDL"];
                string SJXL = context.Request["SJXL"];
                string PERSONID = context.Request["PERSONID"];
                string PLANID = context.Request["PLANID"];
                string MEMID = context.Request["MEMID"];
                string GLRYID = context.Request["GLRYID"];
                string FW = context.Request["FW"];
                string ORDERBY = context.Request["ORDERBY"];//排序方式，字段名
                string ORDERTYPE = context.Request["ORDERTYPE"];//排序方式，0倒序，1升序
                // When FW is missing, the list defaults to scope "1", which shows only the
                // caller's own events.
                if (string.IsNullOrEmpty(FW))
                {
                    FW = "1";
                }
                // A non-empty GLRYID replaces PERSONID, so the two parameters act as one filter.
                if (!string.IsNullOrEmpty(GLRYID))
                {
                    PERSONID = GLRYID;
                }
                PagedQuery pager = new PagedQuery();
                pager.IdField = "ID";
                pager.PageSize = _PageSize;
                // Page numbers start at 1, and a missing PAGEINDEX means the first page. A
                // non-numeric value throws, and the request fails as a whole.
                pager.PageIndex = string.IsNullOrEmpty(PAGEINDEX) ? 1 : Convert.ToInt32(PAGEINDEX);
                if (!string.IsNullOrEmpty(ORDERBY))
                {
                    // Values "1" to "5" pick a sort column. For example, ORDERBY "2" with
                    // ORDERTYPE "0" gives "BIGTYPE desc", and ORDERBY "4" with any other ORDERTYPE
                    // gives "CONTENT2  asc". An unmatched ORDERBY sets no column, so only the
                    // direction word is appended.
                    switch (ORDERBY)
                    {
                        case "1":
                            pager.SortClause = "WHENTIME ";
                            break;
                        case "2":
                            pager.SortClause = "BIGTYPE ";
                            break;
                        case "3":
                            pager.SortClause = "SMALLTYPE ";
                            break;
                        case "4":
                            pager.SortClause = "CONTENT2  ";
                            break;
                        case "5":
                            pager.SortClause = "USERID  ";
                            break;

                    }
                    pager.SortClause += ORDERTYPE == "0" ? "desc" : "asc";
                }
                else
                {
                    // With no ORDERBY, the newest events come first and ties are broken by
                    // creator.
                    pager.SortClause = "WHENTIME desc,USERID asc";
                }

                Events search = new Events();
                if (!string.IsNullOrEmpty(KEYWORD))
                {
                    // The keyword is wrapped in % on both sides before it goes into the probe's
                    // CONTENT2, which holds the text form of the content.
                    search.CONTENT2 = "%" + KEYWORD + "%";
                }
                if (!string.IsNullOrEmpty(SJDL))
                {
                    search.BIGTYPE = Convert.ToInt32(SJDL);
                }
                if (!string.IsNullOrEmpty(SJXL))
                {
                    search.SMALLTYPE = Convert.ToInt32(SJXL);
                }
                // The clause always starts with bigtype>0, which leaves out soft-deleted rows.
                // Because the clause is never empty, the later guards always prepend " and ".
                pager.WhereClause = "bigtype>0";
                // A specific day takes precedence over the YEAR and MONTH filters. The day
                // condition matches either a reminder that istxwithday reports as occurring on
                // that date, or a non-reminder event whose WHENTIME falls on that date.
                if (!string.IsNullOrEmpty(DAY))
                {
                    if (!string.IsNullOrEmpty(pager.WhereClause))
                    {
                        pager.WhereClause += " and ";
                    }
                    // DAY needs YEAR and MONTH as well. A missing one converts to 0, the DateTime
                    // constructor throws, and the request returns Success=false.
                    DateTime _TIME = new DateTime(Convert.ToInt32(YEAR), Convert.ToInt32(MONTH), Convert.ToInt32(DAY));
                    int _DAY = _TIME.Day;
                    int _WEEKDAY=BaseHelper.CaculateWeekDayINT(_TIME);
                    // istxwithday is a database function. It receives the reminder flag, repeat
                    // kind, repeat list, reminder start and end reduced to dates, WHENTIME, the
                    // target date, and that date's day of month and BaseHelper weekday number.
                    pager.WhereClause += "(istxwithday(ISTX,TXTYPE,TXREP,STR_TO_DATE(DATE_FORMAT(TXTIME,'%Y-%m-%d'),'%Y-%m-%d'),STR_TO_DATE(DATE_FORMAT(TXENDTIME,'%Y-%m-%d'),'%Y-%m-%d'),WHENTIME,STR_TO_DATE('" + _TIME.ToString("yyyy-MM-dd") + "', '%Y-%m-%d')," + _DAY + "," + _WEEKDAY + ") OR ";
                    String time = new DateTime(Convert.ToInt32(YEAR), Convert.ToInt32(MONTH), Convert.ToInt32(DAY)).ToDateString("yyyy-MM-dd");
                    pager.WhereClause += "(ISTX=0 or ISTX is null) and DATE_FORMAT(WHENTIME,'%Y-%m-%d')='" + time + "')";
                }
                else
                {
                    // Without DAY, YEAR and MONTH are applied independently. MONTH alone therefore
                    // matches that month in every year.
                    if (!string.IsNullOrEmpty(YEAR))
                    {
                        if (!string.IsNullOrEmpty(pager.WhereClause))
                        {
                            pager.WhereClause += " and ";
                        }
                        pager.WhereClause += "year(WHENTIME)=" + Convert.ToInt32(YEAR);
                    }
                    if (!string.IsNullOrEmpty(MONTH))
                    {
                        if (!string.IsNullOrEmpty(pager.WhereClause))
                        {
                            pager.WhereClause += " and ";
                        }
                        pager.WhereClause += "month(WHENTIME)=" + Convert.ToInt32(MONTH);
                    }
                }


                // A PERSONID that does not parse as a number is silently dropped by the empty
                // catch, and the list is returned unfiltered by person. find_in_set matches the ID
                // as a whole element of the comma list, so 4 does not match "14".
                if (!string.IsNullOrEmpty(PERSONID))
                {
                    try
                    {
                        int _PERSONID = Convert.ToInt32(PERSONID);
                        if (!string.IsNullOrEmpty(pager.WhereClause))
                        {
                            pager.WhereClause += " and ";
                        }
                        pager.WhereClause += " find_in_set('" + _PERSONID + "',PERSONIDS)";
                    }
                    catch
                    { }
                }
                // PLANID is validated by parsing first, so a non-numeric value drops the filter
                // rather than reaching the SQL.
                if (!string.IsNullOrEmpty(PLANID))
                {
                    try
                    {
                        int _PLANID = Convert.ToInt32(PLANID);
                        if (!string.IsNullOrEmpty(pager.WhereClause))
                        {
                            pager.WhereClause += " and ";
                        }
                        pager.WhereClause += " PLANID=" + PLANID;
                    }
                    catch
                    { }
                }

                // Scope "1" restricts rows through the probe's USERID. Every other FW value builds
                // a visibility clause in the WHERE text instead.
                if (FW == "1")
                {
                    search.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                }
                else
                {
                    if (!string.IsNullOrEmpty(pager.WhereClause))
                    {
                        pager.WhereClause += " AND ";
                    }
                    // Outside scope "1", a row is visible when the caller owns it, or when it has
                    // authtype 2 or 3, or when it has authtype 4 and matches the SettingBIZ
                    // authorization clause.
                    pager.WhereClause += " (userid=" + SessionBIZ.FetchCurrUser().ID + " OR";
                    pager.WhereClause += " authtype=2 OR";
                    pager.WhereClause += " authtype=3 OR";
                    pager.WhereClause += " (authtype=4 AND";
                    pager.WhereClause += _SettingBIZ.BuildAuthWhere(3) + "))";

                    // MEMID is a person ID. The user who shares that person's usercode becomes an
                    // extra creator filter, and if no such user is found, the filter is skipped.
                    if (!string.IsNullOrEmpty(MEMID))
                    {
                        Model.Users us = _Callano_DbContext.Users.Fetch("select * from users where usercode=(select usercode from person where id=" + Convert.ToInt32(MEMID) + ")");
                        if (us != null)
                        {
                            pager.WhereClause += " and userid=" + us.ID.ToInt();
                        }
                    }
                }


                //有查看、修改中的权限的内容通过授权列表过滤
                List<Auth> _authList = _SettingBIZ.FetchAuthList(3);
                // Each row on the page is enriched here, which costs two dictionary lookups and
                // one user lookup per row.
                foreach (Events _event in _Callano_DbContext.Events.FetchPageList(search, pager))
                {
                    // Type names are resolved with the row creator's USERID. A missing entry is
                    // replaced by an empty Dic, so the row still appears with blank type text
                    // instead of failing.
                    Dic _dic = _DicBIZ.FetchDic(_event.USERID.ToInt(),"SJ",0, _event.BIGTYPE.ToInt());
                    if (_dic == null)
                    {
                        _dic = new Dic();
                    }
                    Dic _dic2 = _DicBIZ.FetchDic(_event.USERID.ToInt(), "SJ", _dic.ID.ToInt(), _event.SMALLTYPE.ToInt());
                    if (_dic2 == null)
                    {
                        _dic2 = new Dic();
                    }
                    Model.EventsEX eventEx = new EventsEX(_event);
                    eventEx.BIGTYPETEXT = _dic.DICNAME;
                    eventEx.BIGTYPEID = _dic.ID;
                    eventEx.SMALLTYPETEXT = _dic2.DICNAME;
                    eventEx.SMALLTYPEID = _dic2.ID;

                    Model.Users _u = _Callano_DbContext.Users.Fetch(_event.USERID.ToInt());
                    if (_u != null)
                    {
                        eventEx.USERNAME = _u.USERNAME;
                    }
                    // The level shown per row follows the same order as FetchEvents: creator, then
                    // Self, Publication and Spec, then custom. The creator gets 0.
                    if (eventEx.USERID == SessionBIZ.FetchCurrUser().ID.ToInt())
                    {
                        eventEx.OPTYPE = 0;
                    }
                    else if (eventEx.AUTHTYPE == (int)AuthType.Self)
                    {
                        eventEx.OPTYPE = (int)OpType.None;
                    }
                    else if (eventEx.AUTHTYPE == (int)AuthType.Publication)
                    {
                        eventEx.OPTYPE = (int)OpType.R;
                    }
                    else if (eventEx.AUTHTYPE == (int)AuthType.Spec)
                    {
                        eventEx.OPTYPE = (int)OpType.W;
                    }
                    else
                    {
                        // Custom levels come from the list loaded once before the loop and are
                        // matched by DATAID. An event with no matching entry keeps OPTYPE unset.
                        Auth _auth = _authList.FirstOrDefault(p => p.DATAID == _event.ID.ToInt());
                        if (_auth != null)
                        {
                            eventEx.OPTYPE = _auth.OPTYPE.ToInt();
                        }
                    }
                    result.Data.Add(eventEx);
                }

                result.Success = true;
                // Total is the count for the pager's WHERE clause, and PageSize echoes the page
                // size the client needs for page navigation.
                result.Total = _Callano_DbContext.Events.FetchCount(pager);
                result.PageSize = _PageSize;

            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }
        
        
        
        //下线绑定获取事件列表
        public void FetchXiangXianEventList(HttpContext context)
        {
            // Returns the caller's events grouped by each top-level event type. It runs the same
            // filter-building steps as FetchEventList once per group and appends every group's
            // page into one Data list. Reserve records each group's count.
            Result<EventsEX> result = new Result<EventsEX>();
            result.Data = new List<EventsEX>();
            try
            {
                string YEAR = context.Request["YEAR"];
                string MONTH = context.Request["MONTH"];
                string DAY = context.Request["DAY"];
                string PAGEINDEX = context.Request["PAGEINDEX"];
                string KEYWORD = context.Request["KEYWORD"];
                string XIANGXIAN = context.Request["XIANGXIAN"];
                string SJDL = context.Request["SJDL"];
                string SJXL = context.Request["SJXL"];
                string PERSONID = context.Request["PERSONID"];
                string PLANID = context.Request["PLANID"];
                string MEMID = context.Request["MEMID"];
                string FW = context.Request["FW"];
                string ORDERBY = context.Request["ORDERBY"];//排序方式，字段名
                string ORDERTYPE = context.Request["ORDERTYPE"];//排序方式，0倒序，1升序
                // Only dictionary entries with PID 0, the top-level types, form groups. With no
                // such entries the loop does not run, and the response has Success unset.
                List<Dic> _list = _DicBIZ.FetchDicList("SJ").Where(p => p.PID == 0).ToList();
                // The counter runs from 1 to Count and indexes the list with i - 1.
                for (int i = 1; i <= _list.Count;i++ )
                {
                    PagedQuery pager = new PagedQuery();
                    pager.IdField = "ID";
                    pager.PageSize = _PageSize;
                    pager.PageIndex = string.IsNullOrEmpty(PAGEINDEX) ? 1 : Convert.ToInt32(PAGEINDEX);
                    // Sort parsing matches FetchEventList: "1" to "5" pick a column and ORDERTYPE
                    // "0" means descending.
                    if (!string.IsNullOrEmpty(ORDERBY))
                    {
                        switch (ORDERBY)
                        {
                            case "1":
                                pager.SortClause = "WHENTIME ";
                                break;
                            case "2":
                                pager.SortClause = "BIGTYPE ";
                                break;
                            case "3":
                                pager.SortClause = "SMALLTYPE ";
                                break;
                            case "4":
                                pager.SortClause = "CONTENT2  ";
                                break;
                            case "5":
                                pager.SortClause = "USERID  ";
                                break;

                        }
                        pager.SortClause += ORDERTYPE == "0" ? "desc" : "asc";
                    }
                    else
                    {
                        pager.SortClause = "WHENTIME desc,USERID asc";
                    }

                    Events search = new Events();
                    if (!string.IsNullOrEmpty(KEYWORD))
                    {
                        search.CONTENT2 = "%" + KEYWORD + "%";
                    }
                    if (!string.IsNullOrEmpty(SJDL))
                    {
                        search.BIGTYPE = Convert.ToInt32(SJDL);
                    }
                    if (!string.IsNullOrEmpty(SJXL))
                    {
                        search.SMALLTYPE = Convert.ToInt32(SJXL);
                    }
                    // The WHERE clause is rebuilt from scratch on every pass, so filters do not
                    // accumulate across groups.
                    pager.WhereClause = "bigtype>0";
                    // Date filtering follows FetchEventList: DAY uses istxwithday or an exact
                    // WHENTIME date match, and otherwise YEAR and MONTH apply independently.
                    if (!string.IsNullOrEmpty(DAY))
                    {
                        if (!string.IsNullOrEmpty(pager.WhereClause))
                        {
                            pager.WhereClause += " and ";
                        }
                        DateTime _TIME = new DateTime(Convert.ToInt32(YEAR), Convert.ToInt32(MONTH), Convert.ToInt32(DAY));
                        int _DAY = _TIME.Day;
                        int _WEEKDAY = BaseHelper.CaculateWeekDayINT(_TIME);
                        pager.WhereClause += "(istxwithday(ISTX,TXTYPE,TXREP,STR_TO_DATE(DATE_FORMAT(TXTIME,'%Y-%m-%d'),'%Y-%m-%d'),STR_TO_DATE(DATE_FORMAT(TXENDTIME,'%Y-%m-%d'),'%Y-%m-%d'),WHENTIME,STR_TO_DATE('" + _TIME.ToString("yyyy-MM-dd") + "', '%Y-%m-%d')," + _DAY + "," + _WEEKDAY + ") OR ";
                        String time = new DateTime(Convert.ToInt32(YEAR), Convert.ToInt32(MONTH), Convert.ToInt32(DAY)).ToDateString("yyyy-MM-dd");
                        pager.WhereClause += "(ISTX=0 or ISTX is null) and DATE_FORMAT(WHENTIME,'%Y-%m-%d')='" + time + "')";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(YEAR))
                        {
                            if (!string.IsNullOrEmpty(pager.WhereClause))
                            {
                                pager.WhereClause += " and ";
                            }
                            pager.WhereClause += "year(WHENTIME)=" + Convert.ToInt32(YEAR);
                        }
                        if (!string.IsNullOrEmpty(MONTH))
                        {
                            if (!string.IsNullOrEmpty(pager.WhereClause))
                            {
                                pager.WhereClause += " and ";
                            }
                            pager.WhereClause += "month(WHENTIME)=" + Convert.ToInt32(MONTH);
                        }
                    }


                    // A PERSONID or PLANID that does not parse is silently skipped here too.
                    if (!string.IsNullOrEmpty(PERSONID))
                    {
                        try
                        {
                            int _PERSONID = Convert.ToInt32(PERSONID);
                            if (!string.IsNullOrEmpty(pager.WhereClause))
                            {
                                pager.WhereClause += " and ";
                            }
                            pager.WhereClause += " find_in_set('" + _PERSONID + "',PERSONIDS)";
                        }
                        catch
                        { }
                    }
                    if (!string.IsNullOrEmpty(PLANID))
                    {
                        try
                        {
                            int _PLANID = Convert.ToInt32(PLANID);
                            if (!string.IsNullOrEmpty(pager.WhereClause))
                            {
                                pager.WhereClause += " and ";
                            }
                            pager.WhereClause += " PLANID=" + PLANID;
                        }
                        catch
                        { }
                    } 
                    // Rows are always limited to the caller. BIGTYPE is forced to the current
                    // group's code, which overrides any SJDL filter set just above.
                    search.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    search.BIGTYPE = Convert.ToInt32(_list[i - 1].DICCODE);
                    // Each group shows up to 10 rows. This assignment also changes the instance
                    // field that FetchEventList reads.
                    _PageSize = 10;
                    pager.PageSize = _PageSize;

                    foreach (Events _event in _Callano_DbContext.Events.FetchPageList(search, pager))
                    {
                        Dic _dic = _DicBIZ.FetchDic(_event.USERID.ToInt(), "SJ", 0, _event.BIGTYPE.ToInt());
                        if (_dic == null)
                        {
                            _dic = new Dic();
                        }
                        Dic _dic2 = _DicBIZ.FetchDic(_event.USERID.ToInt(), "SJ", _dic.ID.ToInt(), _event.SMALLTYPE.ToInt());
                        if (_dic2 == null)
                        {
                            _dic2 = new Dic();
                        }
                        Model.EventsEX eventEx = new EventsEX(_event);
                        // An event with no text takes its small type's name as CONTENT2, so the
                        // client always has a label to show.
                        if (string.IsNullOrEmpty(eventEx.CONTENT2))
                        {
                            eventEx.CONTENT2 = _dic2.DICNAME;
                        }
                        result.Data.Add(eventEx);
                    }

                    result.Success = true;
                    // Total is overwritten on each pass and ends as the last group's count.
                    // Reserve collects each group's count: groups with codes 5 and 7 holding 12
                    // and 3 rows give "5#12,7#3".
                    result.Total = _Callano_DbContext.Events.FetchCount(pager);
                    if (!string.IsNullOrEmpty(result.Reserve))
                    {
                        result.Reserve += ",";
                    }
                    result.Reserve += _list[i - 1].DICCODE + "#" + result.Total;
                    result.PageSize = _PageSize;
                }
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }
     
        //获取事件类型代码项
        public void FetchEventDic(HttpContext context)
        {
            // Returns the "SJ" entries followed by the "CFLX" entries in a single Data list, so
            // the client must tell the two kinds apart by their own fields.
            Result<DicEX> result = new Result<DicEX>();
            result.Data = new List<DicEX>();
            try
            {
                List<DicEX> _list = _DicBIZ.FetchDicEXList("SJ");
                foreach (DicEX _Dic in _list)
                {
                    result.Data.Add(_Dic);
                }
                _list = _DicBIZ.FetchDicEXList("CFLX");
                foreach (DicEX _Dic in _list)
                {
                    result.Data.Add(_Dic);
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }

        //新建/更新事件
        public void AddEventHND(HttpContext context)
        {
            // Serializes without the minute date format used by the view handlers, because the
            // payload only holds the saved ID.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(AddEvent(context)));
        }

        /// <summary>
        /// Creates a new event when ID is empty, and otherwise updates an existing one after
        /// checking write access. It then applies the request fields, saves the row, and for the
        /// owner only, updates the default-template flag and the authorization list. On success
        /// Data holds the event ID.
        /// </summary>
        public Result<int> AddEvent(HttpContext context)
        {
            Result<int> result = new Result<int>();
            try
            {
                string ID = context.Request["ID"];
                string SJDL = context.Request["SJDL"];//DIC的ID
                string SJXL = context.Request["SJXL"];//DIC的ID
                string FSSJ = context.Request["FSSJ"];
                string STAR = context.Request["STAR"];//true表示标星
                string AUTHTYPE = context.Request["AUTHTYPE"];//1表示不允许，2表示只读
                string AUTH = context.Request["AUTH"];//1表示不允许，2表示只读
                string ISDEFAULTAUTH = context.Request["ISDEFAULTAUTH"];
                string GLRY = context.Request["GLRY"];//人员ID，用“，”分隔
                string GLJH = context.Request["GLJH"];//计划ID

                //事件提醒
                string SFTX = context.Request["SFTX"];
                string CFLX = context.Request["CFLX"];
                string CFSEL = context.Request["CFSEL"];
                string TXKSSJ = context.Request["TXKSSJ"];
                string TXJSSJ = context.Request["TXJSSJ"];

                string CONTENT = context.Request["CONTENT"];
                // The client sends CONTENT URL-encoded, and it is decoded before the emptiness
                // check, so content that decodes to empty is rejected.
                CONTENT = HttpUtility.UrlDecode(CONTENT);
                string affixGuid = context.Request["AFFIXGUID"];
                // Validation stops at the first missing field, in this order: big type, then
                // occurrence time, then content.
                if (String.IsNullOrEmpty(SJDL))
                {
                    result.Success = false;
                    result.ErrorString = "请选择事件大类!";
                    return result;
                }
                if (string.IsNullOrEmpty(FSSJ))
                {
                    result.Success = false;
                    result.ErrorString = "请输入发生时间!";
                    return result;
                }
                if (string.IsNullOrEmpty(CONTENT))
                {
                    result.Success = false;
                    result.ErrorString = "请输入事件内容!";
                    return result;
                }

                Events _event = new Events();
                // The row is reloaded from the database, so any field that the request leaves
                // unset keeps its stored value on update.
                if (!string.IsNullOrEmpty(ID))
                {
                    _event.ID = Convert.ToInt32(ID);
                    _event = _Callano_DbContext.Events.Fetch(new Events() { ID = _event.ID });
                    if (_event == null)
                    {
                        result.Success = false;
                        result.ErrorString = "无此ID!";
                        return result;
                    }
                    if (SessionBIZ.FetchCurrUser().ID.ToInt() != _event.USERID)
                    {
                        //非创建人仅在拥有修改权限时可更新
                        bool _writable = _event.AUTHTYPE == (int)AuthType.Spec;
                        // A non-owner may write when the event is Spec. Self and Publication
                        // events are never writable by non-owners. Custom events need a viewable
                        // event and an Auth row whose OPTYPE equals ViewType.Writeable.
                        if (!_writable && _event.AUTHTYPE != (int)AuthType.Self && _event.AUTHTYPE != (int)AuthType.Publication)
                        {
                            Auth _Auth = _SettingBIZ.FetchAuth(3, _event.ID.ToInt());
                            _writable = _SettingBIZ.IS_Data_Viewable(3, _event.ID.ToInt()) && _Auth != null && _Auth.OPTYPE.ToInt() == (int)ViewType.Writeable;
                        }
                        if (!_writable)
                        {
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                    }
                }
                // Empty SJXL, GLJH, CFLX, TXKSSJ or TXJSSJ leave the stored value alone on update.
                // PERSONIDS and TXREP are always overwritten, and become null when not sent.
                _event.BIGTYPE = Convert.ToInt32(SJDL);
                if (!string.IsNullOrEmpty(SJXL))
                {
                    _event.SMALLTYPE = Convert.ToInt32(SJXL);
                }

                _event.WHENTIME = ConvertHelper.stringToDateTime(FSSJ);
                // Only the exact string "true" sets the flag, and any other value, including a
                // missing one, clears it. SFTX below follows the same rule.
                _event.STAR = STAR == "true" ? 1 : 0;

                _event.PERSONIDS = GLRY;

                if (!string.IsNullOrEmpty(GLJH))
                {
                    _event.PLANID = Convert.ToInt32(GLJH);
                }


                _event.ISTX = SFTX == "true" ? 1 : 0;
                if (!string.IsNullOrEmpty(CFLX))
                {
                    _event.TXTYPE = ConvertHelper.stringToInt(CFLX);
                }
                _event.TXREP = CFSEL;

                if (!string.IsNullOrEmpty(TXKSSJ))
                {
                    _event.TXTIME = ConvertHelper.stringToDateTime(TXKSSJ);
                }

                if(!string.IsNullOrEmpty(TXJSSJ))
                {
                    _event.TXENDTIME = ConvertHelper.stringToDateTime(TXJSSJ);
                }

                _event.CONTENT = CONTENT;
                // CONTENT keeps the decoded markup. CONTENT2 holds what BaseHelper.GetHtmlText
                // derives from it, and keyword search, list titles and calendar titles read that
                // column.
                _event.CONTENT2 = BaseHelper.GetHtmlText(CONTENT);
                _event.EDITTIME = DateTime.Now;
                ExecuteResult _Result = new ExecuteResult();
                if (_event.ID > 0)
                {
                    // On update, only the owner can change AUTHTYPE. A non-owner's AUTHTYPE value
                    // is ignored.
                    if ( SessionBIZ.FetchCurrUser().ID.ToInt() == _event.USERID)
                    {
                        //当前操作人为创建人时全操作
                        _event.AUTHTYPE = Convert.ToInt32(AUTHTYPE);
                    }
                    // An AFFIXGUID containing "_" has every underscore removed before it is
                    // stored. A value without "_" leaves the stored attachment GUID unchanged.
                    if (!string.IsNullOrEmpty(affixGuid) && affixGuid.Contains("_"))
                    {
                        _event.AFFIXGUID = affixGuid.Replace("_", string.Empty);
                    }
                    _Result = _Callano_DbContext.Events.Update(_event);
                }
                else
                {
                    // A new event is owned by the session user and gets a fresh EVEGUID, which
                    // FetchEventByGUID and the GUID path of FetchEvents look up. A missing
                    // AUTHTYPE converts to 0.
                    _event.AFFIXGUID = affixGuid;
                    _event.AUTHTYPE = Convert.ToInt32(AUTHTYPE);
                    _event.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    _event.EVEGUID = Guid.NewGuid().ToString();
                    _event.ADDTIME = DateTime.Now;
                    _Result = _Callano_DbContext.Events.Insert(_event);
                    // The generated ID is copied back so that the later flag update, the
                    // authorization save and the returned Data all refer to the new row.
                    if (_Result.Success)
                    {
                        _event.ID = _Result.ID;
                    }
                }

                result.Success = _Result.Success;
                result.ErrorString = _Result.ResultString;
                if (_Result.Success)
                {
                    result.Data = new List<int>();
                    result.Data.Add(_event.ID.ToInt());
                    // The template flag and the authorization list can only be changed by the
                    // owner, so these steps are skipped for non-owners who edit.
                    if (SessionBIZ.FetchCurrUser().ID.ToInt() == _event.USERID)
                    {
                        if (ISDEFAULTAUTH == "1")
                        {
                            // The flag is cleared on all of the owner's events first and then set
                            // on this one, which leaves exactly one template. If either step
                            // fails, the request reports failure even though the event itself is
                            // already saved.
                            _Result = _Callano_DbContext.Events.ExecuteSQLWithResult("update events set isdefaultauth=0 where userid=" + _event.USERID + "");
                            if (!_Result.Success)
                            {
                                result.Success = _Result.Success;
                                result.ErrorString = _Result.ResultString;
                                return result;
                            }
                            _event.ISDEFAULTAUTH = 1;
                            _Result = _Callano_DbContext.Events.Update(_event);
                            if (!_Result.Success)
                            {
                                result.Success = _Result.Success;
                                result.ErrorString = _Result.ResultString;
                                return result;
                            }
                        }

                        if (!string.IsNullOrEmpty(AUTH))
                        {

                            // AUTHTYPE "4" stores the AUTH list as this event's per-user
                            // authorizations, and any other type removes them, so stale custom
                            // rows do not outlive a type change.
                            if (AUTHTYPE == "4")//自定义授权
                            {
                                if (SessionBIZ.FetchCurrUser().ID.ToInt() == _event.USERID)
                                {
                                    //当前操作人为创建人时全操作
                                    _Result = _SettingBIZ.SaveAuth(AUTH, 3, _event.ID.ToInt());
                                }
                            }
                            else
                            {
                                _Result = _SettingBIZ.DelAuth(3, _event.ID.ToInt());
                            }
                            
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
            }
            return result;
        }

        //删除事件
        public void DelEventsHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(DelEvents(context)));
        }

        /// <summary>
        /// Soft-deletes an event owned by the caller. The row stays in the table but no longer
        /// appears in any bigtype&gt;0 query.
        /// </summary>
        public Result DelEvents(HttpContext context)
        {
            Result result = new Result();
            try
            {
                string ID = context.Request["ID"];
                if (string.IsNullOrEmpty(ID))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }
                int _id = ConvertHelper.stringToInt(ID);
                Events search = _Callano_DbContext.Events.Fetch(_id);
                if (search == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                // A non-owner gets the same "not found" message as a missing ID, so the reply does
                // not show whether the event exists.
                if (search.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                ExecuteResult _Result = new ExecuteResult();

                // Content is blanked and both type codes are set to -100. The listings, calendar,
                // year list and export all filter on bigtype>0, which hides the row.
                search.CONTENT = "";
                search.CONTENT2 = "";
                search.BIGTYPE = -100;
                search.SMALLTYPE = -100;
                search.EDITTIME = DateTime.Now;
                
                _Result = _Callano_DbContext.Events.Update(search);

                result.Success = _Result.Success;
                result.ErrorString = _Result.ResultString;
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
            }
            return result;
        }

        //导入事件
        public void ImportEventsHND(HttpContext context)
        {
            // Passing null makes ImportEvents take the upload from the request itself.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportEvents(context, null)));
        }
        //优先导入
        public void UploadEventsOKHND(HttpContext context)
        {
            // The result is written only when the upload produced a URL, so an empty URL leaves
            // the response body empty.
            FileURL file = _DocBIZ.UploadOK(context);
            if (!string.IsNullOrEmpty(file.url))
            {
                HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportEvents(context,file)));
            }
        }
        /// <summary>
        /// Reads an Excel sheet whose first row holds the column headers. Every data row is
        /// validated before any insert, so a bad row stops the import without saving anything. The
        /// rows are then inserted one by one as the caller's events.
        /// </summary>
        public Result ImportEvents(HttpContext context, FileURL fileURL)
        {
            Result result = new Result();
            try
            {
                if (fileURL == null)
                {
                    fileURL = _DocBIZ.Upload(context);
                }
                // The path is the uploaded file's site-relative URL mapped to disk, and the using
                // block disposes the ExcelHelper when the import ends, including on early returns.
                using (ExcelHelper eh = new ExcelHelper(context.Server.MapPath("~" + fileURL.url)))
                {
                    List<Events> _List = new List<Events>(); 
                    DataTable dt = eh.ExcelToDataTable(string.Empty, true);
                    // The counter numbers data rows from 1, excluding the header row, and the
                    // error messages report that number.
                    int i = 1;
                    foreach (DataRow dr in dt.Rows)
                    {
                        Model.Events _Event = new Events();
                        // Rows are read by the header names that EventsExportHND writes as column
                        // aliases, so an exported file can be imported again. CONTENT and CONTENT2
                        // both receive the raw cell text.
                        _Event.CONTENT = dr["事件描述"].ToString();
                        _Event.CONTENT2 = dr["事件描述"].ToString();
                        string WHENTIME=dr["发生时间"].ToString();
                        string BIGTYPE = dr["事件大类"].ToString();
                        string SMALLTYPE = dr["事件小类"].ToString();
                        if (string.IsNullOrEmpty(_Event.CONTENT))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行事件描述为空！";
                            return result;
                        }
                        if (string.IsNullOrEmpty(WHENTIME))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行发生时间为空！";
                            return result;
                        }
                        try
                        {
                            // Convert.ToDateTime parses with the server's current culture, and a
                            // failure is reported as a bad time format for that row.
                            _Event.WHENTIME = Convert.ToDateTime(WHENTIME);
                        }
                        catch
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行发生时间格式不对！";
                            return result;
                        }
                        // Type text is turned back into a code with FetchDicVal over "SJ". Text
                        // that matches no entry stops the import at that row.
                        _Event.BIGTYPE = _DicBIZ.FetchDicVal("SJ", BIGTYPE);
                        if (!_Event.BIGTYPE.HasValue)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行未匹配到事件大类文本！";
                            return result;
                        }
                        _Event.SMALLTYPE = _DicBIZ.FetchDicVal("SJ", SMALLTYPE);
                        if (!_Event.SMALLTYPE.HasValue)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行未匹配到事件小类文本！";
                            return result;
                        }
                        _List.Add(_Event);
                        i++;
                    }
                    //全部通过后再插入
                    i = 0;
                    // Inserts run only after every row has passed. A failed insert returns at
                    // once, but rows inserted before it stay saved.
                    foreach (Events _Event in _List)
                    {
                        _Event.ADDTIME = DateTime.Now;
                        _Event.EDITTIME = DateTime.Now;
                        _Event.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();

                        ExecuteResult _Result = _Callano_DbContext.Events.Insert(_Event);
                        if (!_Result.Success)
                        {
                            result.Success = false;
                            result.ErrorString = _Result.ResultString;
                            return result;
                        }
                    }
                    result.Success = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
                return result;
            }
        }

        //事件导出
        public void EventsExportHND(HttpContext context)
        {
            try
            {
                // The file name carries a second-precision timestamp, so two exports in the same
                // second share a path under ~/Affix/file/.
                string downloadFileName = "事件导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
                string filePath = context.Server.MapPath("~/Affix/file/") + downloadFileName;
                ExcelHelper eh = new ExcelHelper(filePath);
                string WHERE = string.Empty;
                string YEAR = context.Request["YEAR"];
                string MONTH = context.Request["MONTH"];
                // Without YEAR the export covers the current year, and MONTH narrows it to a
                // single month.
                if (!string.IsNullOrEmpty(YEAR))
                {
                    WHERE = "year(whentime)=" + Convert.ToInt32(YEAR);
                }
                else
                {
                    WHERE = "year(whentime)=" + DateTime.Now.Year;
                }
                if (!string.IsNullOrEmpty(MONTH))
                {
                    WHERE += " and ";
                    WHERE += "month(whentime)=" + Convert.ToInt32(MONTH);
                }
	            // fetchdic resolves type codes to names in the user's own dictionary.
	            string sql = @"select date_format(whentime, '%Y-%m-%d %H:%i') as 发生时间,content2 as 事件描述,fetchdic(" + SessionBIZ.FetchCurrUser().ID + ",bigtype,'SJ') as 事件大类,fetchdic(" + SessionBIZ.FetchCurrUser().ID + ",smalltype,'SJ') as 事件小类 from events where " + WHERE + " and bigtype>0 and userid=" + SessionBIZ.FetchCurrUser().ID + " order by whentime asc";
                DataTable dt = _Callano_DbContext.Events.FetchDataTable(sql);
                // The file is sent only when at least one row was written. With no matching
                // events, the response is left empty.
                if (eh.DataTableToExcel(dt, "事件", true) > 0)
                {
                    HttpHelper.DownLoadFile(downloadFileName, filePath);
                }
            }
            catch (Exception e)
            {
                // Errors are written as plain text, not as the JSON Result the other handlers use.
                context.Response.Write("对不起，导出异常：" + e.ToString());
            }
        }

        /// <summary>
        /// Builds one calendar cell per day of the requested month for the caller's events and
        /// writes them as JSON, so Data holds exactly as many cells as the month has days, cell d-1
        /// for day d. One-time events are placed by their WHENTIME date. Repeating events are
        /// loaded once for the month and matched against each day by their TXTYPE. CLDTYPE "2"
        /// skips the repeating lists.
        /// </summary>
        public void FetcEventCld(HttpContext context)
        {
            Result<EventCldCell> result = new Result<EventCldCell>();
            result.Data = new List<EventCldCell>();
            try
            {
                string YEAR = context.Request["YEAR"];
                string MONTH = context.Request["MONTH"];
                string CLDTYPE = context.Request["CLDTYPE"];
                string WHERE = string.Empty;
                // A missing YEAR or MONTH returns without writing any response.
                if (string.IsNullOrEmpty(YEAR))
                {
                    return;
                }
                if (string.IsNullOrEmpty(MONTH))
                {
                    return;
                }
                List<Events> txList = new List<Events>();
                List<Events> txweekList = new List<Events>();
                List<Events> txmonthList = new List<Events>();
                List<Events> txyearList = new List<Events>();
                int iyear = Convert.ToInt32(YEAR);
                int imonth = Convert.ToInt32(MONTH);
                WHERE += "year(WHENTIME)=" + YEAR;
                WHERE += " and ";
                WHERE += "month(WHENTIME)=" + MONTH;
                // CLDTYPE "2" keeps only rows without a reminder, "3" keeps only rows with ISTX=1,
                // and any other value keeps both.
                if ("2".Equals(CLDTYPE))
                {
                    WHERE += " and ";
                    WHERE += " (ISTX is null or ISTX=0)";
                }
                else if ("3".Equals(CLDTYPE))
                {
                    WHERE += " and ";
                    WHERE += " ISTX=1";
                }
                WHERE += " and bigtype>0";
                List<Events> eventList = _Callano_DbContext.Events.FetchList("select * from Events where " + WHERE + " and userid=" + SessionBIZ.FetchCurrUser().ID);
                int _DaysOfThemonth = DateTime.DaysInMonth(iyear, imonth);//获取当前月天数
                // Despite its name, this is the month's last day. A repeating event qualifies for
                // the month when its reminder start falls on or before that day.
                DateTime _Today = new DateTime(iyear, imonth, _DaysOfThemonth);//获取改月最后一天时间
                if (!"2".Equals(CLDTYPE))
                {
                    // The four queries load the caller's ISTX=1 events with TXTYPE 2, 3, 4 and 5.
                    // Each day then filters these in memory instead of querying again.
                    string _sql = "select * from Events where ISTX=1 and TXTYPE=2 and bigtype>0 and STR_TO_DATE('" + _Today.ToString("yyyy-MM-dd") + "','%Y-%m-%d')>=STR_TO_DATE(DATE_FORMAT(TXTIME,'%Y-%m-%d'),'%Y-%m-%d') and userid=" + SessionBIZ.FetchCurrUser().ID;
                    txweekList = _Callano_DbContext.Events.FetchList(_sql);
                    _sql = "select * from Events where ISTX=1 and TXTYPE=3 and bigtype>0 and STR_TO_DATE('" + _Today.ToString("yyyy-MM-dd") + "','%Y-%m-%d')>=STR_TO_DATE(DATE_FORMAT(TXTIME,'%Y-%m-%d'),'%Y-%m-%d') and userid=" + SessionBIZ.FetchCurrUser().ID;
                    txmonthList = _Callano_DbContext.Events.FetchList(_sql);
                    _sql = "select * from Events where ISTX=1 and TXTYPE=4 and bigtype>0 and STR_TO_DATE('" + _Today.ToString("yyyy-MM-dd") + "','%Y-%m-%d')>=STR_TO_DATE(DATE_FORMAT(TXTIME,'%Y-%m-%d'),'%Y-%m-%d') and userid=" + SessionBIZ.FetchCurrUser().ID;
                    txyearList = _Callano_DbContext.Events.FetchList(_sql);
                    _sql = "select * from Events where ISTX=1 and TXTYPE=5 and bigtype>0 and STR_TO_DATE('" + _Today.ToString("yyyy-MM-dd") + "','%Y-%m-%d')>=STR_TO_DATE(DATE_FORMAT(TXTIME,'%Y-%m-%d'),'%Y-%m-%d') and userid=" + SessionBIZ.FetchCurrUser().ID;
                    txList = _Callano_DbContext.Events.FetchList(_sql);
                }

                for (int d = 1; d <= _DaysOfThemonth; d++)//循环添加当前月天数
                {
                    // The TXTYPE 5 list goes in first, then the 2, 3 and 4 lists, then the
                    // one-time events, and rows keep that order within the cell.
                    DateTime _today = new DateTime(iyear, imonth, d);//获得今天时间
                    List<Events> _EventList = new List<Events>();//存放当月数据
                    if (!"2".Equals(CLDTYPE))
                    {
                        foreach (Events _Event in txList)
                        {
                            // A null TXENDTIME accepts every day of the month. Otherwise the day
                            // must fall between the start and end dates, inclusive, after both are
                            // reduced to dates. TXTYPE 5 events that pass go onto every such day.
                            if (_Event.TXENDTIME == null || (DateTime.Compare(Convert.ToDateTime(_Event.TXTIME.ToDateString("yyyy-MM-dd")), _today) <= 0
                            && DateTime.Compare(Convert.ToDateTime(_Event.TXENDTIME.ToDateString("yyyy-MM-dd")), _today) >= 0))//查找关联月天数
                            {
                                _EventList.Add(_Event);
                            }
                        }
                        int _weekDay=BaseHelper.CaculateWeekDayINT(_today);
                        foreach (Events _Event in txweekList)
                        {
                            if (_Event.TXENDTIME == null || (DateTime.Compare(Convert.ToDateTime(_Event.TXTIME.ToDateString("yyyy-MM-dd")), _today) <= 0
                            && DateTime.Compare(Convert.ToDateTime(_Event.TXENDTIME.ToDateString("yyyy-MM-dd")), _today) >= 0))//查找关联月天数
                            {
                                // TXREP is matched against the day's BaseHelper weekday number
                                // with commas around both. For TXREP "1,3,5", weekday 3 matches
                                // because ",1,3,5," contains ",3,".
                                if (("," + _Event.TXREP + ",").IndexOf("," + _weekDay.ToString() + ",") > -1)
                                {
                                    _EventList.Add(_Event);
                                }
                            }
                        }
                        foreach (Events _Event in txmonthList)
                        {
                            if (_Event.TXENDTIME == null || (DateTime.Compare(Convert.ToDateTime(_Event.TXTIME.ToDateString("yyyy-MM-dd")), _today) <= 0
                            && DateTime.Compare(Convert.ToDateTime(_Event.TXENDTIME.ToDateString("yyyy-MM-dd")), _today) >= 0))//查找关联月天数
                            {
                                // The day of month is matched the same way. TXREP "1,13" matches
                                // days 1 and 13 but not day 3, because ",3," is not in ",1,13,".
                                if (("," + _Event.TXREP + ",").IndexOf("," + d.ToString() + ",") > -1)
                                {
                                    _EventList.Add(_Event);
                                }
                            }
                        }
                        foreach (Events _Event in txyearList)
                        {
                            if (_Event.TXENDTIME == null || (DateTime.Compare(Convert.ToDateTime(_Event.TXTIME.ToDateString("yyyy-MM-dd")), _today) <= 0
                            && DateTime.Compare(Convert.ToDateTime(_Event.TXENDTIME.ToDateString("yyyy-MM-dd")), _today) >= 0))//查找关联月天数
                            {
                                // Yearly matching compares month and day with WHENTIME, so the
                                // event shows on the same calendar date each year inside its
                                // window.
                                if (_today.ToString("MM-dd") == _Event.WHENTIME.ToDateTime().ToString("MM-dd"))
                                {
                                    _EventList.Add(_Event);
                                }
                            }
                        }
                    }

                    // From the month's rows, this adds those whose WHENTIME falls on this day and
                    // that either have no reminder or are ISTX=1 with TXTYPE 1, ordered by time.
                    // Under CLDTYPE "3", only the TXTYPE 1 case can match.
                    foreach (Events _Event in eventList.Where(p => DateTime.Compare(Convert.ToDateTime(p.WHENTIME.ToDateString("yyyy-MM-dd")), _today) == 0 && (p.ISTX == null || p.ISTX == 0 || (p.ISTX == 1 && p.TXTYPE == 1))).OrderBy(p => p.WHENTIME).ToList())//查找当月[事件]满足添加的数据
                    {
                        _EventList.Add(_Event);
                    }

                    // The full "SJ" list is fetched again for every day. It serves only as the
                    // title fallback below.
                    List<Dic> _ylist = _DicBIZ.FetchDicList("SJ");
                    Model.EventCldCell _EventCldCell = new EventCldCell();//存放当天日历数据
                    int rowindex = 0;
                    foreach (Events _event in _EventList)//添加要显示的数据
                    {
                        Model.EventCldCellData _EventCldCellData = new EventCldCellData();
                        _EventCldCellData.ID = _event.ID.ToInt();
                        _EventCldCellData.TITLE = _event.CONTENT2;
                        if (string.IsNullOrEmpty(_EventCldCellData.TITLE))
                        {
                            // An empty title falls back to the name of the first "SJ" entry whose
                            // DICCODE equals the small type, and then to the big type's name.
                            // Entries are matched by code alone, without regard to their parent.
                            Dic _d = _ylist.FirstOrDefault(p => p.DICCODE == _event.SMALLTYPE);
                            if (_d != null)
                            {
                                _EventCldCellData.TITLE = _d.DICNAME;
                            }
                        }
                        if (string.IsNullOrEmpty(_EventCldCellData.TITLE))
                        {
                            Dic _d = _ylist.FirstOrDefault(p => p.DICCODE == _event.BIGTYPE);
                            if (_d != null)
                            {
                                _EventCldCellData.TITLE = _d.DICNAME;
                            }
                        }
                        _EventCldCellData.STAR = _event.STAR.ToInt();
                        _EventCldCellData.ISTX = _event.ISTX.ToInt();
                        _EventCldCellData.ISSHOW = true;
                        // Row numbers start at 1 within each day, so three events on one day get
                        // 1, 2 and 3.
                        _EventCldCellData.ROWINDEX = rowindex + 1;
                        _EventCldCell.eventCldCellDataList.Add(_EventCldCellData);
                        rowindex++;
                    }

                    result.Data.Add(_EventCldCell);
                }

                result.Success = true;
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
            }
            // Calendar dates are serialized without time ("yyyy-MM-dd"), unlike the list handlers.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd"));
        }

    }
}

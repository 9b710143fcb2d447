/*
 * Serves the diary feature over HTTP. Each handler reads request parameters from the HttpContext,
 * queries or changes diary rows through one database context held by the instance, and writes a
 * JSON-serialized Futil.Result back to the response. Several operations come in pairs: a ...HND
 * method that serializes and writes the result, and a method that returns the Result for reuse.
 * Access to other users' diaries depends on each diary's AUTHTYPE plus per-diary Auth records from
 * SettingBIZ. The same rules report the caller's level, as Reserve in FetchDiary and as OPTYPE in
 * FetchDiaryList. Import reads rows from an uploaded Excel sheet, and export joins entries into
 * HTML for DocxHelper.HtmlToWord.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using Model;

namespace Business
{
    /// <summary>
    /// 业务逻辑类DiaryBIZ 的摘要说明
    /// </summary>
    public class DiaryBIZ
    {
        /// <summary>
        /// Created once per DiaryBIZ instance with the "fyydbconn" connection name. Every method of
        /// this instance uses this one context.
        /// </summary>
        public Callano_DbContext _Fyy_DbContext = new Callano_DbContext("fyydbconn");
        public DicBIZ _DicBIZ = new DicBIZ();
        public DocBIZ _DocBIZ = new DocBIZ();
        public SettingBIZ _SettingBIZ = new SettingBIZ();

        /// <summary>
        /// Used as the page size of the FetchPageList query and also returned in result.PageSize,
        /// so the client can work out the page count from Total.
        /// </summary>
        public int _PageSize = 20;
        public DiaryBIZ()
        {
        }
        #region 显示日记
        /// <summary>
        /// 显示日记 
        /// </summary>
        public void ViewDiaryHND(HttpContext context)
        {
            // Dates in this response are serialized as "yyyy-MM-dd HH:mm", while the list and
            // calendar responses use date only.
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(FetchDiary(context), "yyyy-MM-dd HH:mm"));
        }
         /// <summary>
        /// 显示日记 
        /// </summary>
        public Futil.Result<Model.Diary> FetchDiary(HttpContext context)
        {
            // Runs in two modes. With RAED_DEFAULT_AUTH=1 it loads the current user's diary for
            // DATE and the user's default-permission diary. Otherwise it loads the diary by ID and
            // checks the caller's access. Reserve carries the caller's level as a string, and MSG
            // carries the JSON permission list of the diary that was found.
            Futil.Result<Model.Diary> result = new Futil.Result<Model.Diary>();
            string RAED_DEFAULT_AUTH = context.Request["RAED_DEFAULT_AUTH"];
            string ID = context.Request["ID"];
            string TYPE = context.Request["TYPE"];
            string DATE = context.Request["DATE"];
            Model.Diary diary;
            Model.Diary cond_diary = new Model.Diary();
            try
            {
                // "0" is the starting level. It stays for the owner of a diary and in default-auth
                // mode.
                result.Reserve = "0"; //权限
                if (RAED_DEFAULT_AUTH == "1")
                {
                    // Looks up the current user's diary flagged ISDEFAULTAUTH=1. AddDiary clears
                    // this flag on all of the user's diaries before setting it on one. This diary
                    // supplies the permission list when no diary exists for the requested date.
                    cond_diary = _Fyy_DbContext.Diary.Fetch(new Diary() { ISDEFAULTAUTH = 1,
                        USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID)});

                    // Having no default diary does not stop the lookup. MSG is "[]" here and stays
                    // that way only if no diary is found for the date either; in that case Data is
                    // left unset.
                    if(cond_diary==null)
                    {
                        result.Reserve = "0"; //权限
                        result.MSG = "[]";
                    }

                    // Defaults to today in the same yyyy-MM-dd shape that the SQL compares
                    // against.
                    if (string.IsNullOrEmpty(DATE))
                    {
                        DATE = DateTime.Now.ToString("yyyy-MM-dd");
                    }
                    // DATE_FORMAT cuts the stored DATE down to yyyy-MM-dd, so the time of day is
                    // ignored. The requested date is passed as the @date parameter, and the user
                    // ID goes in as an int from ConvertExt.ToInt.
                    string sql = "select * from diary where userid=" + Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) + " and DATE_FORMAT(DATE,'%Y-%m-%d')=@date";
                    Futil.NHashtable sqlParam = new Futil.NHashtable();
                    sqlParam.Add("date", DATE);
                    diary = _Fyy_DbContext.Diary.Fetch(sql, sqlParam);
                }
                else
                {
                    // Reading a diary by ID needs the ID. Without it the method returns a failed
                    // Result before any query runs.
                    if (string.IsNullOrEmpty(ID))
                    {
                        result.Success = false;
                        result.ErrorString = "缺少参数！";
                        return result;
                    }
                    int diaryid = Futil.ConvertHelper.stringToInt(ID);
                    diary = _Fyy_DbContext.Diary.Fetch(diaryid);
                    if (diary == null)
                    {
                        result.Success = false;
                        result.ErrorString = "未找到！";
                        return result;
                    }

                    // The owner skips every check below and keeps Reserve "0".
                    if (diary.USERID != SessionBIZ.FetchCurrUser().ID)
                    {
                        // A Self diary is refused to anyone except its owner.
                        if (diary.AUTHTYPE == (int)AuthType.Self)
                        {
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                        else if (diary.AUTHTYPE == (int)AuthType.Publication)
                        {
                            result.Reserve = "1"; //权限
                        }
                        else if (diary.AUTHTYPE == (int)AuthType.Spec)
                        {
                            result.Reserve = "2"; //权限
                        }
                        else
                        {
                            // Any other AUTHTYPE falls back to the per-diary Auth records.
                            // IS_Data_Viewable must allow access, and then the OPTYPE of the
                            // matching Auth becomes Reserve. If FetchAuth returns null, Reserve
                            // stays "0".
                            if (_SettingBIZ.IS_Data_Viewable(1, Futil.ConvertExt.ToInt(diary.ID)) == false)
                            {
                                result.Success = false;
                                result.ErrorString = "无权访问！";
                                return result;
                            }
                            else
                            {
                                Model.Auth a = _SettingBIZ.FetchAuth(1, Futil.ConvertExt.ToInt(diary.ID));
                                if(a!=null)
                                    result.Reserve = Futil.ConvertExt.ToInt(a.OPTYPE).ToString(); 
                            }
                        }
                        //非默认权限查看
                        if (TYPE == "1" && result.Reserve != "2")
                        {
                            // A TYPE=1 request from a non-owner passes only when Reserve is "2".
                            // That happens with a Spec diary, or with an Auth record whose OPTYPE
                            // converts to 2. For example, a Publication diary gives "1" and is
                            // refused here.
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                    }
                }

                // A null diary can only be reached in default-auth mode, because the ID branch has
                // already returned on null. MSG then gets the default diary's permission list
                // instead.
                if (diary == null)
                {
                    if (cond_diary != null)
                    {
                        //获取当前的
                        System.Collections.Generic.List<AUTH_JS_JSON> authList = _SettingBIZ.Fetch_Auth_List(1, Futil.ConvertExt.ToInt(cond_diary.ID));

                        result.MSG = Futil.JsonHelper.SerializeObject(authList);
                    }
                }
                else
                {
                    // Data is a one-item list, and MSG carries that diary's Auth list as JSON. The
                    // caller gets the diary and its permissions in a single Result.
                    result.Data = new System.Collections.Generic.List<Diary>();
                    result.Data.Add(diary);
                    //当前选中的权限
                    System.Collections.Generic.List<AUTH_JS_JSON> authList = _SettingBIZ.Fetch_Auth_List(1, Futil.ConvertExt.ToInt(diary.ID));
                    
                    result.MSG = Futil.JsonHelper.SerializeObject(authList);
                }
                
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed Result whose ErrorString holds ex.ToString(),
                // including the stack trace.
                result.Success = false;
                result.ErrorString = ex.ToString();
                return result;
            }
        }
        #endregion

        #region 日记年份导航

        public void FetchDiaryYear(HttpContext context)
        {
            // Returns the distinct years of the current user's diaries, newest first. Each year is
            // an IKey whose name column is 0 and whose value column is the year.
            Futil.Result<Model.IKey> result = new Futil.Result<Model.IKey>();
            try
            {
                // The SQL aliases its columns as name and value for the conversion to IKey. ToList
                // materializes the list before it is put into the Result.
                System.Collections.Generic.List<Model.IKey> list = Futil.ModelConvertHelper <Model.IKey>.ConvertToModel(
                    _Fyy_DbContext.Diary.FetchDataTable(
                    "select distinct 0 name,year(date) value from diary where userid=" +SessionBIZ.FetchCurrUser().ID+ " order by value desc")).ToList();
                
                result.Data = list;
                result.Success = true;
               
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            // This write sits outside try/catch, so a response goes out on both success and
            // failure.
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result));
        }
        #endregion

        #region 获取日记列表

        public void FetchDiaryList(HttpContext context)
        {
            // Builds a paged, sorted and filtered query over diaries. Each row becomes a DiaryEX
            // that carries the author's name and the caller's OPTYPE for it, and the response adds
            // Total and PageSize.
            Futil.Result<DiaryEX> result = new Futil.Result<DiaryEX>();
            try
            {
                string YEAR = context.Request["YEAR"];
                string MONTH = context.Request["MONTH"];
                string PAGEINDEX = context.Request["PAGEINDEX"];
                string KEYWORD = context.Request["KEYWORD"];


                string MEMID = context.Request["MEMID"]; //人员ID

                string FW = context.Request["FW"];  //范围
                
                string ORDERBY = context.Request["ORDERBY"]; //排序类型 1：日记日期；2：阴历日期；3：周；4：内容；5：创建人；

                string ORDERTYPE = context.Request["ORDERTYPE"]; //排序方式 0：倒序；1：正序


                Futil.PagedQuery query = new Futil.PagedQuery();
                query.IdField = "ID";
                query.PageSize = _PageSize;
                // PAGEINDEX is 1-based and defaults to 1. Non-numeric text makes Convert.ToInt32
                // throw, and the catch below turns that into a failed Result.
                query.PageIndex = string.IsNullOrEmpty(PAGEINDEX) ? 1 : Convert.ToInt32(PAGEINDEX);


                if (!string.IsNullOrEmpty(ORDERBY))
                {
                    switch (ORDERBY)
                    {
                        case "1": //日记日期；
                            // The trailing space separates the column from the direction that is
                            // appended after the switch. For example, ORDERBY=1 with ORDERTYPE=0
                            // gives "DATE desc".
                            query.SortClause = "DATE ";
                            break;
                        case "2": //阴历日期；
                            query.SortClause = "LUNARDATE ";
                            break;
                        case "3"://周
                            query.SortClause = "WEEK ";
                            break;
                        case "4"://内容
                            query.SortClause = "CONTENT2  ";
                            break;
                        case "5"://创建人；
                            query.SortClause = "USERID  ";
                            break;

                    }
                    // Any ORDERTYPE other than "0", including a missing one, sorts ascending.
                    query.SortClause += ORDERTYPE == "0" ? "desc" : "asc";
                }
                else
                {
                    // Without ORDERBY, the newest dates come first and ties are ordered by author
                    // ID.
                    query.SortClause = "DATE desc,USERID asc";
                }


                //查询条件
                Model.Diary cond_diary = new Model.Diary();
                //关键字
                if (!string.IsNullOrEmpty(KEYWORD))
                {
                    // The keyword goes on the condition object, not into WhereClause, and is
                    // wrapped in % wildcards. CONTENT2 is the text-only copy of the content that
                    // AddDiary makes with GetHtmlText.
                    cond_diary.CONTENT2 = "%" + KEYWORD + "%";
                }
                if (!string.IsNullOrEmpty(YEAR))
                {
                    // YEAR is the first clause, so it needs no " and " prefix. Convert.ToInt32
                    // throws on non-numeric input before the SQL text is built.
                    query.WhereClause = query.WhereClause+ "year(DATE)=" + Convert.ToInt32(YEAR);
                }
                if (!string.IsNullOrEmpty(MONTH))
                {
                    // " and " is added only when a clause already exists. For example, YEAR=2023
                    // with MONTH=5 gives "year(DATE)=2023 and month(DATE)=5".
                    if (!string.IsNullOrEmpty(query.WhereClause)) query.WhereClause += " and ";
                    query.WhereClause = query.WhereClause+ "month(DATE)=" + Convert.ToInt32(MONTH);
                }
                // FW=2 widens the list beyond the caller's own diaries. It includes their own
                // rows, rows with authtype 2 or 3, and rows with authtype 4 that the
                // BuildAuthWhere(1) fragment admits. Any other FW limits the list to the caller's
                // own diaries, through cond_diary.USERID.
                if (FW == "2")
                {
                    if(!string.IsNullOrEmpty(query.WhereClause)) query.WhereClause += " AND ";
                    // The parenthesis opened here is closed by "))" after the BuildAuthWhere
                    // fragment. This groups the OR alternatives so they join the year and month
                    // clauses with AND.
                    query.WhereClause += " (userid=" + SessionBIZ.FetchCurrUser().ID + " OR";
                    query.WhereClause += " authtype=2 OR";
                    query.WhereClause += " authtype=3 OR";
                    query.WhereClause += " (authtype=4 AND";
                    // The BuildAuthWhere(1) text is placed straight after "AND", inside the inner
                    // parenthesis opened before authtype=4.
                    query.WhereClause = query.WhereClause+ _SettingBIZ.BuildAuthWhere(1) + "))";
                    if (!string.IsNullOrEmpty(MEMID))
                    {

                        // MEMID is looked up in the person table, and the user is matched through
                        // usercode. If no user matches, no author filter is added and the list
                        // keeps every visible author. MEMID is only read when FW=2.
                        Model.Users cond_user = _Fyy_DbContext.Users.Fetch("select * from users where usercode=(select usercode from person where id=" + Convert.ToInt32(MEMID) + ")");
                        if (cond_user != null)
                        {
                            query.WhereClause = query.WhereClause + " and userid=" + Futil.ConvertExt.ToInt(cond_user.ID);
                        }
                    }

                }
                else
                {
                    // Outside FW=2, rows are restricted to the current user through the condition
                    // object rather than WhereClause.
                    cond_diary.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                }
                //日记权限
                System.Collections.Generic.List<Auth> authList = _SettingBIZ.FetchAuthList(1);

                // The Auth list loaded just above is fetched once and searched in memory for each
                // row below, so there is no Auth query per diary.
                System.Collections.Generic.List<Model.Diary> diaryList = _Fyy_DbContext.Diary.FetchPageList(cond_diary, query);

                //人员filter sql
                string members_wh = "";
                if (!string.IsNullOrEmpty(query.WhereClause))
                {
                    // Author names come from one user query. It covers the current user plus
                    // everyone who has a diary matching the same WhereClause. Keyword conditions
                    // on cond_diary are not part of this subquery, so the set can be wider than
                    // the page.
                    members_wh = " or id in (select distinct userid from diary where " + query.WhereClause + ")";
                }
                System.Collections.Generic.List<Model.Users> usersList = (_Fyy_DbContext.Users.FetchList("select * from users where id=" + SessionBIZ.FetchCurrUser().ID + members_wh));
                
                result.Data = new System.Collections.Generic.List<DiaryEX>();
                foreach (Model.Diary _diary in diaryList)
                {
                    // DiaryEX wraps the stored row and adds the display fields filled in below.
                    DiaryEX exdiary = new DiaryEX(_diary);
                    //创建人
                    Model.Users user = usersList.FirstOrDefault(p => p.ID == Futil.ConvertExt.ToInt(_diary.USERID));
                    // A diary whose author is not in usersList keeps USERNAME unset.
                    if (user != null)
                    {
                        exdiary.USERNAME = user.USERNAME;
                    }
                    //本人日记
                    if (_diary.USERID == Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                    {
                        // The caller's own diaries report OPTYPE 0, matching the "0" that
                        // FetchDiary gives an owner.
                        exdiary.OPTYPE = 0;
                    }
                    else
                    {
                        // For other people's diaries, AUTHTYPE maps to an operation level: Self
                        // gives None, Publication gives R and Spec gives W. Any other value uses
                        // the per-diary Auth record.
                        if (exdiary.AUTHTYPE == (int)AuthType.Self)
                        {
                            exdiary.OPTYPE = (int)OpType.None;
                        }
                        else if (exdiary.AUTHTYPE == (int)AuthType.Publication)
                        {
                            exdiary.OPTYPE = (int)OpType.R;
                        }
                        else if (exdiary.AUTHTYPE == (int)AuthType.Spec)
                        {
                            exdiary.OPTYPE = (int)OpType.W;
                        }
                        //单独权限设置
                        else
                        {
                            // The first Auth whose DATAID equals the diary ID supplies OPTYPE. If
                            // none matches, OPTYPE keeps its DiaryEX value.
                            Model.Auth auth = authList.FirstOrDefault(p => p.DATAID == Futil.ConvertExt.ToInt(_diary.ID));
                            if (auth != null)
                            {
                                exdiary.OPTYPE = Futil.ConvertExt.ToInt(auth.OPTYPE);
                            }
                        }
                    }
                    result.Data.Add(exdiary);
                }
                
                result.Success = true;
                // Total comes from a separate count over the same query object.
                result.Total = _Fyy_DbContext.Diary.FetchCount(query);
                result.PageSize = _PageSize;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            // Dates in the list are serialized as date only.
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result,"yyyy-MM-dd"));
        }

        #endregion

        #region 获取日记日历
        /// <summary>
        /// Returns every diary of the current user in one month, with no paging, for a calendar
        /// view.
        /// </summary>
        public void FetchDiaryCld(HttpContext context)
        {
            Futil.Result<Model.Diary> result = new Futil.Result<Model.Diary>();
            try
            {
                string YEAR = context.Request["YEAR"];
                string MONTH = context.Request["MONTH"];

                string wh = string.Empty;
                // If YEAR or MONTH is missing, the method returns without writing any response. It
                // does not send a failed Result.
                if (string.IsNullOrEmpty(YEAR))
                {
                    return ;
                }
                if (string.IsNullOrEmpty(MONTH))
                {
                    return ;
                }
                
                //查询条件

                wh += "year(DATE)=" + Convert.ToInt32(YEAR);

                wh += " and ";

                // For example, YEAR=2023 and MONTH=5 give "year(DATE)=2023 and month(DATE)=5", and
                // the user ID is appended after that.
                wh += "month(DATE)=" + Convert.ToInt32(MONTH);

                result.Data = _Fyy_DbContext.Diary.FetchList("select * from Diary where " + wh + " and userid=" + SessionBIZ.FetchCurrUser().ID);

                result.Success = true;

            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result, "yyyy-MM-dd"));
        }
        #endregion

        #region 保存日记
        #region 保存日记【业务2】
        /// <summary>
        /// 保存日记 
        /// </summary>
        public void AddDiaryHND(HttpContext context)
        {
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(AddDiary(context)));
        }
        /// <summary>
        /// 保存日记 
        /// </summary>
        public Futil.Result<int> AddDiary(HttpContext context)
        {
            // Inserts a diary when ID is empty and updates it otherwise, then applies the
            // default-permission flag and the permission settings. Data returns the saved diary's
            // ID. The ending Success and ErrorString come from the last database or SettingBIZ
            // step that ran.
            Futil.Result<int> result = new Futil.Result<int>();
            try
            {

                string ID = context.Request["ID"];
                string DATE = context.Request["DATE"];
                string WEATHER = context.Request["WEATHER"];
                string MOOD = context.Request["MOOD"];
                string CONTENT = context.Request["CONTENT"];
                
                string AFFIXGUID = context.Request["AFFIXGUID"];
                string AUTHTYPE = context.Request["AUTHTYPE"];
                string AUTH = context.Request["AUTH"]; //权限人json
                string ISDEFAULTAUTH = context.Request["ISDEFAULTAUTH"];//是否设为默认
                //服务器解码
                CONTENT = System.Web.HttpUtility.UrlDecode(CONTENT);
                
                // DATE is required for both insert and update.
                if (string.IsNullOrEmpty(DATE))
                {
                    result.Success = false;
                    result.ErrorString = "请输入日期!";
                    return result;
                }
                // After decoding, only the exact empty HTML skeleton is rejected as having no
                // content.
                if (CONTENT == "<html><head></head><body></body></html>")
                {
                    result.Success = false;
                    result.ErrorString = "请输入内容!";
                    return result;
                }

                Model.Diary diary = new Model.Diary();
                if (!string.IsNullOrEmpty(ID))
                {
                    // Editing starts from the stored row, so fields that are not set below keep
                    // their stored values.
                    diary = _Fyy_DbContext.Diary.Fetch(Convert.ToInt32(ID));
                    
                    if (diary == null)
                    {
                        result.Success = false;
                        result.ErrorString = "无此ID!";
                        return result;
                    }
                    //非创建人仅在拥有修改权限时可更新
                    if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) != diary.USERID)
                    {
                        Model.Auth auth = _SettingBIZ.FetchAuth(1, Futil.ConvertExt.ToInt(diary.ID));
                        // A non-owner may edit a Spec diary. They may also edit a diary that is
                        // neither Self nor Publication when its Auth record's OPTYPE equals
                        // ViewType.Writeable. A Self or Publication diary, or a missing Auth, is
                        // refused.
                        if (diary.AUTHTYPE != (int)AuthType.Spec && (diary.AUTHTYPE == (int)AuthType.Self || diary.AUTHTYPE == (int)AuthType.Publication || auth == null || auth.OPTYPE != (int)ViewType.Writeable))
                        {
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                    }
                }
                
                // Derived fields are recomputed from DATE and CONTENT on every save: lunar date,
                // text-only copy, weekday and edit time.
                diary.DATE = Futil.ConvertHelper.stringToDateTime(DATE);
                diary.LUNARDATE = Futil.CnCanlendar_nongli.GetChineseDateTime(Futil.ConvertExt.ToDateTime(diary.DATE));
                if (!string.IsNullOrEmpty(WEATHER))
                {
                    diary.WEATHER = Convert.ToInt32(WEATHER);
                }
                if (!string.IsNullOrEmpty(MOOD))
                {
                    diary.MOOD = Convert.ToInt32(MOOD);
                }
                diary.CONTENT = CONTENT;
                // CONTENT2 holds the HTML-stripped text that the keyword search in the list and
                // export matches against.
                diary.CONTENT2 = Futil.BaseHelper.GetHtmlText(CONTENT);
                diary.WEEK = Futil.BaseHelper.CaculateWeekDay(Futil.ConvertExt.ToDateTime(diary.DATE));
                diary.EDITTIME = DateTime.Now;

                Futil.ExecuteResult res = new Futil.ExecuteResult();
                // A fresh Diary's ID is not greater than 0, so new entries take the insert branch
                // and loaded ones take the update branch.
                if (diary.ID > 0)
                {
                    //只有创建人能再修改权限
                    if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == diary.USERID)
                    {
                        // Only the owner can change AUTHTYPE. A permitted editor who is not the
                        // owner leaves it as stored.
                        diary.AUTHTYPE = Convert.ToInt32(AUTHTYPE);
                    }
                    
                    // On update, AFFIXGUID changes only when the sent value contains "_".
                    // Underscores are removed before it is stored, and otherwise the stored value
                    // is kept.
                    if (!string.IsNullOrEmpty(AFFIXGUID) && AFFIXGUID.Contains("_"))
                    {
                        diary.AFFIXGUID = AFFIXGUID.Replace("_", string.Empty);
                    }
                    res = _Fyy_DbContext.Diary.Update(diary);
                    
                }
                else
                {
                    // A new entry gets the AFFIXGUID as sent, a new DIAGUID, the current user as
                    // owner and ADDTIME now.
                    diary.AFFIXGUID = AFFIXGUID;
                    diary.AUTHTYPE = Convert.ToInt32(AUTHTYPE);
                    diary.DIAGUID = Guid.NewGuid().ToString();
                    diary.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                    diary.ADDTIME = DateTime.Now;
                    res = _Fyy_DbContext.Diary.Insert(diary);
                    if (res.Success)
                    {
                        // The new ID is copied back so the returned Data and the permission calls
                        // below point at the inserted row.
                        diary.ID = res.ID;
                    }
                }


                if (res.Success)
                {
                    result.Data = new System.Collections.Generic.List<int>();
                    
                    result.Data.Add(Futil.ConvertExt.ToInt(diary.ID));
                    //只有本人的才能添加权限设置
                    if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == diary.USERID)
                    {
                        if (ISDEFAULTAUTH == "1")
                        {
                            // The flag is cleared on all of the user's diaries before it is set on
                            // this one. If either step fails, the method returns at once, but the
                            // diary itself has already been saved.
                            res = _Fyy_DbContext.Diary.ExecuteSQLWithResult("update diary set isdefaultauth=0 where userid="+diary.USERID);
                            if (!res.Success)
                            {
                                result.Success = res.Success;
                                result.ErrorString = res.ResultString;
                                return result;
                            }
                            diary.ISDEFAULTAUTH = 1;
                            res = _Fyy_DbContext.Diary.Update(diary);
                            if (!res.Success)
                            {
                                result.Success = res.Success;
                                result.ErrorString = res.ResultString;
                                return result;
                            }
                        }
                        //权限设置
                        if (!string.IsNullOrEmpty(AUTH))
                        {
                            // AUTH is used only with AUTHTYPE "4", where SaveAuth stores it for
                            // this diary. With any other AUTHTYPE, a non-empty AUTH deletes the
                            // diary's Auth records. An empty AUTH leaves them untouched.
                            if (AUTHTYPE == "4")
                            {
                                if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == diary.USERID)
                                {
                                    //添加权限
                                    res = _SettingBIZ.SaveAuth(AUTH, 1, Futil.ConvertExt.ToInt(diary.ID));
                                }
                            }
                            else
                            {
                                res = _SettingBIZ.DelAuth(1, Futil.ConvertExt.ToInt(diary.ID));
                            }
                        }
                    }
                }

                // res may come from the save, the default-flag update, or SaveAuth/DelAuth,
                // whichever ran last.
                result.Success = res.Success;
                result.ErrorString = res.ResultString;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
                return result;
            }
        }
        #endregion
        #endregion

        #region 删除日记
        #region 删除日记【业务2】
        /// <summary>
        /// 删除日记 
        /// </summary>
        public void DelDiaryHND(HttpContext context)
        {
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(DelDiary(context)));
        }
        /// <summary>
        /// 删除日记 
        /// </summary>
        public Futil.Result DelDiary(HttpContext context)
        {
            // Deletes a diary by ID, but only for its owner.
            Futil.Result result = new Futil.Result();
            try
            {
                string ID = context.Request["ID"];
                if (string.IsNullOrEmpty(ID))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }
                int diaryid = Futil.ConvertHelper.stringToInt(ID);
                Model.Diary diary = _Fyy_DbContext.Diary.Fetch(diaryid);
                // A missing diary and another user's diary both give the same "not found" error,
                // so the response does not show whether the ID exists.
                if (diary == null  || diary.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                //删除
                Futil.ExecuteResult res = _Fyy_DbContext.Diary.Delete(diaryid);
                // The delete result is passed through unchanged.
                result.Success = res.Success;
                result.ErrorString = res.ResultString;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
                return result;
            }
        }
        #endregion
        #endregion

        #region 导入日记
        public void ImportDiaryHND(HttpContext context)
        {
            // Passing null makes ImportDiary upload the file itself through DocBIZ.Upload.
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(ImportDiary(context, null)));
        }
        public void UploadDiaryOKHND(HttpContext context)
        {
            // Here the upload is finished by DocBIZ.UploadOK first. If the returned url is empty,
            // no response is written.
            Model.FileURL fileURL = _DocBIZ.UploadOK(context);

            if (!string.IsNullOrEmpty(fileURL.url))
            {
                Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(ImportDiary(context, fileURL)));
            }
        }

        /// <summary>
        /// Imports diaries from an Excel file whose sheet has date and content columns. It
        /// validates every row first and then inserts them one by one for the current user.
        /// </summary>
        public Futil.Result ImportDiary(HttpContext context, Model.FileURL fileURL)
        {
            Futil.Result result = new Futil.Result();
            try
            {
                if (fileURL == null)
                {
                    fileURL = _DocBIZ.Upload(context);
                }

                // The site-relative url gets a "~" prefix and is mapped to a physical path. The
                // using block disposes the ExcelHelper when import ends, even on an early return.
                using (Futil.ExcelHelper excel = new Futil.ExcelHelper(context.Server.MapPath("~" + fileURL.url)))
                {
                    //Excel读到DataTable
                    DataTable dt = excel.ExcelToDataTable(string.Empty, true);

                    //数据检测
                    int i = 1;
                    // The first pass checks every row before any insert, so one bad row means
                    // nothing is written. i counts rows from 1 for the error messages. A missing
                    // column makes the DataRow indexer throw, and the outer catch reports it.
                    foreach (DataRow dr in dt.Rows)
                    {
                        string date = dr["日期"].ToString();
                        string content = dr["内容"].ToString();
                        if (string.IsNullOrEmpty(date))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行日期为空！";
                            return result;
                        }

                        try
                        {
                            // The parse is done only to validate the date. It uses
                            // Convert.ToDateTime with the current culture, the same call the
                            // insert loop repeats.
                            Convert.ToDateTime(date);
                        }
                        catch
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行日期格式不对！";
                            return result;
                        }

                        if (string.IsNullOrEmpty(content))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行内容为空！";
                            return result;
                        }

                        i++;
                    }

                    //写入库
                    foreach (DataRow dr in dt.Rows)
                    {
                        //构建
                        DateTime DATE = Convert.ToDateTime(dr["日期"].ToString());
                        string CONTENT = dr["内容"].ToString();
                        Model.Diary diary = new Model.Diary();
                        diary.DATE = DATE;
                        diary.LUNARDATE = Futil.CnCanlendar_nongli.GetChineseDateTime(DATE);
                        diary.WEEK = Futil.BaseHelper.CaculateWeekDay(DATE);
                        diary.CONTENT = CONTENT;
                        // Imported text is stored unchanged in both CONTENT and CONTENT2, without
                        // the GetHtmlText stripping that AddDiary does. AUTHTYPE and AFFIXGUID are
                        // not set here.
                        diary.CONTENT2 = CONTENT;
                        diary.ADDTIME = DateTime.Now;
                        diary.EDITTIME = DateTime.Now;
                        diary.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                        Futil.ExecuteResult res = _Fyy_DbContext.Diary.Insert(diary);
                        // One failed insert stops the loop, but rows already inserted stay in the
                        // table.
                        if (!res.Success)
                        {
                            result.Success = false;
                            result.ErrorString = res.ResultString;
                            return result;
                        }
                    }

                    result.Success = true;
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
                return result;
            }
        }
        #endregion

        #region 日记导出
        /// <summary>
        /// 日记导出 
        /// </summary>
        public void DiaryExportHND(HttpContext context)
        {
            // Collects the current user's diaries, filtered by optional year, month and keyword,
            // and passes them to DocxHelper.HtmlToWord as one HTML document. Failures are written
            // as plain text.
            try
            {
                string fn = "日记导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";

                string wh = string.Empty;

                string YEAR = context.Request["YEAR"];
                string MONTH = context.Request["MONTH"];
                string KEYWORD = context.Request["KEYWORD"];

                // The export is always limited to the caller's own diaries. There is no FW scope
                // option here as there is in the list.
                wh = "userid=" + SessionBIZ.FetchCurrUser().ID;

                if (!string.IsNullOrEmpty(YEAR))
                {
                    wh += " and ";
                    wh = wh + "year(DATE)=" + Convert.ToInt32(YEAR);
                }
                if (!string.IsNullOrEmpty(MONTH))
                {
                    wh += " and ";
                    wh = wh + "month(DATE)=" + Convert.ToInt32(MONTH);
                }
                if (!string.IsNullOrEmpty(KEYWORD))
                {
                    wh += " and ";
                    // Unlike the year and month, the keyword is bound as the @content2 parameter
                    // and matched against the text-only CONTENT2 column.
                    wh += "content2 like @content2";
                }


                Futil.NHashtable param = new Futil.NHashtable();
                // The parameter is added even without a keyword. In that case the SQL text never
                // refers to it.
                param.Add("content2", "%" + KEYWORD + "%");

                // The output column aliases are the names read in the loop below, and rows come
                // out oldest first.
                string sql = "select date_format(date, '%Y-%m-%d') as 日期,content as 内容 from diary where " + wh+" order by date asc";

                System.Data.DataTable dt = _Fyy_DbContext.Diary.FetchDataTable(sql,param);

                string html = string.Empty;
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    // Each entry is written as a date line followed by its content and a blank
                    // line.
                    html += dr["日期"] + "<br/>";
                    html += dr["内容"] + "<br/><br/>";
                }
                // Entries saved through AddDiary can carry the <html><head></head><body> wrapper
                // that its empty check matches. Those tags are removed from the joined text so
                // that only one wrapper surrounds the whole result.
                html = html.Replace("<html>", "");
                html = html.Replace("</html>", "");
                html = html.Replace("<head></head><body>", "");
                html = html.Replace("</body>", "");

                html = "<html><head></head><body>" + html + "</body></html>";
                Futil.DocxHelper.HtmlToWord(html);
            }
            catch (Exception e)
            {
                // Errors are written straight to the response as text that includes the full
                // exception.
                context.Response.Write("对不起，导出异常：" + e.ToString());
            }
        }
        #endregion
    }
}

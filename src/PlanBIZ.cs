/*
 * Serves the signed-in user's plan records over HTTP. Handler methods read request parameters,
 * query or change rows of the Plan table through _Callano_DbContext, and write a serialized Result
 * back through HttpHelper. Most lookups compare the plan's USERID with
 * SessionBIZ.FetchCurrUser().ID and answer as if the plan were missing when they differ. Deleting
 * a plan only sets PLANSTATUS to -100, which the list, label, export and calendar queries filter
 * out. FetchPlanList and FetchCount share one built where clause, and BuildTodoWhere supplies the
 * date-range condition that the list, the counts and the calendar day filters rely on.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Security;  
using System.Collections.Generic;
using System.Text;
using Model;
using Futil;

namespace Business
{
    /// <summary>
    /// Each handler builds its own SQL or filter object and adds the session user's id to it, so
    /// results are limited to the caller's own plans.
    /// </summary>
    public class PlanBIZ
    {

        /// <summary>
        /// Every query in this class goes through this context, which is created per PlanBIZ
        /// instance from the connection name given to its constructor.
        /// </summary>
        public Model.Callano_DbContext _Callano_DbContext = new Model.Callano_DbContext("fyydbconn");
        /// <summary>
        /// Used by ImportPlan to turn the priority and status text in a spreadsheet into stored
        /// codes.
        /// </summary>
        public DicBIZ _DicBIZ = new DicBIZ();
        /// <summary>
        /// Supplies the uploaded file's URL that ImportPlan opens as a spreadsheet.
        /// </summary>
        public DocBIZ _DocBIZ = new DocBIZ();
        public SettingBIZ SettingBIZ = new SettingBIZ();

        /// <summary>
        /// FetchPlanList overwrites this field: 5 when the inbox is shown, 10 during the four-pass
        /// XIANGXIAN query. Because it is an instance field, a value set by one call stays for
        /// later calls on the same instance.
        /// </summary>
        public int _PageSize = 20; //默认20

        //根据guid获取plan
        public Plan FetchPlanByGUID(string guid)
        {
            // Looks up by a Plan whose only set field is PLANGUID. Unlike FetchPlan, it does not
            // compare USERID with the session user.
            return _Callano_DbContext.Plan.Fetch(new Plan { PLANGUID = guid });
        }

        /// <summary>
        /// 以JSON输出计划信息
        /// </summary>
        /// <param name="context"></param>
        public void ViewPlanHND(HttpContext context)
        {
            // Serializes whatever FetchPlan returns, failures included, with dates cut to minute
            // precision.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(FetchPlan(context), "yyyy-MM-dd HH:mm"));
        }

        #region 获取计划信息
        /// <summary>
        /// 获取计划信息
        /// </summary>
        /// <param name="context"></param>
        public Result<PlanEx> FetchPlan(HttpContext context)
        {
            // Returns a list holding exactly one PlanEx on success. A missing plan and a plan
            // owned by someone else give the same failure message.
            Result<PlanEx> result = new Result<PlanEx>();
            string id = context.Request["ID"];
            string type = context.Request["TYPE"];
            string guid = context.Request["GUID"];
            try
            {
                // Reserve is set before any early return, so every response from this method
                // carries "0" there.
                result.Reserve = "0";
                // Either ID or GUID must be present; when both are sent, the numeric ID wins and
                // GUID is ignored.
                if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(guid))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }
                Plan plan;
                if (!string.IsNullOrEmpty(id))
                {
                    int iid = ConvertHelper.stringToInt(id);
                    plan = _Callano_DbContext.Plan.Fetch(iid);
                }
                else
                {
                    plan = _Callano_DbContext.Plan.Fetch(new Plan { PLANGUID = guid });
                }
                // The ownership check also covers the GUID path, so knowing another user's GUID
                // gives only the not-found message.
                if (plan == null || plan.USERID != SessionBIZ.FetchCurrUser().ID) //不是该用户的计划
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                PlanEx item = new PlanEx(plan);
                result.Success = true;
                result.Data = new List<PlanEx>();
                result.Data.Add(item);
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // The full exception text, stack trace included, is returned to the caller in
                // ErrorString.
                result.ErrorString = ex.ToString();
                return result;
            }
        }

        /// <summary>
        /// 获取计划信息
        /// </summary>
        /// <param name="id">计划id</param>
        /// <returns>计划对象</returns>
        public Plan FetchPlan(int id)
        {
            // Returns null both when no row exists and when the row belongs to another user, so a
            // caller cannot tell the two apart.
            var f = _Callano_DbContext.Plan.Fetch(id);
            if (f == null)
            {
                return null;
            }
            var pUserId = f.USERID;
            var cUserId = SessionBIZ.FetchCurrUser().ID;
            if (pUserId != cUserId) //不是该用户的计划
            {
                return null;
            }
            return f;
        }
        #endregion

        /// <summary>
        /// 获取计划所有相关年份
        /// </summary>
        /// <param name="context"></param>
        public void FetchPlanYear(HttpContext context)
        {
            // Lists the distinct years of the user's plans, newest first, as IKey items for a year
            // picker.
            Result<IKey> result = new Result<IKey>();
            try
            {
                StringBuilder sbSQL = new StringBuilder();
                // ifnull falls back to ADDTIME when STARTTIME is empty, so a plan with no start
                // time is filed under the year it was created. No PLANSTATUS condition is applied
                // here, so years of plans marked -100 are listed too.
                sbSQL.Append("select distinct 0 name,year(ifnull(starttime,addtime)) value from plan where userid=").Append(SessionBIZ.FetchCurrUser().ID).Append(" order by value desc");
                var t = ModelConvertHelper<IKey>.ConvertToModel(_Callano_DbContext.Plan.FetchDataTable(sbSQL.ToString())).ToList();
                result.Data = t;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// 获取计划列表
        /// </summary>
        /// <param name="context"></param>
        public void FetchPlanList(HttpContext context)
        {
            // Data collects PlanEx rows, and OBJ2 carries the per-status counts from FetchCount.
            Result<PlanEx, PlanCount> result = new Result<PlanEx, PlanCount>();
            result.Data = new List<PlanEx>();
            try
            {
                String iYear = context.Request["YEAR"];//年份
                String iMonth = context.Request["MONTH"];//月份
                String iDay = context.Request["DAY"];//日子
                String fromCld = context.Request["FROMCLD"];//是否来自日历日
                String pageIndex = context.Request["PAGEINDEX"];//分页
                String pid = context.Request["PID"];////父id  -1 是全部
                String xiangxian = context.Request["XIANGXIAN"];//是否享娴
                String showinbox = context.Request["SHOWINBOX"];//是否显示在首页的收件箱
                String keyword = context.Request["KEYWORD"];//搜索关键词
                String jhfl = context.Request["JHFL"];//查询的计划分类
                String jhzt = context.Request["JHZT"];//查询的计划状态
                String orderby = context.Request["ORDERBY"];//排序字段
                String ordertype = context.Request["ORDERTYPE"];//排序类型
                String memid = context.Request["MEMID"];//是否显示已完成的计划

                // Any SHOWINBOX value other than "true" keeps the field's current value, which is
                // 20 on a fresh instance.
                _PageSize = showinbox == "true" ? 5 : _PageSize;



                // With XIANGXIAN "true" the loop runs four passes. Pass i filters PRIORIRY_CODE =
                // i and appends up to 10 rows to the same Data list, so one response can hold four
                // groups. Any other value runs once.
                var queryTime = xiangxian == "true" ? 4 : 1;//享娴的话查询4次，将结果集取出
                for (int i = 1; i <= queryTime; i++)
                {
                    NHashtable hashtable = new NHashtable();
                    PagedQuery query = new PagedQuery();
                    query.IdField = "ID";
                    query.PageSize = _PageSize;
                    // Every pass uses the same page index. Non-numeric PAGEINDEX makes
                    // Convert.ToInt32 throw, and the catch below reports it.
                    query.PageIndex = string.IsNullOrEmpty(pageIndex) ? 1 : Convert.ToInt32(pageIndex);


                    //排序
                    if (!string.IsNullOrEmpty(orderby))//前台传进来排序字段
                    {
                        // Maps ORDERBY codes 1 to 8 to a column, then appends the direction and
                        // ADDTIME as a tie-breaker. Example: ORDERBY "3" with ORDERTYPE "0" gives
                        // "STARTTIME desc,ADDTIME desc". Any ORDERTYPE other than "0", a missing
                        // one included, sorts ascending.
                        switch (orderby)
                        {
                            case "1":
                                query.SortClause = "PLANNAME ";
                                break;
                            case "2":
                                query.SortClause = "PLANSTATUS ";
                                break;
                            case "3":
                                query.SortClause = "STARTTIME ";
                                break;
                            case "4":
                                query.SortClause = "ENDTIME  ";
                                break;
                            case "5":
                                query.SortClause = "REALSTARTTIME  ";
                                break;
                            case "6":
                                query.SortClause = "REALENDTIME  ";
                                break;
                            case "7":
                                query.SortClause = "PLANTYPE ";
                                break;
                            case "8":
                                query.SortClause = "PRIORIRY_CODE ";
                                break;
                        }
                        query.SortClause += ordertype == "0" ? "desc" : "asc";
                        query.SortClause += ",ADDTIME desc";
                    }
                    else//没有传进来就是默认排序
                    {
                        // The default puts lower status codes first and, within a status, the
                        // newest plans first.
                        query.SortClause = "PLANSTATUS asc,ADDTIME desc";
                    }


                    // The explicit "is null" is required because in SQL NULL<>-100 is not true, so
                    // plans without a status would otherwise vanish together with the logically
                    // deleted ones.
                    query.WhereClause = "(PLANSTATUS<>-100 or PLANSTATUS is null)";

                    // Fields set on this Plan (PID, PLANSTATUS, PRIORIRY_CODE) go to FetchPageList
                    // together with the where clause. They are not part of the text passed to
                    // FetchCount.
                    Plan plan = new Plan();
                    if (!string.IsNullOrEmpty(pid))
                    {
                        // "-1" leaves PID unset, so plans at every level are listed; any other
                        // value is converted and used as the parent id.
                        if (pid != "-1")//pid等于-1为 查询全部 如果pid小于-1
                        {
                            plan.PID = ConvertHelper.ConvertToIntWithMinValue(pid);
                        }
                    }
                    else
                    {
                        // With no PID, the list shows only top-level plans (PID 0) unless FROMCLD
                        // is "1", in which case no PID filter is set at all.
                        if (fromCld != "1") //传过来fromCld：1是从日历跳过来查询的pid=0else 。
                            plan.PID = 0;//传过来 没有pid 就默认为 父计划  PID为0
                    }
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        if (!string.IsNullOrEmpty(query.WhereClause)) { query.WhereClause += " and "; }
                        // The keyword is bound as a parameter wrapped in % on both sides, so it
                        // matches anywhere in the name or the content.
                        query.WhereClause += "(PLANNAME like @PLANNAME or CONTENT like @CONTENT)";
                        hashtable.Add("PLANNAME", "%" + keyword + "%");
                        hashtable.Add("CONTENT", "%" + keyword + "%");
                    }
                    if (!string.IsNullOrEmpty(jhfl))
                    {
                        if (!string.IsNullOrEmpty(query.WhereClause)) { query.WhereClause += " and "; }
                        query.WhereClause += "PLANTYPE = @PLANTYPE";
                        hashtable.Add("PLANTYPE", jhfl);
                    }

                    // Empty JHZT or "0" means no status filter. "4" does not filter by status; it
                    // switches the date fields to today. Other values become a PLANSTATUS filter,
                    // and non-numeric text throws.
                    if (!string.IsNullOrEmpty(jhzt) && !"0".Equals(jhzt))
                    {
                        if ("4" == jhzt)//今日查询
                        {
                            iYear = DateTime.Now.Year.ToString();//年份
                            iMonth = DateTime.Now.Month.ToString();//月份
                            iDay = DateTime.Now.Day.ToString();//日子
                        }
                        else //表示是查询某个 特定的计划状态
                        {
                            plan.PLANSTATUS = Convert.ToInt32(jhzt);
                        }
                    }
                    //日历三级联动 按年/月/日查询。
                    var todoDateStr = string.Empty;
                    // With DAY given, the range test from BuildTodoWhere replaces the ADDTIME year
                    // and month filters. YEAR and MONTH must also be valid then: a missing one
                    // converts to 0, and the DateTime constructor throws.
                    if (!string.IsNullOrEmpty(iDay))//日子不为空
                    {
                        var tmpDate = new DateTime(Convert.ToInt32(iYear), Convert.ToInt32(iMonth), Convert.ToInt32(iDay)).ToDateString("yyyy-MM-dd");
                        todoDateStr = BuildTodoWhere(tmpDate);
                    }
                    else //没有指定日是，就看有没有指定月或者年
                    {
                        // Without a day, the filter uses the plan's creation time (ADDTIME), not
                        // its start time, and YEAR and MONTH can be used alone or together.
                        if (!string.IsNullOrEmpty(iYear))
                        {
                            if (!string.IsNullOrEmpty(query.WhereClause)) { query.WhereClause += " and "; }
                            query.WhereClause += "year(ADDTIME)=@ADDYEAR";
                            hashtable.Add("ADDYEAR", iYear);
                        }
                        if (!string.IsNullOrEmpty(iMonth))
                        {
                            if (!string.IsNullOrEmpty(query.WhereClause)) { query.WhereClause += " and "; }
                            query.WhereClause += "month(ADDTIME)=@ADDMONTH";
                            hashtable.Add("ADDMONTH", iMonth);
                        }
                    }
                    //优先级别  按计划优先级查询 
                    if (queryTime != 4)
                    {
                        if (!string.IsNullOrEmpty(xiangxian))
                        {
                            plan.PRIORIRY_CODE = ConvertHelper.ConvertToIntWithMinValue(xiangxian);
                        }
                    }
                    else //享娴的时候。取出三级标签的分类
                    {
                        // Each of the four passes filters one priority code and uses 10 rows per
                        // page. The field keeps the value 10 after this request.
                        plan.PRIORIRY_CODE = i;
                        _PageSize = 10;
                        query.PageSize = _PageSize;
                    }

                    if (!string.IsNullOrEmpty(query.WhereClause)) { query.WhereClause += " and "; }
                    // The session user's id is appended to every pass, so no other user's rows
                    // reach FetchPageList or the counts.
                    query.WhereClause += " userid=" + SessionBIZ.FetchCurrUser().ID.ToInt(); //自己计划

                    // Taken before the day range is appended, so FetchCount counts all matching
                    // plans and adds its own range for the current date.
                    var todoWhere = query.WhereClause;
                    if (!string.IsNullOrEmpty(todoDateStr))
                    {
                        if (!string.IsNullOrEmpty(query.WhereClause)) { query.WhereClause += " and "; }
                        query.WhereClause += todoDateStr;
                    }
                    // Counts are computed only in single-pass mode; the four-pass XIANGXIAN mode
                    // leaves OBJ2 unset.
                    if (queryTime == 1) //查询一次即可，主要用来查询Count
                    {
                        var tcount = FetchCount(todoWhere, hashtable);
                        result.OBJ2 = tcount;
                    }
                    // The parameters must be attached before the fetch so that @PLANNAME,
                    // @CONTENT, @PLANTYPE, @ADDYEAR and @ADDMONTH are bound.
                    query.ParamList = hashtable;
                    var list = _Callano_DbContext.Plan.FetchPageList(plan, query);
                    foreach (var f in list)
                    {
                        PlanEx item = new PlanEx(f);
                        result.Data.Add(item);
                    }
                    result.Success = true;
                    // Total comes from the query alone, since the Plan filter object is not
                    // passed. Reserve collects one total per pass, comma-separated: if Reserve
                    // starts empty, totals 3, 0, 7 and 2 give "3,0,7,2".
                    result.Total = _Callano_DbContext.Plan.FetchCount(query);
                    result.Reserve += string.IsNullOrEmpty(result.Reserve) ? "" : ",";
                    result.Reserve += result.Total;
                    result.PageSize = _PageSize;
                    // OBJ and Data2 are reset on every pass with the same values, so only the last
                    // assignment reaches the response.
                    result.OBJ = SessionBIZ.FetchCurrUser().DIYCODE;
                    result.Data2 = FetchLabelCategoryList();
                    // For a child-plan list, MSG carries the parent's name, and only when the
                    // parent belongs to the same user.
                    if (plan.PID > 0)//如果是次级计划列表
                    {
                        plan = _Callano_DbContext.Plan.Fetch(plan.PID.ToInt());
                        if (plan != null && plan.USERID == SessionBIZ.FetchCurrUser().ID)
                        {
                            result.MSG = plan.PLANNAME;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows added by passes that finished before the exception stay in Data, next to
                // Success false.
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// Counts plans per status from a subquery grouped by PLANSTATUS, for example two rows with
        /// status 1 and five with status 3 give RecordCount 7, NoStartCount 2, GoingCount 0 and
        /// DoneCount 5. Statuses other than 1 to 3 count only toward RecordCount.
        /// </summary>
        private PlanCount FetchCount(string where, NHashtable hashtable)
        {
            // An empty condition becomes one that matches nothing, so the SQL stays valid and the
            // counts describe no rows.
            if (string.IsNullOrEmpty(where))
            {
                where = " 1<>1 ";
            }
            var sql = " select 0 as TodayTodoCount,sum(t.plan_count) as RecordCount,";
            sql += "sum(case when t.planstatus=1 then t.plan_count else 0 end) as NoStartCount,";
            sql += "sum(case when t.planstatus=2 then t.plan_count else 0 end) as GoingCount,";
            sql += "sum(case when t.planstatus=3 then t.plan_count else 0 end) as DoneCount";
            sql += " from ";
            sql += "(SELECT PLANSTATUS as planstatus, COUNT(1) AS plan_count FROM Plan where "+where+" GROUP BY planstatus) t";

            // The same hashtable is bound because the where text can reference @PLANNAME,
            // @CONTENT, @PLANTYPE, @ADDYEAR or @ADDMONTH from FetchPlanList.
            var result = _Callano_DbContext.FetchDbLogic<PlanCount>().Fetch(sql, hashtable);

            var whereT = where;
            whereT += " and " + BuildTodoWhere(DateTime.Now.ToString("yyyy-MM-dd"));
            result.TodayTodoCount = _Callano_DbContext.FetchBaseDbLogic().FetchCount("select count(1) from plan where " + whereT,hashtable);

            return result;
        }

        /// <summary>
        /// Builds a condition that is true when a plan is due on dateStr (yyyy-MM-dd), comparing
        /// whole days only. A plan with both times is due from its start day through its end day;
        /// only a start time means due from that day on; only an end time means due up to that day.
        /// Example: start on day 3 at 10:00 and end on day 5 cover days 3, 4 and 5. SQL AND binds
        /// tighter than OR, which gives the three alternatives. The outer parentheses keep them
        /// together when a caller appends " and ".
        /// </summary>
        private string BuildTodoWhere(String dateStr)
        {
            var where = "(STARTTIME is not null and ENDTIME is not null";
            where += " and ";
            where += "STR_TO_DATE(DATE_FORMAT(STARTTIME,'%Y-%m-%d'),'%Y-%m-%d')<=STR_TO_DATE('" + dateStr + "','%Y-%m-%d')";
            where += " and ";
            where += "STR_TO_DATE(DATE_FORMAT(ENDTIME,'%Y-%m-%d'),'%Y-%m-%d')>=STR_TO_DATE('" + dateStr + "','%Y-%m-%d')";
            where += " or ";
            where += "STARTTIME is not null and ENDTIME is null";
            where += " and ";
            where += "STR_TO_DATE(DATE_FORMAT(STARTTIME,'%Y-%m-%d'),'%Y-%m-%d')<=STR_TO_DATE('" + dateStr + "','%Y-%m-%d')";
            where += " or ";
            where += "STARTTIME is null and ENDTIME is not null";
            where += " and ";
            where += "STR_TO_DATE(DATE_FORMAT(ENDTIME,'%Y-%m-%d'),'%Y-%m-%d')>=STR_TO_DATE('" + dateStr + "','%Y-%m-%d')";
            where += ")";
            // Both callers pass dates formatted from a DateTime with "yyyy-MM-dd", which is the
            // format STR_TO_DATE expects here.
            return where;
        }

        /// <summary>
        /// 新增计划
        /// </summary>
        /// <param name="context"></param>
        public void AddPlanHND(HttpContext context)
        {
            // Serializes the AddPlan result without a date format, so its Data holds only the
            // saved plan id.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(AddPlan(context)));
        }


        /// <summary>
        /// Chooses between edit and insert in this order: ID edits an existing plan of the user;
        /// PID starts a new child plan; GUID edits the user's plan with that GUID or, if none is
        /// found, starts a new plan; otherwise a new top-level plan with PID 0 is started. Every
        /// field below is then overwritten, so fields the form omits fall back to their defaults on
        /// edits too.
        /// </summary>
        public Result<int> AddPlan(HttpContext context)
        {
            Result<int> result = new Result<int>();
            try
            {
                string id = context.Request["ID"];
                string guid = context.Request["GUID"];
                string jhmc = context.Request["JHMC"];
                string sftx = context.Request["SFTX"];
                string star = context.Request["STAR"];
                string jhkssj = context.Request["JHKSSJ"];
                string jhjssj = context.Request["JHJSSJ"];
                string sjkssj = context.Request["SJKSSJ"];
                string sjjssj = context.Request["SJJSSJ"];
                string jhfl = context.Request["JHFL"];
                string plantype = context.Request["PLANTYPE"];
                string yxj = context.Request["YXJ"];
                string jhzt = context.Request["JHZT"];
                string content = context.Request["CONTENT"];
                // The value read from the request is URL-decoded once more here, so "+" and
                // %-sequences in the submitted text become decoded characters.
                content = System.Web.HttpUtility.UrlDecode(content);
                string sjgs = context.Request["SJGS"];
                string zxr = context.Request["ZXR"];
                string cyr = context.Request["CYR"];
                string pid = context.Request["PID"];
                string affixguid = context.Request["AFFIXGUID"];
                if (string.IsNullOrEmpty(jhmc))
                {
                    result.Success = false;
                    result.ErrorString = "请输入计划名称!";
                    return result;
                }

                Plan plan = new Plan();
                if (!string.IsNullOrEmpty(id))
                {
                    if (!string.IsNullOrEmpty(pid))
                    {
                        // When ID is sent, a PID that is not an integer rejects the request before
                        // any lookup.
                        if (!ValidateHelper.IsInt(pid))
                        {
                            result.Success = false;
                            result.ErrorString = "请输入正确格式的PID!";
                            return result;
                        }

                    }

                    plan.ID = Convert.ToInt32(id);
                    // The built object is replaced by the stored row, so the assignments below
                    // edit that row and keep its owner, GUID and creation time.
                    plan = _Callano_DbContext.Plan.Fetch(new Plan { ID = plan.ID });
                    if (plan == null || plan.USERID != SessionBIZ.FetchCurrUser().ID) //不是该用户的计划
                    {
                        result.Success = false;
                        result.ErrorString = "无此ID!";
                        return result;
                    }
                }
                else if (!string.IsNullOrEmpty(pid))
                {
                    // Non-numeric PID throws and is reported by the catch. The parent's GUID is
                    // copied only when the parent exists and is the user's; otherwise PID is still
                    // saved without it.
                    plan.PID = Convert.ToInt32(pid);
                    var pplan = _Callano_DbContext.Plan.Fetch(plan.PID.ToInt());
                    if (pplan != null && pplan.USERID == SessionBIZ.FetchCurrUser().ID)
                    {
                        plan.PPLANGUID = pplan.PLANGUID;
                    }
                }
                else if (!string.IsNullOrEmpty(guid))
                {
                    // A GUID that is missing or owned by another user falls back to a blank Plan,
                    // which is inserted with a newly generated GUID rather than the submitted one.
                    plan = _Callano_DbContext.Plan.Fetch(new Plan { PLANGUID = guid });
                    if (plan == null || plan.USERID != SessionBIZ.FetchCurrUser().ID)
                    {
                        plan = new Plan();
                    }
                }
                else
                {
                    plan.PID = 0;
                }
                plan.PLANNAME = jhmc; //计划名称
                // Only the exact text "true" sets the flag; a missing value stores 0, even when
                // editing.
                plan.ISTX = (sftx == "true" ? 1 : 0); //是否提醒
                plan.STAR = (star == "true" ? 1 : 0); //是否重点关注
                plan.PLANTYPE = jhfl; //计划分类
                if (!string.IsNullOrEmpty(yxj))
                {
                    plan.PRIORIRY_CODE = ConvertHelper.stringToInt(yxj); //优先级
                }
                else
                {
                    // Empty YXJ stores int.MinValue; any other text goes through stringToInt.
                    plan.PRIORIRY_CODE = int.MinValue;
                }
                if (!string.IsNullOrEmpty(jhzt))
                {
                    plan.PLANSTATUS = ConvertHelper.stringToInt(jhzt); //计划状态
                }
                else
                {
                    // New or edited plans without JHZT get status 1, which FetchCount counts as
                    // NoStartCount.
                    plan.PLANSTATUS = 1;
                }
                if (!string.IsNullOrEmpty(jhkssj))
                {
                    plan.STARTTIME = ConvertHelper.stringToDateTime(jhkssj);
                }
                else
                {
                    // Empty planned and real times are stored as DateTime.MinValue rather than
                    // left unset.
                    plan.STARTTIME = DateTime.MinValue;
                }
                if (!string.IsNullOrEmpty(jhjssj))
                {
                    plan.ENDTIME = ConvertHelper.stringToDateTime(jhjssj);
                }
                else
                {
                    plan.ENDTIME = DateTime.MinValue;
                }
                if (!string.IsNullOrEmpty(sjkssj))
                {
                    plan.REALSTARTTIME = ConvertHelper.stringToDateTime(sjkssj);

                }
                else
                {
                    plan.REALSTARTTIME = DateTime.MinValue;
                }

                if (!string.IsNullOrEmpty(sjjssj))
                {
                    plan.REALENDTIME = ConvertHelper.stringToDateTime(sjjssj);

                }
                else
                {
                    plan.REALENDTIME = DateTime.MinValue;
                }
                if (!string.IsNullOrEmpty(sjgs))
                {
                    plan.WORKTIME = ConvertHelper.stringToInt(sjgs);
                }
                plan.PLANTYPE = plantype; //计划类型
                plan.CONTENT = content; //计划内容
                // CONTENT2 holds the text of the HTML content; the export writes this column, not
                // CONTENT.
                plan.CONTENT2 = BaseHelper.GetHtmlText(content);
                plan.EDITTIME = DateTime.Now;
                ExecuteResult r = new ExecuteResult();
                // ID is above 0 only when a stored row was loaded through the ID or GUID path;
                // every other path inserts.
                if (plan.ID > 0)
                {
                    r = _Callano_DbContext.Plan.Update(plan); //修改
                }
                else
                {
                    // Attachment GUID, plan GUID, owner and creation time are set only on insert,
                    // so edits cannot move a plan to another user.
                    plan.AFFIXGUID = affixguid;
                    plan.PLANGUID = System.Guid.NewGuid().ToString();
                    plan.USERID = SessionBIZ.FetchCurrUser().ID.ToInt(); //用户id
                    plan.ADDTIME = DateTime.Now;
                    r = _Callano_DbContext.Plan.Insert(plan); //新增
                    if (r.Success)
                    {
                        // The new row id from the insert result is what the caller receives in
                        // Data.
                        plan.ID = r.ID;
                    }
                }
                if (r.Success)
                {
                    result.Data = new List<int>();
                    result.Data.Add(plan.ID.ToInt());
                }
                result.Success = r.Success;
                // ResultString is copied even on success, so ErrorString may hold text when
                // Success is true.
                result.ErrorString = r.ResultString;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// 删除计划
        /// </summary>
        /// <param name="context"></param>
        public void DelPlanHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(DelPlan(context)));
        }

        /// <summary>
        /// 删除计划
        /// </summary>
        /// <param name="context"></param>
        public Result DelPlan(HttpContext context)
        {
            // The request parameter named ID is matched against PLANGUID, so callers must send the
            // plan's GUID, not its numeric id.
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
                Plan plan = _Callano_DbContext.Plan.Fetch(new Plan { PLANGUID = id });
                if (plan == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                var pUserId = plan.USERID;
                var cUserId = SessionBIZ.FetchCurrUser().ID;
                if (pUserId != cUserId) //不是该用户的计划
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                ExecuteResult dr = new ExecuteResult();
                //逻辑删除计划（状态置为-100）
                plan.PLANSTATUS = -100;
                plan.EDITTIME = DateTime.Now;
                dr = _Callano_DbContext.Plan.Update(plan);
                result.Success = dr.Success;
                result.ErrorString = dr.ResultString;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// 改变计划的计划状态
        /// </summary>
        /// <param name="context"></param>
        public void SetPlanStatusHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(SetPlanStatus(context)));
        }


        /// <summary>
        /// 改变计划的计划状态
        /// </summary>
        /// <param name="context"></param>
        public Result SetPlanStatus(HttpContext context)
        {
            // Changes only the status of one owned plan, reading lower-case "id" and "status"
            // parameters.
            Result result = new Result();
            try
            {
                var id = context.Request["id"];
                var status = context.Request["status"];
                if (string.IsNullOrEmpty(id))
                {
                    result.Success = false;
                    result.ErrorString = "无id";
                    return result;
                }
                if (string.IsNullOrEmpty(status))
                {
                    result.Success = false;
                    result.ErrorString = "无status";
                    return result;
                }
                // Only codes 0 to 3 are accepted, so neither -100 (deleted) nor 4, which the
                // calendar hides, can be set through this method.
                if (status != "0" && status != "1" && status != "2" && status != "3")
                {
                    result.Success = false;
                    result.ErrorString = "status不在枚举中";
                    return result;
                }
                var iid = ConvertHelper.ConvertToIntWithMinValue(id);
                var f = _Callano_DbContext.Plan.Fetch(iid);
                if (f == null)
                {
                    result.Success = false;
                    result.ErrorString = "无该计划。ID=" + id;
                    return result;
                }
                var pUserId = f.USERID;
                var cUserId = SessionBIZ.FetchCurrUser().ID;
                if (pUserId != cUserId) //不是该用户的计划
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                f.PLANSTATUS = ConvertHelper.ConvertToInt(status);
                f.EDITTIME = DateTime.Now;
                var r = _Callano_DbContext.Plan.Update(f);
                result.Success = r.Success;
                result.ErrorString = r.ResultString;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// 计划导入
        /// </summary>
        /// <param name="context"></param>
        public void ImportPlanHND(HttpContext context)
        {
            // Passing null makes ImportPlan run the upload itself before reading the file.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportPlan(context, null)));
        }

        public void UploadPlanOKHND(HttpContext context)
        {
            // When UploadOK yields no URL, nothing is written to the response.
            var fileURL = _DocBIZ.UploadOK(context);
            if (!string.IsNullOrEmpty(fileURL.url))
            {
                HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportPlan(context, fileURL)));
            }
        }

        /// <summary>
        /// 计划导入
        /// </summary>
        /// <param name="context"></param>
        public Result ImportPlan(HttpContext context, FileURL fileURL)
        {
            // Works in two phases. Every spreadsheet row is first validated and built into
            // datalist, and the first bad row stops the import before anything is written. Then
            // each plan is inserted, with a return at the first failed insert; inserts made before
            // it are not undone here.
            Result result = new Result();
            try
            {
                if (fileURL == null)
                {
                    fileURL = _DocBIZ.Upload(context);
                }
                var pid = context.Request["pid"];//父ID 可以为空
                int excelPid = 0;
                if (!string.IsNullOrEmpty(pid))
                {
                    excelPid = Convert.ToInt32(pid);
                }
                // The uploaded file is opened from its server path under the site root, and the
                // using block disposes the helper on every return path.
                using (var excelhelper = new ExcelHelper(context.Server.MapPath("~" + fileURL.url)))
                {
                    List<Plan> datalist = new List<Plan>();   //要导入的计划列表
                    var dt = excelhelper.ExcelToDataTable(string.Empty, true);
                    // Counting starts at 1 for the first data row, so "row 3" in a message means
                    // the third data row, not the third sheet row.
                    int rowIndex = 1;
                    foreach (DataRow dr in dt.Rows)
                    {
                        Plan p = new Plan();
                        // Columns are read by their header text, so a sheet without any of these
                        // headers throws and is reported through the outer catch.
                        p.PLANNAME = dr["计划名称"].ToString();
                        var starttime = dr["计划开始时间"].ToString();
                        var endtime = dr["计划结束时间"].ToString();
                        var realstartTime = dr["实际开始时间"].ToString();
                        var realEndTime = dr["实际结束时间"].ToString();
                        var plantype = dr["计划分类"].ToString();
                        var priorityName = dr["优先级别"].ToString();
                        var planStatus = dr["计划状态"].ToString();
                        var worktimeStr = dr["实际工时"].ToString();
                        p.CONTENT = dr["计划内容"].ToString();
                        p.CONTENT2 = BaseHelper.GetHtmlText(p.CONTENT);
                        if (string.IsNullOrEmpty(p.PLANNAME))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行计划名称为空！";
                            return result;
                        }
                        if (string.IsNullOrEmpty(starttime))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行计划开始时间为空！";
                            return result;
                        }
                        if (string.IsNullOrEmpty(endtime))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行计划结束时间为空！";
                            return result;
                        }
                        try
                        {
                            // Convert.ToDateTime parses with the server's current culture; any
                            // parse failure becomes the row's start-time format message.
                            p.STARTTIME = Convert.ToDateTime(starttime);
                        }
                        catch
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行计划开始时间格式不对！";
                            return result;
                        }

                        try
                        {
                            p.ENDTIME = Convert.ToDateTime(endtime);
                        }
                        catch
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行计划结束时间格式不对！";
                            return result;
                        }

                        try
                        {
                            // Real start and end times are optional: empty cells become null, and
                            // only non-empty text that fails to parse is an error.
                            p.REALSTARTTIME = string.IsNullOrEmpty(realstartTime) ? (DateTime?)null : Convert.ToDateTime(realstartTime);
                        }
                        catch
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行实际开始时间格式不对！";
                            return result;
                        }

                        try
                        {
                            p.REALENDTIME = string.IsNullOrEmpty(realEndTime) ? (DateTime?)null : Convert.ToDateTime(realEndTime);
                        }
                        catch
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行实际结束时间格式不对！";
                            return result;
                        }
                        p.PLANTYPE = plantype;
                        // The priority text is looked up in the JHYXJ dictionary; text without a
                        // match returns no value and rejects the row. Status uses JHZT the same
                        // way.
                        p.PRIORIRY_CODE = _DicBIZ.FetchDicVal("JHYXJ", priorityName);
                        if (!p.PRIORIRY_CODE.HasValue)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行未匹配到优先级别文本！";
                            return result;
                        }
                        p.PLANSTATUS = _DicBIZ.FetchDicVal("JHZT", planStatus);
                        if (!p.PLANSTATUS.HasValue)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行未匹配到计划状态文本！";
                            return result;
                        }
                        // The work-hours cell must be integer text, and a negative value is
                        // rejected after conversion.
                        if (!ValidateHelper.IsInt(worktimeStr))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行实际工时不是数字！";
                            return result;
                        }
                        p.WORKTIME = Convert.ToInt32(worktimeStr);

                        if (p.WORKTIME < 0)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowIndex + "行实际工时小于0！";
                            return result;
                        }
                        datalist.Add(p);
                        rowIndex++;
                    }
                    rowIndex = 0;
                    foreach (var p in datalist)
                    {
                        // Every imported plan gets the same parent id from the request, its own
                        // new GUID, the current time and the session user as owner.
                        p.PID = excelPid;
                        p.PLANGUID = System.Guid.NewGuid().ToString();
                        p.ADDTIME = DateTime.Now;
                        p.EDITTIME = DateTime.Now;
                        p.USERID = SessionBIZ.FetchCurrUser().ID.ToInt(); //用户id
                        var r = _Callano_DbContext.Plan.Insert(p);
                        if (!r.Success)
                        {
                            result.Success = false;
                            result.ErrorString = r.ResultString;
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
            }
            return result;
        }

        /// <summary>
        /// 计划导出
        /// </summary>
        /// <param name="context"></param>
        public void PlanExportHND(HttpContext context)
        {
            // Exports the user's non-deleted plans, optionally narrowed by YEAR and MONTH of
            // ADDTIME and by a positive pid, to a time-stamped .xlsx under ~/Affix/file/ and sends
            // it as a download.
            try
            {
                String filename = "计划导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx"; //文件名称
                String filepath = context.Server.MapPath("~/Affix/file/") + filename;// 文件路径  
                var excelhelper = new ExcelHelper(filepath); //新建一个 execl文件
                var where = String.Empty;
                String iYear = context.Request["YEAR"];//年份
                String iMonth = context.Request["MONTH"];//月份
                var pid = context.Request["pid"];//父ID 可以为空
                int excelPid = 0;
                if (!string.IsNullOrEmpty(pid))
                {
                    excelPid = Convert.ToInt32(pid);
                }
                if (!string.IsNullOrEmpty(iYear))
                {
                    where = "year(addtime)=" + ConvertHelper.stringToInt(iYear);
                }
                if (!string.IsNullOrEmpty(iMonth))
                {
                    if (!string.IsNullOrEmpty(where))
                    {
                        where += " and ";
                    }
                    where += "month(addtime)=" + ConvertHelper.stringToInt(iMonth);
                }
                // A pid of 0 or none adds no parent filter, so the export then covers plans at
                // every level.
                if (excelPid > 0)
                {
                    if (!string.IsNullOrEmpty(where))
                    {
                        where += " and ";
                    }
                    where += "pid=" + excelPid;
                }
                if (!string.IsNullOrEmpty(where))
                {
                    where += " and ";
                }
                where += "userid=" + SessionBIZ.FetchCurrUser().ID;
                where += " and (PLANSTATUS<>-100 or PLANSTATUS is null)";
                // The fetchdic calls turn the stored priority and status codes back into text with
                // the same JHYXJ and JHZT keys that ImportPlan uses, and times are written to the
                // minute. Rows are ordered by planned start.
                var sql = "select planname as 计划名称,date_format(starttime, '%Y-%m-%d %H:%i') as 计划开始时间,date_format(endtime, '%Y-%m-%d %H:%i') as 计划结束时间,date_format(realstarttime, '%Y-%m-%d %H:%i') as 实际开始时间,date_format(realendtime, '%Y-%m-%d %H:%i') as 实际结束时间,fetchdic(" + SessionBIZ.FetchCurrUser().ID + ",PRIORIRY_CODE,'JHYXJ') as 优先级别,fetchdic(" + SessionBIZ.FetchCurrUser().ID + ",PLANSTATUS,'JHZT') as 计划状态,content2 as 计划内容 from plan where " + where + " order by starttime asc";
                var dt = _Callano_DbContext.Plan.FetchDataTable(sql);

                // The download is sent only when DataTableToExcel returns a positive number;
                // otherwise the response stays empty.
                if (excelhelper.DataTableToExcel(dt, "计划", true) > 0)
                {
                    HttpHelper.DownLoadFile(filename, filepath);
                }
            }
            catch (Exception ex)
            {
                // Any failure is written to the response as plain text with the full exception.
                context.Response.Write("对不起，导出异常：" + ex.ToString());
            }
        }

        #region 计划日历数据
        /// <summary>
        /// 计划日历数据
        /// </summary>
        public void FetchPlanCld(HttpContext context)
        {
            // Builds one PlanCldCell per day of the requested month, defaulting to the current
            // month, with Data[0] being day 1. Each cell lists the plans covering that day and
            // gives each a row position, so a plan spanning several days keeps the same row.
            Result<PlanCldCell> result = new Result<PlanCldCell>();
            result.Data = new List<PlanCldCell>();
            try
            {
                string year = context.Request["YEAR"];
                string month = context.Request["MONTH"];
                string pid = context.Request["PID"];
                string keyword = context.Request["KEYWORD"];
                string sqlwhere = string.Empty;
                int thisyear = DateTime.Now.Year;
                int thismonth = DateTime.Now.Month;
                if (!string.IsNullOrEmpty(year))
                {
                    thisyear = Convert.ToInt32(year);
                }
                if (!string.IsNullOrEmpty(month))
                {
                    thismonth = Convert.ToInt32(month);
                }

                var startDate = new DateTime(thisyear, thismonth, 1);
                var firstDateStr = startDate.ToDateString("yyyy-MM-dd");
                // The upper bound is the first day of the next month and is exclusive; AddMonths
                // handles the December to January rollover.
                var lastDateStr = startDate.AddMonths(1).ToDateString("yyyy-MM-01");

                // A plan is fetched when its start day or end day falls inside the month, or when
                // it starts before the month and ends on or after the first day of the next month.
                sqlwhere += "((STR_TO_DATE(DATE_FORMAT(STARTTIME,'%Y-%m-%d'),'%Y-%m-%d')>=STR_TO_DATE('" + firstDateStr + "','%Y-%m-%d') and STR_TO_DATE(DATE_FORMAT(STARTTIME,'%Y-%m-%d'),'%Y-%m-%d')<STR_TO_DATE('" + lastDateStr + "','%Y-%m-%d'))";
                sqlwhere += " or (STR_TO_DATE(DATE_FORMAT(ENDTIME,'%Y-%m-%d'),'%Y-%m-%d')>=STR_TO_DATE('" + firstDateStr + "','%Y-%m-%d') and STR_TO_DATE(DATE_FORMAT(ENDTIME,'%Y-%m-%d'),'%Y-%m-%d')<STR_TO_DATE('" + lastDateStr + "','%Y-%m-%d'))";
                sqlwhere += " or (STARTTIME<@firstdate and ENDTIME>=@lastdate))";
                // With no PID only top-level plans (PID 0) appear on the calendar.
                if (string.IsNullOrEmpty(pid))
                {
                    pid = "0";
                }
                sqlwhere += " and PID=" + ConvertHelper.stringToInt(pid);
                // PLANSTATUS>-100 also drops plans whose status is NULL, since a NULL comparison
                // is not true; status 4 is left out as well.
                sqlwhere += " and PLANSTATUS>-100 and PLANSTATUS<>4";
                NHashtable hashtable = new NHashtable();
                hashtable.Add("firstdate", firstDateStr);
                hashtable.Add("lastdate", lastDateStr);
                if (!string.IsNullOrEmpty(keyword))
                {
                    sqlwhere += " and (PLANNAME like @PLANNAME or CONTENT like @CONTENT)";
                    hashtable.Add("PLANNAME", "%" + keyword + "%");
                    hashtable.Add("CONTENT", "%" + keyword + "%");
                }
                List<Plan> planList = _Callano_DbContext.Plan.FetchList("select * from Plan p where " + sqlwhere + " and userid=" + SessionBIZ.FetchCurrUser().ID, hashtable);
                // Each day's cell is filled in memory from the one fetched list, so the database
                // is queried once per month.
                var monthDayCount = DateTime.DaysInMonth(thisyear, thismonth);
                for (int i = 1; i <= monthDayCount; i++)
                {
                    var today = new DateTime(thisyear,thismonth,i);
                    var todaydata = new PlanCldCell();
                    // Plans covering the day are ordered by start time, which sets the order in
                    // which new rows are handed out below.
                    foreach (var c in planList.Where(p=>FetchSatisfyCldDay(p,today)).OrderBy(p => p.STARTTIME).ToList())
                    {
                        var cd = new PlanCldCellData();
                        cd.ID = c.ID.ToInt();
                        cd.GUID = c.PLANGUID;
                        cd.PLANNAME = c.PLANNAME;
                        cd.STATUS = c.PLANSTATUS.ToInt();
                        cd.ISSHOW = false;
                        cd.ROWINDEX = 0;
                        todaydata.planCldCellDataList.Add(cd);
                    }
                    // On day 1 every plan gets a new row, 1, 2, 3 and so on, and is marked to show
                    // its label. Example: plans A and B on day 1 get rows 1 and 2, both shown.
                    var todayMaxIndex = 0;
                    if (i == 1)//第一天的计划
                    {
                        foreach (var d in todaydata.planCldCellDataList)
                        {
                            d.ISSHOW = true;
                            d.ROWINDEX = todayMaxIndex + 1;
                            todayMaxIndex = todayMaxIndex + 1;
                        }
                    }
                    else//后边日子的计划
                    {
                        // Data[i - 2] is the previous day because Data[0] holds day 1.
                        var lastday = result.Data[i - 2];//前一天
                        foreach (var c in todaydata.planCldCellDataList)
                        {
                            var lastday_d = lastday.planCldCellDataList.FirstOrDefault(p => p.ID == c.ID);
                            if (lastday_d != null)//前一天有这个计划任务
                            {
                                // A plan seen the day before on row 5 or lower keeps that row and
                                // is hidden as a continuation, and todayMaxIndex becomes that row.
                                // Plans on higher rows are not carried and get a new row below.
                                // Example: B on row 2 yesterday and new plan C today give B row 2
                                // hidden, C row 3 shown.
                                if (lastday_d.ROWINDEX <= 5)//排位小于或等于5的
                                {
                                    c.ROWINDEX = lastday_d.ROWINDEX;//取前一天的行位
                                    c.ISSHOW = false;
                                    todayMaxIndex = c.ROWINDEX;//取出最新的值
                                }
                            }
                        }
                        foreach (var d in todaydata.planCldCellDataList)
                        {
                            // Rows still 0 are new to this day, or were not carried, and take the
                            // next rows after todayMaxIndex with their labels shown.
                            if (d.ROWINDEX == 0)
                            {
                                d.ROWINDEX = todayMaxIndex + 1;
                                d.ISSHOW = true;
                                todayMaxIndex = todayMaxIndex + 1;
                            }
                        }
                    }
                    result.Data.Add(todaydata);
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd"));
        }

        /// <summary>
        /// 计划的开始、结束时间是否覆盖日历上的某一天
        /// </summary>
        private bool FetchSatisfyCldDay(Plan p, DateTime today)
        {
            // Both sides are cut to whole days before comparing, so a plan covers a day when its
            // start day is on or before it and its end day, or its start day when there is no end,
            // is on or after it. An empty formatted start or end excludes the plan.
            var startStr = ConvertExt.ToDateString(p.STARTTIME, "yyyy-MM-dd");
            if (string.IsNullOrEmpty(startStr) || Convert.ToDateTime(startStr) > today)
            {
                return false;
            }
            if (string.IsNullOrEmpty(ConvertExt.ToDateString(p.ENDTIME ?? p.STARTTIME, "yyyy-MM-dd")))
            {
                return false;
            }
            return ToDay(p.ENDTIME.HasValue ? p.ENDTIME : p.STARTTIME) >= today;
        }
        #endregion


        #region 日历上拉菜单
        public void FetchTodayTodoHND(HttpContext context)
        {
            // Builds a numbered text list of the plans due on the DATE parameter. A missing or
            // invalid DATE returns before anything is written to the response.
            Result<string> result = new Result<string>();
            var dateStr = context.Request["DATE"];//yyyy-MM-dd
            if (String.IsNullOrEmpty(dateStr))
            {
                return;
            }
            if (!ValidateHelper.IsDate(dateStr))
            {
                return;
            }
            try
            {
                var today = Convert.ToDateTime(dateStr);
                // The SQL narrows to plans with any of the four times in the date's month, plans
                // that have no child plans, and statuses above -100. FetchSatisfyToday then checks
                // the exact day in memory.
                var where = "((";
                where += "year(STARTTIME)=" + today.Year;
                where += " and ";
                where += "month(STARTTIME)=" + today.Month + ")";
                where += " or ";
                where += "(";
                where += "year(ENDTIME)=" + today.Year;
                where += " and ";
                where += "month(ENDTIME)=" + today.Month + ")";
                where += " or ";
                where += "(";
                where += "year(REALSTARTTIME)=" + today.Year;
                where += " and ";
                where += "month(REALSTARTTIME)=" + today.Month + ")";
                where += " or ";
                where += "(";
                where += "year(REALENDTIME)=" + today.Year;
                where += " and ";
                where += "month(REALENDTIME)=" + today.Month + "))";
                where += " and not exists(select * from plan p1 where p1.pid=p.id)";
                where += " and PLANSTATUS>-100";
                var todayTasks = _Callano_DbContext.Plan.FetchList("select * from Plan p where " + where + " and userid=" + SessionBIZ.FetchCurrUser().ID).Where(p => FetchSatisfyToday(p, today)).OrderBy(p => p.EDITTIME).ToList();
                var todostr = string.Empty;
                var todayTaskIndex = 1;
                // Top-level plans are numbered first, one per line. Example: top-level X and a
                // child Y of parent P give "1.X", then "2.P" and "1)Y".
                foreach (var task in todayTasks.Where(p => p.PID == 0))
                {
                    todostr += todayTaskIndex + ".";
                    todostr += task.PLANNAME + "\n";
                    todayTaskIndex++;
                }
                // Each parent of a due child plan is loaded once; morePlans is checked by ID so
                // several children of one parent cause a single fetch.
                var morePlans = new List<Plan>();
                foreach (var task in todayTasks)
                {
                    if (task.PID.ToInt() > 0)
                    {
                        if (morePlans.Where(p => p.ID == task.PID.ToInt()).Count() == 0)
                        {
                            var morePlan = _Callano_DbContext.Plan.Fetch(task.PID.ToInt());
                            if (morePlan != null)
                            {
                                morePlans.Add(morePlan);
                            }
                        }
                    }
                }
                // Parent numbers continue after the top-level numbers, and each parent's children
                // restart at 1 with a ")" suffix.
                foreach (var parentPlan in morePlans)
                {
                    todostr += todayTaskIndex + ".";
                    todostr += parentPlan.PLANNAME + "\n";
                    todayTaskIndex++;
                    var moreTaskIndex = 1;
                    foreach (var m in todayTasks.Where(p => p.PID == parentPlan.ID.ToInt()))
                    {
                        todostr += moreTaskIndex + ")";
                        todostr += m.PLANNAME + "\n";
                        moreTaskIndex++;
                    }
                }
                // A date with no due plans is reported as a failure with a message, not as an
                // empty list.
                if (todayTasks.Count == 0)
                {
                    result.Success = false;
                    result.ErrorString = "没有找到今日待办的计划任务！";
                }
                else
                {
                    result.Success = true;
                    result.Data = new List<string>();
                    result.Data.Add(todostr);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd"));
        }

        /// <summary>
        /// 计划在指定日是否为待办
        /// </summary>
        private bool FetchSatisfyToday(Plan p, DateTime today)
        {
            //计划时间段包含该日
            if (p.STARTTIME.HasValue && ToDay(p.STARTTIME) <= today && ToDay(p.ENDTIME.HasValue ? p.ENDTIME : p.STARTTIME) >= today)
            {
                // A planned period without an end counts as a single day at its start; the real
                // period below is handled the same way.
                return true;
            }
            //实际时间段包含该日
            if (p.REALSTARTTIME.HasValue && ToDay(p.REALSTARTTIME) <= today && ToDay(p.REALENDTIME.HasValue ? p.REALENDTIME : p.REALSTARTTIME) >= today)
            {
                return true;
            }
            //任一时间正好落在该日
            return IsSameDay(p.STARTTIME, today) || IsSameDay(p.ENDTIME, today) || IsSameDay(p.REALSTARTTIME, today) || IsSameDay(p.REALENDTIME, today);
        }

        /// <summary>
        /// Drops the time of day by formatting to yyyy-MM-dd and parsing back, giving midnight of
        /// that date for comparisons with today.
        /// </summary>
        private DateTime ToDay(DateTime? time)
        {
            return Convert.ToDateTime(ConvertExt.ToDateString(time, "yyyy-MM-dd"));
        }

        private bool IsSameDay(DateTime? time, DateTime today)
        {
            // A missing time never matches a day.
            return time.HasValue && ToDay(time) == today;
        }
        #endregion


        #region 获取用户计划标签类别
        /// <summary>
        /// 获取用户计划标签类别
        /// </summary>
        public List<string> FetchLabelCategoryList()
        {
            // Collects the distinct PLANTYPE values of the user's non-deleted plans, for example
            // as Data2 in FetchPlanList.
            List<string> result = new List<string>();
            var t = _Callano_DbContext.Plan.FetchDataTable("select distinct PLANTYPE from Plan where (PLANSTATUS<>-100 or PLANSTATUS is null) and userid=" + SessionBIZ.FetchCurrUser().ID);
            foreach (DataRow dr in t.Rows)
            {
                // A database NULL turns into an empty string through ToString, so both NULL and
                // empty types are skipped.
                if (dr[0] != null && !String.IsNullOrEmpty(dr[0].ToString()))
                {
                    result.Add(dr[0].ToString());
                }
            }
            return result;
        }
        #endregion
    }
}

/*
 * Holds the shared services and the read side of the account entries: the years that have data, a
 * single entry with its access level, a filtered and paged list with totals, chart data, the
 * current book, and sums over the stored amounts. The list, chart and sum methods build SQL filter
 * text step by step, joining each condition with " and " only when text already exists. Several
 * methods depend on FetchCurrBook to pick the book when none is given. Access for entries the user
 * does not own follows the sharing type: Self blocks, Publication allows read, Spec allows write,
 * and any other type is checked against saved authorizations. The numeric value of each sharing
 * type comes from its enum.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Model;
using Futil;
using System.Data;
using System.Linq;
using System.Text;
using Fdb;

namespace Business
{
    public partial class AccountBIZ
    {
        /// <summary>
        /// Each instance creates its own database context for the named connection and its own
        /// helper services. Methods in both parts of the class share these through the instance.
        /// </summary>
        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");
        public DicBIZ _DicBIZ = new DicBIZ();
        public DocBIZ _DocBIZ = new DocBIZ();
        public ChartBIZ _ChartBIZ = new ChartBIZ();
        public SettingBIZ _SettingBIZ = new SettingBIZ();

        /// <summary>
        /// Page size for FetchAccountList, which is also reported back to the client so it can
        /// compute the page count.
        /// </summary>
        public int _PageSize = 20;

        /// <summary>
        /// 获取年份
        /// </summary>
        public void FetchAccountYear(HttpContext context)
        {
            Result<IKey> _result = new Result<IKey>();
            try
            {
                // Returns each distinct year that has entries for the current user, newest first.
                // The constant 0 column fills the name field so the rows map onto IKey.
                string sql = "select distinct 0 name,year(whentime) value from account where userid=" + SessionBIZ.FetchCurrUser().ID + " order by value desc";
                List<IKey> items = ModelConvertHelper<IKey>.ConvertToModel(_Callano_DbContext.Diary.FetchDataTable(sql)).ToList<IKey>();

                _result.Data = items;
                _result.Success = true;
            }
            catch (Exception ex)
            {
                _result.Success = false;
                _result.ErrorString = ex.ToString();
            }

            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(_result));
        }

        /// <summary>
        /// 查看
        /// </summary>
        public void ViewAccountHND(HttpContext context)
        {
            // Serializes FetchAccount's result with minute-precision dates, matching the list
            // endpoint.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(FetchAccount(context), "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// 获取记账
        /// </summary>
        public Result<AccountEX> FetchAccount(HttpContext context)
        {
            // Loads one entry for viewing or editing. Reserve reports the caller's access: "0" for
            // the owner or the default-authorization read, otherwise a ViewType value as text. MSG
            // carries the entry's authorization list as JSON. RAED_DEFAULT_AUTH "1" loads the
            // user's default-authorization entry instead of an ID, and TYPE "1" requires write
            // access.
            Result<AccountEX> _result = new Result<AccountEX>();
            var account = new Account();
            var id = context.Request["ID"];
            var readDefaultAuth = context.Request["RAED_DEFAULT_AUTH"];
            var type = context.Request["TYPE"];
            try
            {
                if (string.IsNullOrEmpty(id))
                {
                    // With no ID, OBJ is filled with the starred book as "name|code", for example
                    // "Home|3". This runs before the ID check, so a client preparing a new entry
                    // still gets the default book even though the call then fails for the missing
                    // ID.
                    var dic = _DicBIZ.FetchDicList("ZBFL").FirstOrDefault(p => p.ISSTAR == 1);
                    if (dic != null)
                    {
                        _result.OBJ = dic.DICNAME + "|" + dic.DICCODE;
                    }
                }

                _result.Reserve = "0";
                if (readDefaultAuth != "1")
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        _result.Success = false;
                        _result.ErrorString = "缺少参数！";
                        return _result;
                    }

                    int _id = ConvertHelper.stringToInt(id);
                    account = _Callano_DbContext.Account.Fetch(_id);
                    if (account == null)
                    {
                        _result.Success = false;
                        _result.ErrorString = "未找到！";
                        return _result;
                    }

                    // For a non-owner, the sharing type decides. Self is refused, Publication
                    // gives read access, and Spec gives write access. Any other type must pass the
                    // viewable check and then takes its access level from the saved authorization.
                    // If none exists, Reserve stays "0".
                    if (account.USERID != SessionBIZ.FetchCurrUser().ID)
                    {
                        //单据未授权
                        if (account.AUTHTYPE == (int)AuthType.Self)
                        {
                            _result.Success = false;
                            _result.ErrorString = "无权访问！";
                            return _result;
                        }
                        else if (account.AUTHTYPE == (int)AuthType.Publication)
                        {
                            _result.Reserve = ((int)ViewType.Readable).ToString();
                        }
                        else if (account.AUTHTYPE == (int)AuthType.Spec)
                        {
                            _result.Reserve = ((int)ViewType.Writeable).ToString();
                        }
                        else
                        {
                            if (!_SettingBIZ.IS_Data_Viewable((int)ModelType.NET_类别_记账, ConvertExt.ToInt(account.ID)))
                            {
                                _result.Success = false;
                                _result.ErrorString = "无权访问！";
                                return _result;
                            }

                            Auth auth = _SettingBIZ.FetchAuth((int)ModelType.NET_类别_记账, ConvertExt.ToInt(account.ID));
                            if (auth != null)
                            {
                                _result.Reserve = ConvertExt.ToInt(auth.OPTYPE).ToString();
                            }
                        }

                        // TYPE "1" opens the entry for editing, so a non-owner without write
                        // access is refused even after a successful view check.
                        if (type == "1")
                        {
                            if (_result.Reserve != ((int)ViewType.Writeable).ToString())
                            {
                                _result.Success = false;
                                _result.ErrorString = "无权访问！";
                                return _result;
                            }
                        }
                    }
                }
                else
                {
                    // Finds the user's entry flagged as the default authorization. When there is
                    // none, the call still succeeds, with an empty JSON array in MSG, so the
                    // client can treat it as no preset.
                    account = _Callano_DbContext.Account.Fetch(new Account()
                    {
                        ISDEFAULTAUTH = 1,
                        USERID = ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID)
                    });
                    if (account == null)
                    {
                        _result.Success = true;
                        _result.ErrorString = "未设置默认授权！";
                        _result.MSG = "[]";
                        return _result;
                    }
                }

                AccountEX item = new AccountEX(account);
                // For the owner, labels are looked up without a user ID. For shared entries, the
                // owner's ID is passed, so names come from the owner's dictionaries.
                if (_result.Reserve == "0")
                {
                    Dic bigtype = _DicBIZ.FetchDic("SZ", ConvertExt.ToInt(account.BIGTYPE));
                    if (bigtype != null)
                    {
                        item.BIGTYPEID = bigtype.ID;
                        item.BIGTYPETEXT = bigtype.DICNAME;
                    }
                    Dic smalltype = _DicBIZ.FetchDic("SZ", ConvertExt.ToInt(account.SMALLTYPE));
                    if (smalltype != null)
                    {
                        item.SMALLTYPEID = smalltype.ID;
                        item.SMALLTYPETEXT = smalltype.DICNAME;
                    }
                    Dic book = _DicBIZ.FetchDic("ZBFL", ConvertExt.ToInt(account.BOOKCODE));
                    if (book != null)
                    {
                        item.BOOKID = ConvertExt.ToInt(book.ID);
                        item.BOOKTEXT = book.DICNAME;
                    }
                }
                else
                {
                    Dic bigtype = _DicBIZ.FetchDic(ConvertExt.ToInt(account.USERID), "SZ", ConvertExt.ToInt(account.BIGTYPE));
                    if (bigtype != null)
                    {
                        item.BIGTYPEID = bigtype.ID;
                        item.BIGTYPETEXT = bigtype.DICNAME;
                    }
                    Dic smalltype = _DicBIZ.FetchDic(ConvertExt.ToInt(account.USERID), "SZ", ConvertExt.ToInt(account.SMALLTYPE));
                    if (smalltype != null)
                    {
                        item.SMALLTYPEID = smalltype.ID;
                        item.SMALLTYPETEXT = smalltype.DICNAME;
                    }
                    Dic book = _DicBIZ.FetchDic(ConvertExt.ToInt(account.USERID), "ZBFL", ConvertExt.ToInt(account.BOOKCODE));
                    if (book != null)
                    {
                        item.BOOKID = ConvertExt.ToInt(book.ID);
                        item.BOOKTEXT = book.DICNAME;
                    }
                }

                // PERSONIDS is a comma-separated ID list such as "4,9". Names are joined in the
                // same order, and IDs with no person are skipped. Here a non-numeric ID throws,
                // and the whole call fails through the outer catch.
                if (!string.IsNullOrEmpty(account.PERSONIDS))
                {
                    String _personnames = "";
                    string[] pids = account.PERSONIDS.Split(',');
                    for (int i = 0; i < pids.Length; i++)
                    {
                        int _id = Convert.ToInt32(pids[i]);
                        Person person = _Callano_DbContext.Person.Fetch(_id);
                        if (person != null)
                        {
                            if (string.IsNullOrEmpty(_personnames))
                            {
                                _personnames = person.PERSONNAME;
                            }
                            else
                            {
                                _personnames += "," + person.PERSONNAME;
                            }
                        }
                    }

                    item.PERSONNAMES = _personnames;
                }

                // The plan name is looked up whenever PLANID has a value. A row with no matching
                // plan leaves PLANNAME unset.
                if (account.PLANID != null)
                {
                    Plan plan = _Callano_DbContext.Plan.Fetch(Convert.ToInt32(account.PLANID));
                    if (plan != null)
                    {
                        item.PLANNAME = plan.PLANNAME;
                    }
                }

                //获取授权人
                List<AUTH_JS_JSON> auths = _SettingBIZ.Fetch_Auth_List((int)ModelType.NET_类别_记账, ConvertExt.ToInt(account.ID));

                // The entry is returned as a one-element list beside the serialized
                // authorizations, and in the owner case Reserve is still "0".
                _result.Success = true;
                _result.MSG = JsonHelper.SerializeObject(auths);
                _result.Data = new List<AccountEX>();
                _result.Data.Add(item);
            }
            catch (Exception ex)
            {
                _result.Success = false;
                _result.ErrorString = ex.ToString();
            }

            return _result;
        }

        /// <summary>
        /// 获取记账列表
        /// </summary>
        public void FetchAccountList(HttpContext context)
        {
            // Returns one page of entries plus income, expense and net totals over all matching
            // rows. Filters are split in two: simple equality and pattern fields go on the example
            // object _account, and everything else goes into the paged query's WhereClause. Each
            // list item gets its dictionary labels, person and plan names, owner name and the
            // caller's operation type.
            Result<AccountData> _result = new Result<AccountData>();
            _result.Data = new List<AccountData>();
            try
            {
                AccountData accountData = new AccountData();
                accountData.LIST = new List<AccountEX>();

                var year = context.Request["YEAR"];
                var month = context.Request["MONTH"];
                var day = context.Request["DAY"];
                var pageIndex = context.Request["PAGEINDEX"];
                var keyword = context.Request["KEYWORD"];
                var bigType = context.Request["JZDL"];
                var smallType = context.Request["JZXL"];
                var personID = context.Request["PERSONID"];
                var planID = context.Request["PLANID"];
                var book = context.Request["BOOK"];
                var memID = context.Request["MEMID"];
                var gLRYID = context.Request["GLRYID"];
                var fw = context.Request["FW"];
                var orderBy = context.Request["ORDERBY"];
                var orderType = context.Request["ORDERTYPE"];

                // GLRYID, when present, overrides PERSONID as the person filter.
                if (!string.IsNullOrEmpty(gLRYID))
                {
                    personID = gLRYID;
                }

                PagedQuery pagedQuery = new PagedQuery();
                pagedQuery.IdField = "ID";
                pagedQuery.PageSize = this._PageSize;
                pagedQuery.PageIndex = string.IsNullOrEmpty(pageIndex) ? 1 : Convert.ToInt32(pageIndex);
                // ORDERBY picks the column and ORDERTYPE "0" sorts descending, while any other
                // value sorts ascending. An ORDERBY code not in the switch leaves only the
                // direction text, for example "asc".
                if (!string.IsNullOrEmpty(orderBy))
                {
                    switch (orderBy)
                    {
                        case "1":
                            pagedQuery.SortClause = "MONEY ";
                            break;
                        case "2":
                            pagedQuery.SortClause = "WHENTIME ";
                            break;
                        case "3":
                            pagedQuery.SortClause = "SMALLTYPE ";
                            break;
                        case "4":
                            pagedQuery.SortClause = "BALANCE ";
                            break;
                        case "5":
                            pagedQuery.SortClause = "CONTENT2  ";
                            break;
                        case "7":
                            pagedQuery.SortClause = "USERID  ";
                            break;
                    }

                    pagedQuery.SortClause += orderType == "0" ? "desc" : "asc";
                }
                else
                {
                    // Without an ORDERBY, the newest entries come first, and entries with the same
                    // time are ordered by user.
                    pagedQuery.SortClause = "WHENTIME desc,USERID asc";
                }

                var _account = new Account();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // A numeric keyword matches the stored amount in cents, so "15" filters
                    // MONEY=1500.
                    if (ValidateHelper.IsNumber(keyword))
                    {
                        string whereClause = "MONEY=" + Convert.ToInt32(keyword) * 100;
                        pagedQuery.WhereClause = whereClause;
                    }
                    else if (keyword.IndexOf("-") > -1 && keyword.IndexOf(".") > -1)
                    {
                        // A keyword containing both "-" and "." is tried as a date range of the
                        // form y.m.d-y.m.d. The dots become dashes, and the range covers the start
                        // day from 00:00:00 to the end day at 23:59:59. If either half is not a
                        // date, the keyword falls back to a content search.
                        var keys = keyword.Split('-');
                        var k1 = keys[0].Replace(".", "-");
                        var k2 = keys[1].Replace(".", "-");
                        if (ValidateHelper.IsDate(k1) && ValidateHelper.IsDate(k2))
                        {
                            string whereClause = "(WHENTIME between @startdate and @enddate)";
                            pagedQuery.WhereClause = whereClause;
                            pagedQuery.ParamList.Add("startdate", Convert.ToDateTime(k1).ToString("yyyy-MM-dd") + " 00:00:00");
                            pagedQuery.ParamList.Add("enddate", Convert.ToDateTime(k2).ToString("yyyy-MM-dd") + " 23:59:59");
                        }
                        else
                        {
                            // The pattern goes on the example object wrapped in % wildcards, not
                            // into WhereClause. For this reason it is passed to Sum separately
                            // below.
                            _account.CONTENT2 = "%" + keyword + "%";
                        }
                    }
                    else
                    {
                        _account.CONTENT2 = "%" + keyword + "%";
                    }
                }

                // When a category filter is given, entries flagged NOJRSZ are excluded from the
                // list.
                bool hasSmallType = false;
                if (!string.IsNullOrEmpty(bigType))
                {
                    _account.BIGTYPE = Convert.ToInt32(bigType);
                    hasSmallType = true;
                }

                if (!string.IsNullOrEmpty(smallType))
                {
                    hasSmallType = true;
                    if (!smallType.Contains("|"))
                    {
                        _account.SMALLTYPE = Convert.ToInt32(smallType);
                    }
                    else
                    {
                        // Several small types separated by "|" become an IN list, so "3|5|8" gives
                        // SMALLTYPE in (3,5,8). Each part is parsed as an integer, and a
                        // non-numeric part throws, failing the request.
                        if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                        {
                            pagedQuery.WhereClause += " and ";
                        }

                        StringBuilder sb = new StringBuilder();
                        string[] ss = smallType.Split('|');
                        foreach (var s in ss)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(",");
                            }
                            sb.Append(Convert.ToInt32(s));
                        }

                        pagedQuery.WhereClause += "SMALLTYPE in (" + sb.ToString() + ")";
                    }
                }

                if (hasSmallType)
                {
                    if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                    {
                        pagedQuery.WhereClause += " and ";
                    }
                    pagedQuery.WhereClause += "(nojrsz is null or NOJRSZ=0)";
                }

                // A missing month counts as 0. Values from 0 to 12 filter by year, month and day
                // as given.
                int _month = 0;
                if (!string.IsNullOrEmpty(month))
                {
                    _month = Convert.ToInt32(month);
                }

                if (_month <= 12)
                {
                    if (!string.IsNullOrEmpty(year))
                    {
                        if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                        {
                            pagedQuery.WhereClause += " and ";
                        }
                        pagedQuery.WhereClause += "year(WHENTIME)=" + Convert.ToInt32(year);
                    }
                    if (!string.IsNullOrEmpty(month))
                    {
                        if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                        {
                            pagedQuery.WhereClause += " and ";
                        }
                        pagedQuery.WhereClause += "month(WHENTIME)=" + Convert.ToInt32(month);
                    }
                    if (!string.IsNullOrEmpty(day))
                    {
                        if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                        {
                            pagedQuery.WhereClause += " and ";
                        }
                        pagedQuery.WhereClause += "day(WHENTIME)=" + Convert.ToInt32(day);
                    }
                }
                else
                {
                    // A MONTH value above 12 is read as an upper year bound. YEAR=2018 with
                    // MONTH=2020 selects the years 2018 through 2020, and the day filter is
                    // ignored.
                    if (!string.IsNullOrEmpty(year))
                    {
                        if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                        {
                            pagedQuery.WhereClause += " and ";
                        }
                        pagedQuery.WhereClause += "year(WHENTIME)>=" + Convert.ToInt32(year);
                    }
                    if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                    {
                        pagedQuery.WhereClause += " and ";
                    }
                    pagedQuery.WhereClause += "year(WHENTIME)<=" + _month;
                }

                // The person filter matches one ID inside the comma list column. A non-numeric
                // value is skipped silently and does not fail the request.
                if (!string.IsNullOrEmpty(personID))
                {
                    try
                    {
                        int p = Convert.ToInt32(personID);
                        if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                        {
                            pagedQuery.WhereClause += " and ";
                        }
                        pagedQuery.WhereClause += " find_in_set('" + p + "',PERSONIDS)";
                    }
                    catch
                    {
                    }
                }

                // PLANID is appended only when it parses as an integer. Otherwise the filter is
                // dropped silently.
                if (!string.IsNullOrEmpty(planID))
                {
                    try
                    {
                        Convert.ToInt32(planID);
                        if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                        {
                            pagedQuery.WhereClause += " and ";
                        }
                        pagedQuery.WhereClause += " PLANID=" + planID;
                    }
                    catch
                    {
                    }
                }

                // No BOOK means the current book, and "0" means all books. Any other value must be
                // numeric.
                if (string.IsNullOrEmpty(book))
                {
                    var currBook = FetchCurrBook();
                    if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                    {
                        pagedQuery.WhereClause += " and ";
                    }
                    pagedQuery.WhereClause += " BOOKCODE=" + currBook.DICCODE;
                }
                else if (book != "0")
                {
                    if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                    {
                        pagedQuery.WhereClause += " and ";
                    }
                    pagedQuery.WhereClause += " BOOKCODE=" + Convert.ToInt32(book);
                }

                // FW "2" widens the scope to entries the user may see. These are the user's own
                // entries, Publication and Spec entries, and Partial entries that match the
                // authorization filter from BuildAuthWhere. MEMID can then narrow the result to
                // the user linked to that person. Without FW "2", only the user's own entries are
                // listed.
                if (fw == "2")
                {
                    if (!string.IsNullOrEmpty(pagedQuery.WhereClause))
                    {
                        pagedQuery.WhereClause += " AND ";
                    }
                    pagedQuery.WhereClause += " (userid=" + SessionBIZ.FetchCurrUser().ID + " OR";
                    pagedQuery.WhereClause += " authtype=" + (int)AuthType.Publication + " OR";
                    pagedQuery.WhereClause += " authtype=" + (int)AuthType.Spec + " OR";
                    pagedQuery.WhereClause += " (authtype=" + (int)AuthType.Partial + " AND";
                    pagedQuery.WhereClause += _SettingBIZ.BuildAuthWhere((int)ModelType.NET_类别_记账) + "))";

                    if (!string.IsNullOrEmpty(memID))
                    {
                        Users u = _Callano_DbContext.Users.Fetch("select * from users where usercode=(select usercode from person where id=" + Convert.ToInt32(memID) + ")");
                        if (u != null)
                        {
                            pagedQuery.WhereClause += " and userid=" + ConvertExt.ToInt(u.ID);
                        }
                    }
                }
                else
                {
                    _account.USERID = ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                }

                // The module's authorizations are loaded once before the loop. Each item then
                // looks up its own authorization by DATAID in memory.
                var auths = _SettingBIZ.FetchAuthList((int)ModelType.NET_类别_记账);
                List<Account> _accounts = _Callano_DbContext.Account.FetchPageList(_account, pagedQuery);
                foreach (Account _account1 in _accounts)
                {
                    // Labels are resolved with the entry owner's ID, so shared entries show the
                    // owner's names. Missing entries are replaced by empty Dic objects, which
                    // leaves the fields null instead of throwing.
                    Dic bigType1 = _DicBIZ.FetchDic(ConvertExt.ToInt(_account1.USERID), "SZ", 0, ConvertExt.ToInt(_account1.BIGTYPE));
                    if (bigType1 == null)
                    {
                        bigType1 = new Dic();
                    }
                    // The small-type lookup is narrowed by the big type's dictionary ID, which is
                    // 0 when the big type was not found.
                    Dic smallType1 = _DicBIZ.FetchDic(ConvertExt.ToInt(_account1.USERID), "SZ", ConvertExt.ToInt(bigType1.ID), ConvertExt.ToInt(_account1.SMALLTYPE));
                    if (smallType1 == null)
                    {
                        smallType1 = new Dic();
                    }
                    Dic bookCode1 = _DicBIZ.FetchDic(ConvertExt.ToInt(_account1.USERID), "ZBFL", 0, ConvertExt.ToInt(_account1.BOOKCODE));
                    if (bookCode1 == null)
                    {
                        bookCode1 = new Dic();
                    }
                    var accountEX = new AccountEX(_account1);
                    accountEX.BIGTYPETEXT = bigType1.DICNAME;
                    accountEX.BIGTYPEID = bigType1.ID;
                    accountEX.SMALLTYPETEXT = smallType1.DICNAME;
                    accountEX.SMALLTYPEID = smallType1.ID;

                    accountEX.BOOKTEXT = bookCode1.DICNAME;
                    accountEX.BOOKID = bookCode1.ID;

                    if (!string.IsNullOrEmpty(_account1.PERSONIDS))
                    {
                        try
                        {
                            string persons = "";
                            string[] pids = _account1.PERSONIDS.Split(',');
                            for (int i = 0; i < pids.Length; i++)
                            {
                                int _id = Convert.ToInt32(pids[i]);
                                Person person = _Callano_DbContext.Person.Fetch(_id);
                                if (person != null)
                                {
                                    if (string.IsNullOrEmpty(persons))
                                    {
                                        persons = person.PERSONNAME;
                                    }
                                    else
                                    {
                                        persons += "," + person.PERSONNAME;
                                    }
                                }
                            }
                            accountEX.PERSONNAMES = persons;
                        }
                        catch
                        {
                        }
                    }

                    if (_account1.PLANID != null)
                    {
                        Plan plan = _Callano_DbContext.Plan.Fetch(Convert.ToInt32(_account1.PLANID));
                        if (plan != null)
                        {
                            accountEX.PLANNAME = plan.PLANNAME;
                        }
                    }

                    var user = _Callano_DbContext.Users.Fetch(ConvertExt.ToInt(_account1.USERID));
                    if (user != null)
                    {
                        accountEX.USERNAME = user.USERNAME;
                    }

                    // OPTYPE is 0 for the caller's own entries. Otherwise it follows the sharing
                    // type the same way as FetchAccount, and for other types it comes from the
                    // matching saved authorization. If there is none, OPTYPE keeps the value taken
                    // over from the entry.
                    if (accountEX.USERID == ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                    {
                        accountEX.OPTYPE = 0;
                    }
                    else if (accountEX.AUTHTYPE == (int)AuthType.Self)
                    {
                        accountEX.OPTYPE = (int)OpType.None;
                    }
                    else if (accountEX.AUTHTYPE == (int)AuthType.Publication)
                    {
                        accountEX.OPTYPE = (int)OpType.R;
                    }
                    else if (accountEX.AUTHTYPE == (int)AuthType.Spec)
                    {
                        accountEX.OPTYPE = (int)OpType.W;
                    }
                    else
                    {
                        Auth auth = auths.FirstOrDefault(p => p.DATAID == ConvertExt.ToInt(_account1.ID));
                        if (auth != null)
                        {
                            accountEX.OPTYPE = ConvertExt.ToInt(auth.OPTYPE);
                        }
                    }

                    accountData.LIST.Add(accountEX);
                }

                // Income is summed only when the converted BIGTYPE is -1 or 1, and expense only
                // when it is -1 or 2. The sums reuse the same filters and parameters, so they
                // cover every matching row, not just this page. Sum leaves out its USERID
                // condition when it receives -1.
                if (ConvertExt.ToInt(_account.BIGTYPE) == -1 || ConvertExt.ToInt(_account.BIGTYPE) == 1)
                {
                    accountData.INCOME = Sum(1, ConvertExt.ToInt(_account.SMALLTYPE), _account.CONTENT2, pagedQuery.WhereClause, ConvertExt.ToInt(_account.USERID), pagedQuery.ParamList);
                }

                if (ConvertExt.ToInt(_account.BIGTYPE) == -1 || ConvertExt.ToInt(_account.BIGTYPE) == 2)
                {
                    accountData.EXPENSE = Sum(2, ConvertExt.ToInt(_account.SMALLTYPE), _account.CONTENT2, pagedQuery.WhereClause, ConvertExt.ToInt(_account.USERID), pagedQuery.ParamList);
                }

                // A total that was not computed stays at its default value. Net is always income
                // minus expense, in cents.
                accountData.NETINCOME = accountData.INCOME - accountData.EXPENSE;

                _result.Data.Add(accountData);

                _result.Success = true;
                // The total row count comes from the paged query alone. The client combines it
                // with PageSize to page through the results.
                _result.Total = _Callano_DbContext.Account.FetchCount(pagedQuery);
                _result.PageSize = this._PageSize;
            }
            catch (Exception ex)
            {
                _result.Success = false;
                _result.ErrorString = ex.ToString();
            }

            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(_result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// 获取记账数据
        /// </summary>
        public void FetchAccountChart(HttpContext context)
        {
            // Produces two chart series, income and then expense, summed by small type. The
            // filters are largely the same as in FetchAccountList, but all of them go into one
            // where clause with named parameters, and entries flagged NOJRSZ are always excluded.
            Result<string> _result = new Result<string>();
            _result.Data = new List<string>();
            string year = context.Request["YEAR"];
            string month = context.Request["MONTH"];
            string day = context.Request["DAY"];
            string keyword = context.Request["KEYWORD"];
            string bigType = context.Request["JZDL"];
            string smallType = context.Request["JZXL"];
            string personID = context.Request["PERSONID"];
            string planID = context.Request["PLANID"];
            string book = context.Request["BOOK"];
            var memID = context.Request["MEMID"];
            var gLRYID = context.Request["GLRYID"];
            var fw = context.Request["FW"];

            if (!string.IsNullOrEmpty(gLRYID))
            {
                personID = gLRYID;
            }

            string whereClause = string.Empty;
            NHashtable hashtable = new NHashtable();
            try
            {

                // Content search here is a named LIKE parameter instead of a field on an example
                // object, so its value is passed to the chart query through hashtable.
                if (!string.IsNullOrEmpty(keyword))
                {
                    if (ValidateHelper.IsNumber(keyword))
                    {
                        whereClause = "MONEY=" + Convert.ToInt32(keyword) * 100;
                    }
                    else if (keyword.IndexOf("-") > -1 && keyword.IndexOf(".") > -1)
                    {
                        var keys = keyword.Split('-');
                        var k1 = keys[0].Replace(".", "-");
                        var k2 = keys[1].Replace(".", "-");
                        if (ValidateHelper.IsDate(k1) && ValidateHelper.IsDate(k2))
                        {
                            whereClause = "(WHENTIME between @startdate and @enddate)";
                            hashtable.Add("startdate", Convert.ToDateTime(k1).ToString("yyyy-MM-dd") + " 00:00:00");
                            hashtable.Add("enddate", Convert.ToDateTime(k2).ToString("yyyy-MM-dd") + " 00:00:00");
                        }
                        else
                        {
                            whereClause = "CONTENT2 like @content";
                            hashtable.Add("content", "%" + keyword + "%");
                        }
                    }
                    else
                    {
                        whereClause = "CONTENT2 like @content";
                        hashtable.Add("content", "%" + keyword + "%");
                    }
                }

                if (!string.IsNullOrEmpty(bigType))
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " and ";
                    }
                    whereClause += "BIGTYPE = " + Convert.ToInt32(bigType);
                }

                if (!string.IsNullOrEmpty(smallType))
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " and ";
                    }
                    whereClause += "SMALLTYPE = " + Convert.ToInt32(smallType);
                }

                if (!string.IsNullOrEmpty(year))
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " and ";
                    }
                    whereClause += "year(WHENTIME)=" + Convert.ToInt32(year);
                }

                if (!string.IsNullOrEmpty(month))
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " and ";
                    }
                    whereClause += "month(WHENTIME)=" + Convert.ToInt32(month);
                }

                if (!string.IsNullOrEmpty(day))
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " and ";
                    }
                    whereClause += "day(WHENTIME)=" + Convert.ToInt32(day);
                }

                if (!string.IsNullOrEmpty(personID))
                {
                    try
                    {
                        int p = Convert.ToInt32(personID);
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            whereClause += " and ";
                        }
                        whereClause += " find_in_set('" + p + "',PERSONIDS)";
                    }
                    catch
                    {
                    }
                }

                if (!string.IsNullOrEmpty(planID))
                {
                    try
                    {
                        Convert.ToInt32(planID);
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            whereClause += " and ";
                        }
                        whereClause += " PLANID=" + planID;
                    }
                    catch
                    {
                    }
                }

                if (string.IsNullOrEmpty(book))
                {
                    var currBook = FetchCurrBook();
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " and ";
                    }
                    whereClause += " BOOKCODE=" + currBook.DICCODE;
                }
                else if (book != "0")
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " and ";
                    }
                    whereClause += " BOOKCODE=" + Convert.ToInt32(book);
                }

                // The NOJRSZ exclusion is added unconditionally. This means the filter is never
                // empty once this line has run.
                if (!string.IsNullOrEmpty(whereClause))
                {
                    whereClause += " and ";
                }
                whereClause += "(nojrsz is null or NOJRSZ=0)";

                // The scope rules match FetchAccountList. FW "2" allows own, public, Spec and
                // authorized Partial entries, and otherwise only the caller's entries count.
                if (fw == "2")
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " AND ";
                    }
                    whereClause += " (userid=" + SessionBIZ.FetchCurrUser().ID + " OR";
                    whereClause += " authtype=" + (int)AuthType.Publication + " OR";
                    whereClause += " authtype=" + (int)AuthType.Spec + " OR";
                    whereClause += " (authtype=" + (int)AuthType.Partial + " AND";
                    whereClause += _SettingBIZ.BuildAuthWhere((int)ModelType.NET_类别_记账) + "))";

                    if (!string.IsNullOrEmpty(memID))
                    {
                        Users u = _Callano_DbContext.Users.Fetch("select * from users where usercode=(select usercode from person where id=" + Convert.ToInt32(memID) + ")");
                        if (u != null)
                        {
                            whereClause += " and userid=" + ConvertExt.ToInt(u.ID);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " AND ";
                    }
                    whereClause += "userid=" + ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                }

                // Each series groups amounts in cents by small type for one big type. The
                // dictionary group and parent filter passed alongside are used by the chart helper
                // together with the same parameter table. Income comes first in Data and expense
                // second.
                var incomeSQL = "select SMALLTYPE as name,sum(money) as value from account where bigtype=1 and " + whereClause + " group by SMALLTYPE";
                var incomeChartJSON = _ChartBIZ.Create_Series_Data_JSON(incomeSQL, "SZ", "PID=14", hashtable);
                _result.Data.Add(incomeChartJSON);

                var expenseSQL = "select SMALLTYPE as name,sum(money) as value from account where bigtype=2 and " + whereClause + " group by SMALLTYPE";
                var expenseChartJSON = _ChartBIZ.Create_Series_Data_JSON(expenseSQL, "SZ", "PID=15", hashtable);
                _result.Data.Add(expenseChartJSON);

                _result.Success = true;
            }
            catch (Exception ex)
            {
                _result.Success = false;
                _result.ErrorString = ex.ToString();
            }

            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(_result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// 获取当前账本
        /// </summary>
        public Dic FetchCurrBook()
        {
            // Returns the book to use when none is given. This is the starred "ZBFL" entry, or
            // else the entry coded '-1', or else a new Dic with DICCODE -1. The result is never
            // null, so callers read DICCODE directly.
            Dic planBook = _DicBIZ.FetchDicByWhere("ZBFL", "ISSTAR=1");
            if (planBook == null)
            {
                planBook = _DicBIZ.FetchDicByWhere("ZBFL", "DICCODE='-1'");
                if (planBook == null)
                {
                    planBook = new Dic();
                    planBook.DICCODE = -1;
                }
            }

            return planBook;
        }

        /// <summary>
        /// 求和
        /// </summary>
        public int Sum(int bigtype, int smalltype, string keyword, string whereClause, int userID, NHashtable hashtable = null)
        {
            // Builds a single SUM over MONEY. "1=1" keeps the WHERE valid when no big type is
            // given, so the later " and" parts can always be appended. For example, Sum(1, 0, "",
            // "BOOKCODE=3", 7) runs "select Sum(MONEY) from Account where BIGTYPE=1 and BOOKCODE=3
            // and USERID=7 and (nojrsz is null or NOJRSZ=0)".
            string sql = "select Sum(MONEY) from Account where " + (bigtype > 0 ? "BIGTYPE=" + bigtype : "1=1");
            sql += smalltype > 0 ? " and SMALLTYPE=" + smalltype : "";
            sql += string.IsNullOrEmpty(whereClause) ? "" : " and " + whereClause;
            sql += userID == -1 ? "" : " and USERID=" + userID;
            // A passed-in table already holds the caller's parameters, such as the date range. The
            // keyword parameter is added to that same table.
            if (hashtable == null)
            {
                hashtable = new NHashtable();
            }
            // The keyword is matched against CONTENT2 with % wildcards on both sides through a
            // bound parameter.
            if (!string.IsNullOrEmpty(keyword))
            {
                sql += " and content2 like @keyword";
                hashtable.Add("@keyword", "%" + keyword + "%");
            }
            sql = sql + " and (nojrsz is null or NOJRSZ=0)";
            DataTable dt = _Callano_DbContext.Account.FetchDataTable(sql, hashtable);
            if (dt != null)
            {
                // SUM over no rows yields an empty value, which is returned as 0. A result beyond
                // the Int32 range throws from Convert.ToInt32.
                if (dt.Rows[0][0] != null && !string.IsNullOrEmpty(dt.Rows[0][0].ToString()))
                {
                    return Convert.ToInt32(dt.Rows[0][0]);
                }
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// 计算余额
        /// </summary>
        public int CalcuBalance(int userID)
        {
            // The balance is all income minus all expense in the current book for the user,
            // excluding entries flagged NOJRSZ. For example, 50000 in and 12000 out gives 38000
            // cents.
            var currBook = FetchCurrBook();
            string sql = " BOOKCODE=" + currBook.DICCODE;
            int _in = Sum(1, 0, string.Empty, sql, userID);
            int _out = Sum(2, 0, string.Empty, sql, userID);

            return _in - _out;
        }
    }
}

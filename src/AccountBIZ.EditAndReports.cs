/*
 * Handles the request endpoints for adding, editing, deleting, importing and exporting account
 * entries, and for building the yearly or monthly income and expense report. Each handler method
 * ending in HND reads request values, calls a method that returns a Result, and writes that Result
 * to the response as JSON. The exception is the two export handlers, which write a spreadsheet
 * file and send it as a download. Amounts are stored as whole cents, so a typed amount is
 * multiplied by 100 on the way in and divided by 100 on the way out. Running balances and the
 * current book come from CalcuBalance and FetchCurrBook in the other part of this class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Model;
using Futil;

namespace Business
{
     public partial class AccountBIZ 
    {
        /// <summary>
        /// Returns every entry of the "SZ" dictionary group as JSON so a client can fill its
        /// category pickers. On failure the result holds an empty list, with the exception text in
        /// ErrorString.
        /// </summary>
        public void FetchAccountDic(HttpContext context)
        {
            Result<DicEX> _result = new Result<DicEX>();
            _result.Data = new List<DicEX>();
            try
            {
                // Items are copied one by one into the list created above, so Data is never null
                // even when the group has no entries.
                List<DicEX> _list = _DicBIZ.FetchDicEXList("SZ");
                foreach (DicEX dic in _list)
                {
                    _result.Data.Add(dic);
                }

                _result.Success = true;
            }
            catch (Exception ex)
            {
                _result.Success = false;
                _result.ErrorString = ex.ToString();
            }

            // Dates inside the serialized entries use minute precision, the same format the list
            // and view endpoints use.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(_result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// 添加记账
        /// </summary>
        public void AddAccountHND(HttpContext context)
        {
            // Thin wrapper around AddAccount. Any validation message or exception text reaches the
            // client through the serialized Result, not through an HTTP error code.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(AddAccount(context)));
        }

        /// <summary>
        /// 添加记账
        /// </summary>
        public Result<int> AddAccount(HttpContext context)
        {
            // Creates a new entry when ID is empty and updates an existing one otherwise. The
            // steps run in a fixed order: validation, loading and permission checks, field
            // mapping, saving, and then the optional default-authorization and sharing steps. Each
            // early return leaves Success false with a message, and nothing is written before the
            // save call.
            Result<int> _result = new Result<int>();
            try
            {
                var id = context.Request["ID"];
                var jzdl = context.Request["JZDL"];
                var jzxl = context.Request["JZXL"];
                var fssj = context.Request["FSSJ"];
                var fsje = context.Request["FSJE"];
                var star = context.Request["STAR"];
                var nojrsz = context.Request["NOJRSZ"];
                var authType = context.Request["AUTHTYPE"];
                var _auth = context.Request["AUTH"];
                var isdefaultauth = context.Request["ISDEFAULTAUTH"];
                var glry = context.Request["GLRY"];
                var glJH = context.Request["GLJH"];
                var book = context.Request["BOOK"];
                var content = context.Request["CONTENT"];
                var affixguid = context.Request["AFFIXGUID"];

                // CONTENT arrives URL-encoded, so it is decoded before the empty check below. This
                // makes a body that decodes to nothing count as missing.
                content = HttpUtility.UrlDecode(content);

                // Checks run in this order: big type, small type, time, amount present, amount
                // numeric, content. The first failure decides the single message that is returned.
                if (string.IsNullOrEmpty(jzdl))
                {
                    _result.Success = false;
                    _result.ErrorString = "请选择事件大类!";
                    return _result;
                }
                if (string.IsNullOrEmpty(jzxl))
                {
                    _result.Success = false;
                    _result.ErrorString = "请选择事件小类!";
                    return _result;
                }
                if (string.IsNullOrEmpty(fssj))
                {
                    _result.Success = false;
                    _result.ErrorString = "请输入发生时间!";
                    return _result;
                }
                if (string.IsNullOrEmpty(fsje))
                {
                    _result.Success = false;
                    _result.ErrorString = "请输入发生金额!";
                    return _result;
                }
                if (!ValidateHelper.IsNumber(fsje))
                {
                    _result.Success = false;
                    _result.ErrorString = "发生金额格式不对!";
                    return _result;
                }
                if (string.IsNullOrEmpty(content))
                {
                    _result.Success = false;
                    _result.ErrorString = "请输入事件内容!";
                    return _result;
                }

                Account _account = new Account();
                // A non-empty ID switches to edit mode. The freshly built object is replaced by
                // the stored row, so any field not set below keeps its stored value.
                if (!string.IsNullOrEmpty(id))
                {
                    _account.ID = Convert.ToInt32(id);
                    _account = _Callano_DbContext.Account.Fetch(new Account() { ID = _account.ID });
                    if (_account == null)
                    {
                        _result.Success = false;
                        _result.ErrorString = "无此ID!";
                        return _result;
                    }

                    // The owner may always edit. Anyone else passes only when IsAccountWriteable
                    // grants write access under the entry's sharing settings.
                    if (_account.USERID != SessionBIZ.FetchCurrUser().ID && !IsAccountWriteable(_account))
                    {
                        _result.Success = false;
                        _result.ErrorString = "无权访问！";
                        return _result;
                    }
                }

                _account.BIGTYPE = Convert.ToInt32(jzdl);

                if (!string.IsNullOrEmpty(jzxl))
                {
                    _account.SMALLTYPE = Convert.ToInt32(jzxl);
                }

                _account.WHENTIME = ConvertHelper.stringToDateTime(fssj);
                // The amount is stored as an integer number of cents, for example "12.34" becomes
                // 1234. A value beyond the Int32 range after scaling throws, and the outer catch
                // reports the error.
                _account.MONEY = Convert.ToInt32(Convert.ToDecimal(fsje) * 100);
                // The starting point is the current user's balance over the current book (income
                // minus expense). This entry's amount is then applied on top of it.
                _account.BALANCE = CalcuBalance(ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID));

                // Big type 1 adds the amount to the balance. Every other big type subtracts it.
                // For example, a balance of 5000 and an amount of 1234 gives 6234 for type 1 and
                // 3766 for any other type.
                if (_account.BIGTYPE == 1)
                {
                    _account.BALANCE = _account.BALANCE + _account.MONEY;
                }
                else
                {
                    _account.BALANCE = _account.BALANCE - _account.MONEY;
                }

                // Only the exact string "true" sets these flags to 1. Anything else, including a
                // missing value, stores 0.
                _account.STAR = star == "true" ? 1 : 0;
                _account.NOJRSZ = nojrsz == "true" ? 1 : 0;
                _account.PERSONIDS = glry;

                // With no plan given, PLANID is set to int.MinValue rather than left unchanged. On
                // an edit, clearing the plan therefore overwrites the stored plan.
                if (!string.IsNullOrEmpty(glJH))
                {
                    _account.PLANID = Convert.ToInt32(glJH);
                }
                else
                {
                    _account.PLANID = int.MinValue;
                }

                // The book is required. This check returns before any database write, even though
                // the fields above are already set on the object.
                if (string.IsNullOrEmpty(book))
                {
                    _result.Success = false;
                    _result.ErrorString = "未选择账本！";
                    return _result;
                }

                _account.BOOKCODE = Convert.ToInt32(book);
                _account.CONTENT = content;
                // CONTENT keeps the submitted markup. CONTENT2 holds the text extracted from it,
                // and CONTENT2 is the column that the list search, sorting and export use.
                _account.CONTENT2 = BaseHelper.GetHtmlText(content);
                _account.EDITTIME = DateTime.Now;

                ExecuteResult result = new ExecuteResult();
                // An ID above zero means the row was loaded above, so it is updated. Otherwise a
                // new row is inserted.
                if (_account.ID > 0)
                {
                    // Only the owner can change the sharing type on an edit. For other editors the
                    // stored AUTHTYPE is kept.
                    if (ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == _account.USERID)
                    {
                        _account.AUTHTYPE = Convert.ToInt32(authType);
                    }
                    // On edit, the attachment GUID is replaced only when the submitted value
                    // contains an underscore, and the underscores are stripped first: "ab_cd" is
                    // stored as "abcd". A value without an underscore leaves the stored GUID as it
                    // was.
                    if (!string.IsNullOrEmpty(affixguid) && affixguid.Contains("_"))
                    {
                        _account.AFFIXGUID = affixguid.Replace("_", string.Empty);
                    }
                    result = _Callano_DbContext.Account.Update(_account);
                }
                else
                {
                    // A new entry is owned by the current user and gets a fresh GUID and creation
                    // time. The ID assigned by the database is copied back, so the steps below and
                    // the returned Data can use it.
                    _account.AFFIXGUID = affixguid;
                    _account.AUTHTYPE = Convert.ToInt32(authType);
                    _account.USERID = ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                    _account.ACCGUID = Guid.NewGuid().ToString();
                    _account.ADDTIME = DateTime.Now;
                    result = _Callano_DbContext.Account.Insert(_account);
                    if (result.Success)
                    {
                        _account.ID = result.ID;
                    }
                }

                _result.Success = result.Success;
                _result.ErrorString = result.ResultString;

                // On success, Data carries the entry's ID. The follow-up steps below run only when
                // the current user owns the entry.
                if (result.Success)
                {
                    _result.Data = new List<int>();
                    _result.Data.Add(ConvertExt.ToInt(_account.ID));

                    if (ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == _account.USERID)
                    {
                        // To make this entry the default, the flag is first cleared on all of the
                        // user's entries and then set on this one. Doing it in the other order
                        // would clear the new flag too. If either statement fails, its message
                        // replaces the success result.
                        if (isdefaultauth == "1")
                        {
                            result = _Callano_DbContext.Account.ExecuteSQLWithResult("update account set isdefaultauth=0 where userid=" + _account.USERID);
                            if (!result.Success)
                            {
                                _result.Success = result.Success;
                                _result.ErrorString = result.ResultString;
                                return _result;
                            }

                            _account.ISDEFAULTAUTH = 1;
                            result = _Callano_DbContext.Account.Update(_account);
                            if (!result.Success)
                            {
                                _result.Success = result.Success;
                                _result.ErrorString = result.ResultString;
                                return _result;
                            }
                        }

                        // Sharing is updated only when an AUTH value was sent. Type "4" saves the
                        // given list for this entry, and any other type removes the entry's saved
                        // authorizations.
                        if (!string.IsNullOrEmpty(_auth))
                        {
                            if (authType == "4")
                            {
                                if (ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == _account.USERID)
                                {
                                    result = _SettingBIZ.SaveAuth(_auth, (int)ModelType.NET_类别_记账, ConvertExt.ToInt(_account.ID));
                                }
                            }
                            else
                            {
                                result = _SettingBIZ.DelAuth((int)ModelType.NET_类别_记账, ConvertExt.ToInt(_account.ID));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _result.Success = false;
                _result.ErrorString = ex.ToString();
            }
            return _result;
        }

        /// <summary>
        /// Decides whether a user who is not the owner may edit an entry. Spec sharing always
        /// allows it, and Self or Publication never do. Any other type requires that the entry be
        /// viewable for this module and that its saved authorization carry the Writeable operation
        /// type. A missing authorization counts as not writeable.
        /// </summary>
        private bool IsAccountWriteable(Account account)
        {
            if (account.AUTHTYPE == (int)AuthType.Spec)
            {
                return true;
            }
            if (account.AUTHTYPE == (int)AuthType.Self || account.AUTHTYPE == (int)AuthType.Publication)
            {
                return false;
            }
            if (!_SettingBIZ.IS_Data_Viewable((int)ModelType.NET_类别_记账, ConvertExt.ToInt(account.ID)))
            {
                return false;
            }
            Auth auth = _SettingBIZ.FetchAuth((int)ModelType.NET_类别_记账, ConvertExt.ToInt(account.ID));
            return auth != null && ConvertExt.ToInt(auth.OPTYPE) == (int)ViewType.Writeable;
        }

        /// <summary>
        /// 删除记账
        /// </summary>
        public void DelAccountHND(HttpContext context)
        {
            // Thin wrapper that writes DelAccount's Result as JSON.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(DelAccount(context)));
        }

        /// <summary>
        /// 删除记账
        /// </summary>
        public Result DelAccount(HttpContext context)
        {
            Result _result = new Result();
            try
            {
                var id = context.Request["ID"];
                if (string.IsNullOrEmpty(id))
                {
                    _result.Success = false;
                    _result.ErrorString = "缺少参数！";
                    return _result;
                }

                // The ID is parsed by ConvertHelper instead of Convert, and the lookup result
                // alone decides whether the row exists.
                int _id = ConvertHelper.stringToInt(id);
                var account = _Callano_DbContext.Account.Fetch(_id);
                if (account == null)
                {
                    _result.Success = false;
                    _result.ErrorString = "未找到！";
                    return _result;
                }

                // Only the owner may delete, whatever the sharing settings. A non-owner receives
                // the same message as a request for a missing ID.
                if (account.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    _result.Success = false;
                    _result.ErrorString = "未找到！";
                    return _result;
                }

                var result = _Callano_DbContext.Account.Delete(_id);
                _result.Success = result.Success;
                _result.ErrorString = result.ResultString;
            }
            catch (Exception ex)
            {
                _result.Success = false;
                _result.ErrorString = ex.ToString();
            }

            return _result;
        }

        /// <summary>
        /// 批量上传记账OK
        /// </summary>
        public void UploadAccountOKHND(HttpContext context)
        {
            // Used after a file upload has finished. The import runs only when the upload returned
            // a non-empty URL; otherwise no response body is written here.
            FileURL url = _DocBIZ.UploadOK(context);
            if (!string.IsNullOrEmpty(url.url))
            {
                HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportAccount(context, url)));
            }
        }

        /// <summary>
        /// 批量上传记账
        /// </summary>
        public void ImportAccountHND(HttpContext context)
        {
            // Passing null makes ImportAccount take the file from the current request's upload
            // itself.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportAccount(context, null)));
        }

        /// <summary>
        /// 批量上传记账
        /// </summary>
        public Result ImportAccount(HttpContext context, FileURL fileURL)
        {
            // Reads the uploaded spreadsheet and turns each data row into an entry. Columns are
            // looked up by their header text: 备注, 发生时间, 记账大类, 记账小类 and 发生金额. All rows are checked
            // and built in the first loop, and rows are inserted only after the whole sheet has
            // passed, so one bad row rejects the file before any row is written.
            Result result = new Result();
            try
            {
                if (fileURL == null)
                {
                    fileURL = _DocBIZ.Upload(context);
                }

                // The stored URL is relative to the site, so "~" is prefixed before it is mapped
                // to a disk path. The using block disposes the reader on every return path.
                using (ExcelHelper _excel = new ExcelHelper(context.Server.MapPath("~" + fileURL.url)))
                {
                    List<Account> accounts = new List<Account>();
                    var dataTable = _excel.ExcelToDataTable(string.Empty, true);
                    // A 1-based counter used only in error messages, so the first data row is
                    // reported as row 1.
                    int _index = 1;
                    foreach (System.Data.DataRow dataRow in dataTable.Rows)
                    {
                        Account account = new Account();
                        // Both content columns receive the raw cell text. Unlike AddAccount, no
                        // markup is extracted here.
                        account.CONTENT = dataRow["备注"].ToString();
                        account.CONTENT2 = dataRow["备注"].ToString();

                        var whentime = dataRow["发生时间"].ToString();
                        // 记账大类
                        var bt = dataRow["记账大类"].ToString();
                        // 记账小类
                        var st = dataRow["记账小类"].ToString();
                        // 发生金额
                        var money = dataRow["发生金额"].ToString();

                        if (string.IsNullOrEmpty(whentime))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + _index + "行发生时间为空！";
                            return result;
                        }
                        else
                        {
                            try
                            {
                                // Any text that Convert.ToDateTime cannot parse is reported as a
                                // format error for this row, without passing the exception text
                                // on.
                                account.WHENTIME = Convert.ToDateTime(whentime);
                            }
                            catch
                            {
                                result.Success = false;
                                result.ErrorString = "第" + _index + "行发生时间格式不对！";
                                return result;
                            }
                        }

                        // Category cells hold dictionary names, not codes. Both are looked up in
                        // the "SZ" group, and a null result means no match was found.
                        account.BIGTYPE = _DicBIZ.FetchDicVal("SZ", bt);
                        if (account.BIGTYPE == null)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + _index + "行未匹配到记账大类文本！";
                            return result;
                        }

                        account.SMALLTYPE = _DicBIZ.FetchDicVal("SZ", st);
                        if (account.SMALLTYPE == null)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + _index + "行未匹配到记账小类文本！";
                            return result;
                        }

                        if (string.IsNullOrEmpty(money))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + _index + "行发生金额为空！";
                            return result;
                        }
                        else
                        {
                            if (!ValidateHelper.IsNumber(money))
                            {
                                result.Success = false;
                                result.ErrorString = "第" + _index + "行发生金额格式不对！";
                                return result;
                            }
                        }

                        if (string.IsNullOrEmpty(account.CONTENT))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + _index + "行备注为空！";
                            return result;
                        }

                        // The amount is scaled to cents the same way as in AddAccount.
                        account.MONEY = Convert.ToInt32(Convert.ToDecimal(money) * 100);
                        // Balances chain through the batch. The first row starts from the user's
                        // current-book balance, and each later row starts from the previous row's
                        // balance. For example, from a start of 10000, an income row of 500 gives
                        // 10500, and an expense row of 200 after it gives 10300.
                        account.BALANCE = accounts.Count > 0 ? accounts[accounts.Count - 1].BALANCE : CalcuBalance(ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID));
                        if (account.BIGTYPE == 1)
                        {
                            account.BALANCE = account.BALANCE + account.MONEY;
                        }
                        else
                        {
                            account.BALANCE = account.BALANCE - account.MONEY;
                        }

                        accounts.Add(account);
                        _index++;
                    }

                    _index = 0;
                    // Owner, times and book are filled in at insert time. The first failed insert
                    // stops the loop and returns the database message.
                    foreach (var _account in accounts)
                    {
                        _account.ADDTIME = DateTime.Now;
                        _account.EDITTIME = DateTime.Now;
                        _account.USERID = ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                        // Every imported row goes into the current book from FetchCurrBook. The
                        // sheet has no book column.
                        _account.BOOKCODE = FetchCurrBook().DICCODE;
                        ExecuteResult _result = _Callano_DbContext.Account.Insert(_account);
                        if (!_result.Success)
                        {
                            result.Success = false;
                            result.ErrorString = _result.ResultString;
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
        /// 导出记账
        /// </summary>
        public void AccountExportHND(HttpContext context)
        {
            try
            {
                // The file name carries a second-resolution timestamp, which keeps exports made at
                // different times apart in the shared folder.
                string tableName = "记账导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
                string filePath = context.Server.MapPath("~/Affix/file/") + tableName;
                ExcelHelper _excel = new ExcelHelper(filePath);

                string whereClause = string.Empty;

                string year = context.Request["YEAR"];
                string month = context.Request["MONTH"];

                //记账时间
                if (!string.IsNullOrEmpty(year))
                {
                    // The year filter defaults to the current year. Month is added only when it is
                    // given, so an empty MONTH exports the whole year.
                    whereClause = "year(whentime)=" + Convert.ToInt32(year);
                }
                else
                {
                    whereClause = "year(whentime)=" + DateTime.Now.Year;
                }

                if (!string.IsNullOrEmpty(month))
                {
                    whereClause += " and ";
                    whereClause += "month(whentime)=" + Convert.ToInt32(month);
                }

                // The query returns the same five headers that ImportAccount reads. It resolves
                // category names through the database function fetchdic for the current user, and
                // divides MONEY by 100 with two decimals. The result is limited to the current
                // user and sorted by time.
                string sql = "select date_format(whentime, '%Y-%m-%d %H:%i') as 发生时间,fetchdic(" + SessionBIZ.FetchCurrUser().ID + ",bigtype,'SZ') as 记账大类,fetchdic(" + SessionBIZ.FetchCurrUser().ID + ",smalltype,'SZ') as 记账小类,convert(money/100,decimal(15,2)) as 发生金额,content2 as 备注 from account where " + whereClause + " and userid=" + SessionBIZ.FetchCurrUser().ID + " order by whentime asc";
                DataTable dt = _Callano_DbContext.Events.FetchDataTable(sql);
                // The download starts only when the writer returns a count above zero. An empty
                // result therefore sends no response body.
                if (_excel.DataTableToExcel(dt, "记账", true) > 0)
                {
                    HttpHelper.DownLoadFile(tableName, filePath);
                }
            }
            catch (Exception ex)
            {
                // Errors are written as plain text into the response instead of JSON, because this
                // endpoint is requested as a file download.
                context.Response.Write("对不起，导出异常：" + ex.ToString());
            }
        }

        /// <summary>
        /// 记账统计
        /// </summary>
        public void AccountCountHND(HttpContext context)
        {
            // Passes the three request values as strings, so the year checks and conversions
            // happen inside AccountCount.
            string countType = context.Request["COUNTTYPE"];
            string startYear = context.Request["STARTYEAR"];
            string endYear = context.Request["ENDYEAR"];

            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(AccountCount(countType, startYear, endYear)));
        }

        /// <summary>
        /// 记账
        /// </summary>
        public Result<AccountReportRow> AccountCount(string counttype, string startyear, string endyear)
        {
            // Builds the report rows. COUNTTYPE "1" gives one row for each month of STARTYEAR. Any
            // other value gives one row for each year from STARTYEAR to ENDYEAR. A totals row is
            // added at the end, and MSG carries the column header layout. Entries flagged NOJRSZ
            // are left out, and only the current book is counted.
            Result<AccountReportRow> result = new Result<AccountReportRow>();

            try
            {
                result.Data = new List<AccountReportRow>();

                // Income and expense categories are the children of the entries named 收入 and 支出.
                // If either entry is missing, dereferencing it throws, and the catch reports
                // failure.
                List<Dic> dics = _DicBIZ.FetchDicList("SZ");
                var income = dics.FirstOrDefault(p => p.DICNAME == "收入");
                var expense = dics.FirstOrDefault(p => p.DICNAME == "支出");

                var incomes = dics.Where(p => p.PID == income.ID).ToList();
                var expenses = dics.Where(p => p.PID == expense.ID).ToList();

                // The SQL works in three levels. The inner query picks month or year, money and
                // small type. The middle query sums money for each period and small type. The
                // outer query turns every child category into a column named Sm_<code>, so that
                // each period becomes one row.
                string sql = "select\r\n";
                sql += "t.yearormonth\r\n";
                foreach (var dic in dics)
                {
                    // Only entries with a parent get a column. Top-level entries such as the
                    // income and expense roots are skipped.
                    if (dic.PID > 0)
                    {
                        sql += ",Sum(case when t.smalltype=" + dic.DICCODE + " then Sm_money else 0 end) as Sm_" + dic.DICCODE + "\r\n";
                    }
                }
                sql += "from\r\n";
                sql += "(\r\n";
                sql += "select yearormonth,smalltype,Sum(money) as Sm_money \r\n";
                sql += "from\r\n";
                sql += "(\r\n";

                string _where = "";

                // The starred book in the "ZBFL" group limits the report. Unlike FetchCurrBook,
                // there is no fallback here, so a missing starred book throws and the call fails.
                Dic currBooks = _DicBIZ.FetchDicByWhere("ZBFL", "ISSTAR=1");
                if (currBooks != null)
                {
                    _where = " and BOOKCODE=" + currBooks.DICCODE;
                }
                else
                {
                    throw new Exception("请选择当前账本！");
                }

                if (counttype == "1")
                {
                    sql += "select month(whentime) as yearormonth,ac.money,smalltype  from account ac where (ac.nojrsz is null or ac.nojrsz=0) and ac.userid=" + SessionBIZ.FetchCurrUser().ID + _where + " and year(ac.whentime)=" + Convert.ToInt32(startyear) + ") o\r\n";
                }
                else
                {
                    sql += "select year(whentime) as yearormonth,ac.money,smalltype  from account ac where (ac.nojrsz is null or ac.nojrsz=0) and ac.userid=" + SessionBIZ.FetchCurrUser().ID + _where + " and year(ac.whentime)>=" + Convert.ToInt32(startyear) + " and year(ac.whentime)<=" + Convert.ToInt32(endyear) + ") o\r\n";
                }

                sql += "group by yearormonth,smalltype\r\n";
                sql += ") t\r\n";
                sql += "group by yearormonth";

                // Periods with no entries produce no row in this table. They are filled with zeros
                // by CreateAccountReportRow below.
                var dt = _Callano_DbContext.Object.FetchDataTable(sql);

                //按月
                if (counttype == "1")
                {
                    // Months 1 to 12 always produce 12 rows, whether or not data exists.
                    // DataTable.Select returns an empty array for a month with no row, so
                    // FirstOrDefault gives null.
                    for (int i = 1; i < 13; i++)
                    {
                        var dr = dt.Select("yearormonth=" + i).FirstOrDefault();
                        AccountReportRow AccountReportRow = CreateAccountReportRow(dr, counttype, i, incomes, expenses);
                        result.Data.Add(AccountReportRow);
                    }
                }
                else
                {
                    // If the end year is before the start year, the loop runs zero times and Data
                    // stays empty.
                    int _star = Convert.ToInt32(startyear);
                    int _end = Convert.ToInt32(endyear);

                    for (int i = _star; i <= _end; i++)
                    {
                        var dr = dt.Select("yearormonth=" + i).FirstOrDefault();
                        AccountReportRow AccountReportRow = CreateAccountReportRow(dr, counttype, i, incomes, expenses);
                        result.Data.Add(AccountReportRow);
                    }
                }

                // The totals row sums each position across all period rows. This includes position
                // 0, which holds each row's subtotal. Every row has the same list lengths because
                // all rows are built from the same category lists.
                if (result.Data.Count > 0)
                {
                    var countRow = new AccountReportRow();
                    countRow.IncomeList = new List<int>();
                    countRow.IncomeDicList = incomes;
                    countRow.ExpenseList = new List<int>();
                    countRow.ExpenseDicList = expenses;
                    countRow.YearORMonth = "汇总";
                    int incomeCount = result.Data[0].IncomeList.Count;
                    int expenseCount = result.Data[0].ExpenseList.Count;

                    foreach (var row in result.Data)
                    {
                        countRow.NetIncome += row.NetIncome;
                    }

                    for (int i = 0; i < incomeCount; i++)
                    {
                        int _in = 0;
                        foreach (var row in result.Data)
                        {
                            _in += row.IncomeList[i];
                        }
                        countRow.IncomeList.Add(_in);
                    }

                    for (int i = 0; i < expenseCount; i++)
                    {
                        int _out = 0;
                        foreach (var row in result.Data)
                        {
                            _out += row.ExpenseList[i];
                        }
                        countRow.ExpenseList.Add(_out);
                    }

                    result.Data.Add(countRow);
                }

                result.Success = true;

                // Header layout for the export: sections separated by "#", and names within a
                // section separated by ",". With two income categories A and B and one expense
                // category C, the monthly header is "月份#净收入#收入 收入小计,A,B#支出 支出小计,C".
                string countColumns = ((counttype == "1") ? "月份" : "年份") + "#净收入#收入 收入小计";
                foreach (var dic in incomes)
                {
                    countColumns += "," + dic.DICNAME;
                }
                countColumns += "#支出 支出小计";
                foreach (var dic in expenses)
                {
                    countColumns += "," + dic.DICNAME;
                }

                result.MSG = countColumns;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// 创建行
        /// </summary>
        public AccountReportRow CreateAccountReportRow(System.Data.DataRow dr, string counttype, int yearormonth, List<Dic> incomeDicList, List<Dic> expenseDicList)
        {
            // Turns one pivot row into report values, or zeros when the row is null. Each list
            // starts with its subtotal followed by the per-category amounts in dictionary order.
            // For example, incomes of 500 and 300 give [800, 500, 300]. NetIncome is the income
            // subtotal minus the expense subtotal, in cents.
            var row = new AccountReportRow();
            row.YearORMonth = yearormonth + ((counttype == "1") ? "月" : "年");

            row.IncomeList = new List<int>();
            row.IncomeDicList = incomeDicList;

            row.ExpenseList = new List<int>();
            row.ExpenseDicList = expenseDicList;

            int _in;
            foreach (var dic in incomeDicList)
            {
                if (dr != null)
                {
                    // Columns are read by the same Sm_<code> names the query generated. A category
                    // added after the SQL was built would have no column.
                    row.IncomeList.Add(Convert.ToInt32(dr["Sm_" + dic.DICCODE]));
                }
                else
                {
                    row.IncomeList.Add(0);
                }
            }
            // The subtotal is computed before it is inserted, so it is not counted in itself.
            _in = row.IncomeList.Sum();
            row.IncomeList.Insert(0, _in);

            int _out;
            foreach (var dic in expenseDicList)
            {
                if (dr != null)
                {
                    row.ExpenseList.Add(Convert.ToInt32(dr["Sm_" + dic.DICCODE]));
                }
                else
                {
                    row.ExpenseList.Add(0);
                }
            }
            _out = row.ExpenseList.Sum();
            row.ExpenseList.Insert(0, _out);

            row.NetIncome = row.IncomeList[0] - row.ExpenseList[0];
            return row;
        }

        /// <summary>
        /// 记账统计导出
        /// </summary>
        public void AccountReportExportHND(HttpContext context)
        {
            try
            {
                // Runs the same report as AccountCountHND and writes it as a sheet. The columns
                // are 收入0.. and 支出0.., where index 0 is the subtotal, and the values are converted
                // from cents to two-decimal text.
                string tableName = "记账统计导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xls";
                string filePath = context.Server.MapPath("~/Affix/file/") + tableName;
                ExcelHelper _excel = new ExcelHelper(filePath);

                string countType = context.Request["COUNTTYPE"];
                string startYear = context.Request["STARTYEAR"];
                string endYear = context.Request["ENDYEAR"];

                // A failed report is written as plain text and the function returns without
                // creating a file.
                Result<AccountReportRow> result = AccountCount(countType, startYear, endYear);
                if (!result.Success)
                {
                    context.Response.Write("对不起，导出异常：" + result.ErrorString);
                    return;
                }

                DataTable dt = new DataTable();
                dt.Columns.Add("年月", typeof(String));
                dt.Columns.Add("净收入", typeof(decimal));

                // An empty report, which happens when the end year precedes the start year,
                // returns without writing anything to the response.
                if (result.Data.Count == 0)
                {
                    return;
                }

                var row = result.Data[0];
                // The column count is taken from the first row. This is valid because every row,
                // the totals row included, has the same list lengths.
                for (int i = 0; i < row.IncomeList.Count; i++)
                {
                    dt.Columns.Add("收入" + i, typeof(decimal));
                }

                for (int i = 0; i < row.ExpenseList.Count; i++)
                {
                    dt.Columns.Add("支出" + i, typeof(decimal));
                }

                foreach (var _row in result.Data)
                {
                    DataRow dr = dt.NewRow();
                    dr["年月"] = _row.YearORMonth;
                    // Cents are divided by 100.0 and formatted with two decimals, so 123456
                    // becomes "1234.56".
                    dr["净收入"] = (_row.NetIncome / 100.0d).ToString("F2");
                    for (int i = 0; i < _row.IncomeList.Count; i++)
                    {
                        dr["收入" + i] = (_row.IncomeList[i] / 100.0d).ToString("F2");
                    }
                    for (int i = 0; i < _row.ExpenseList.Count; i++)
                    {
                        dr["支出" + i] = (_row.ExpenseList[i] / 100.0d).ToString("F2");
                    }
                    dt.Rows.Add(dr);
                }

                // The header string from AccountCount is passed to the writer. A return value of
                // zero or more starts the download.
                if (_excel.DataTableToExcel(dt, "记账统计", result.MSG, false) >= 0)
                {
                    HttpHelper.DownLoadFile(tableName, filePath);
                }
            }
            catch (Exception ex)
            {
                context.Response.Write("对不起，导出异常：" + ex.ToString());
            }
        }
    }
}

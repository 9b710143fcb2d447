/*
 * Serves the document and attachment screens of a web application. Most handler methods (names
 * ending in HND) read fields from the HttpContext request, call a worker method that fills a
 * Futil.Result, and write that result out as JSON. Documents are read and written through one
 * shared database context and normally limited to the session user. Another user's access depends
 * on the document's AUTHTYPE and on auth rows that SettingBIZ keeps under category 5. Files arrive
 * either as one posted file (Upload) or as numbered pieces that UploadOK joins through FileMerge;
 * both save into ~/Affix/file and can insert an Affix row tied to the caller's affix GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Model;
using System.Web;

namespace Business
{
    /// <summary>
    /// Each instance builds its own database context and its own dictionary and setting helpers in
    /// field initializers, and all methods on that instance share them.
    /// </summary>
    public class DocBIZ
    {
        /// <summary>
        /// Every query, insert, update and delete in this class goes through this one context,
        /// created with the connection name passed to its constructor.
        /// </summary>
        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");
        /// <summary>
        /// Used in two directions: WJLX entries turn a DOCTYPE code into a display name or a name
        /// into a code, and FJLX entries turn a file kind into an AFFIXTYPE code.
        /// </summary>
        public DicBIZ _DicBIZ = new DicBIZ();
        /// <summary>
        /// Category 5 is passed on every call here; it answers visibility checks, returns
        /// per-document auth rows and OPTYPE, and builds the extra where fragment for the shared
        /// listing.
        /// </summary>
        public SettingBIZ _SettingBIZ = new SettingBIZ();

        /// <summary>
        /// Used as the page size of both paged listings and sent back as result.PageSize, so the
        /// client pages with the same number the query used.
        /// </summary>
        public int _PageSize = 20;

        /// <summary>
        /// 获取附件
        /// </summary>
        /// <param name="fileid"></param>
        /// <returns></returns>
        public Model.Affix GetAffix(string fileid)
        {
            // Convert.ToInt32 throws on non-numeric text and nothing here catches it, so the
            // exception reaches the caller; a null string converts to 0.
            int id = Convert.ToInt32(fileid);
            Affix affix = _Callano_DbContext.Affix.Fetch(id);
            if (affix != null)
            {
                // Another user's attachment yields null, the same as a missing row, so a caller
                // cannot tell the two cases apart.
                if (affix.USERID != Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                    return null;
            }
            return affix;
        }

        /// <summary>
        /// Returns the distinct creation years of the current user's documents as IKey rows, for a
        /// year filter.
        /// </summary>
        public void FetchDocYear(HttpContext context)
        {
            Futil.Result<Model.IKey> result = new Futil.Result<Model.IKey>();
            try
            {
                // The constant 0 column fills the name field so each row carries both a name and a
                // year value. There is no order by here, unlike FetchAffixYear, so the database
                // decides the order of the years.
                List<Model.IKey> list = Futil.ModelConvertHelper<IKey>.ConvertToModel(_Callano_DbContext.Events.FetchDataTable("select distinct 0 name,year(addtime) value from doc where userid=" + SessionBIZ.FetchCurrUser().ID)).ToList<IKey>();
                result.Data = list;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // ex.ToString() carries the exception type, message and stack trace, and that text
                // goes into the JSON response.
                result.ErrorString = ex.ToString();
            }

            // The JSON is written on success and on failure alike; the context parameter is not
            // read.
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// Wraps FetchDoc and writes its result as JSON, with dates formatted as "yyyy-MM-dd
        /// HH:mm".
        /// </summary>
        public void ViewDocHND(HttpContext context)
        {
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(FetchDoc(context), "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// 文档明细
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Futil.Result<Model.DocEX> FetchDoc(HttpContext context)
        {
            // Reserve carries the caller's access level back to the client: "0" for the owner and
            // the default-auth path, "1" for Publication, "2" for Spec, or the OPTYPE of the auth
            // row for other auth types. It also decides which dictionary overload names the
            // document type below.
            Futil.Result<Model.DocEX> result = new Futil.Result<Model.DocEX>();

            // RAED_DEFAULT_AUTH equal to "1" switches from lookup by ID to the user's default-auth
            // document. TYPE equal to "1" means a non-owner must reach level "2".
            string ISDEFAULT = context.Request["RAED_DEFAULT_AUTH"];
            string type = context.Request["TYPE"];

            string id = context.Request["ID"];
            Doc doc;
            try
            {
                // Starts at "0" so that owners, and the default-auth path that never changes it,
                // keep the owner view.
                result.Reserve = "0";

                if (ISDEFAULT == "1")
                {
                    // Query by example on two fields: the current user's document whose
                    // ISDEFAULTAUTH is 1. AddDoc clears the flag on the user's other documents
                    // before it sets it, so one document is expected.
                    doc = _Callano_DbContext.Doc.Fetch(new Doc {
                        ISDEFAULTAUTH = 1,
                        USERID=Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID)
                    });
                    if (doc == null)
                    {
                        // A missing default is not treated as a failure: Success stays true, MSG
                        // holds an empty JSON array and Data stays unset, so the client can show
                        // the message and carry on.
                        result.Success = true;
                        result.ErrorString = "未设置默认授权！";
                        result.MSG = "[]";
                        return result;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        result.Success = false;
                        result.ErrorString = "缺少参数！";
                        return result;
                    }
                    int docid = Futil.ConvertHelper.stringToInt(id);
                    doc = _Callano_DbContext.Doc.Fetch(docid);
                    if (doc == null)
                    {
                        result.Success = false;
                        result.ErrorString = "未找到！";
                        return result;
                    }
                    // The owner skips every check below. For anyone else the document's AUTHTYPE
                    // decides whether to refuse, and at what level to allow.
                    if (doc.USERID != Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                    {
                        if (doc.AUTHTYPE == (int)AuthType.Self)
                        {
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                        else if (doc.AUTHTYPE == (int)AuthType.Publication)
                        {
                            result.Reserve = "1";
                        }
                        else if (doc.AUTHTYPE == (int)AuthType.Spec)
                        {
                            result.Reserve = "2";
                        }
                        else
                        {
                            // For the remaining auth types SettingBIZ decides visibility for this
                            // document id. When it allows access, the auth row's OPTYPE becomes
                            // Reserve: for example OPTYPE 2 gives "2". With no auth row, Reserve
                            // stays "0".
                            if (_SettingBIZ.IS_Data_Viewable(5, Futil.ConvertExt.ToInt(doc.ID)) == false)
                            {
                                result.Success = false;
                                result.ErrorString = "无权访问！";
                                return result;
                            }
                            var auth = _SettingBIZ.FetchAuth(5, Futil.ConvertExt.ToInt(doc.ID));
                            if (auth != null)
                            {
                                result.Reserve = Futil.ConvertExt.ToInt(auth.OPTYPE).ToString();
                            }
                        }

                        // With TYPE "1" a Spec document passes, a Publication document ("1") is
                        // refused, and an auth-row document passes only when its OPTYPE converts
                        // to 2.
                        if (type == "1" && result.Reserve != "2")
                        {
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                    }
                }

                DocEX docEx = new DocEX(doc);
                // The owner view calls the two-argument lookup. Shared views also pass the
                // document owner's USERID, so the lookup is keyed to the owner and not to the
                // viewer.
                if (result.Reserve == "0")
                {
                    var dic = _DicBIZ.FetchDic("WJLX", Futil.ConvertExt.ToInt(doc.DOCTYPE));
                    if (dic != null)
                    {
                        docEx.DOCTYPETEXT = dic.DICNAME;
                    }
                }
                else
                {
                    var dic = _DicBIZ.FetchDic(Futil.ConvertExt.ToInt(doc.USERID), "WJLX", Futil.ConvertExt.ToInt(doc.DOCTYPE));
                    if (dic != null)
                    {
                        docEx.DOCTYPETEXT = dic.DICNAME;
                    }
                }

                // PLANID is nullable. When it is set, the plan's name is copied across; a plan id
                // with no row leaves PLANNAME unset.
                if (doc.PLANID != null)
                {
                    var plan = _Callano_DbContext.Plan.Fetch(Convert.ToInt32(doc.PLANID));
                    if (plan != null)
                    {
                        docEx.PLANNAME = plan.PLANNAME;
                    }
                }

                // The document's auth rows are serialized into MSG, while Data holds a single
                // DocEX, so the client gets the record and its sharing list in one reply.
                var list = _SettingBIZ.Fetch_Auth_List(5, Futil.ConvertExt.ToInt(doc.ID));

                result.Success = true;
                result.MSG = Futil.JsonHelper.SerializeObject(list);
                result.Data = new List<Model.DocEX>();
                result.Data.Add(docEx);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Builds a flat tree for the client. It first adds a node for every WJLX dictionary entry,
        /// then adds one node for each matching document of the current user, hung under its
        /// category.
        /// </summary>
        public void FetchDicDocList(HttpContext context)
        {
            string year = context.Request["YEAR"];
            string month = context.Request["MONTH"];
            string day = context.Request["DAY"];
            string keyword = context.Request["KEYWORD"];
            string doctype = context.Request["DOCTYPE"];
            string planid = context.Request["PLANID"];

            Futil.Result<Futil.MyTreeNode> result = new Futil.Result<Futil.MyTreeNode>();
            result.Data = new List<Futil.MyTreeNode>();

            try
            {
                Doc queryModel = new Doc();
                // Always limited to the session user; unlike FetchDocList, there is no shared mode
                // here.
                queryModel.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is wrapped in % for LIKE matching and set on both the title and
                    // the plain-text content fields of the example model.
                    queryModel.TITLE = "%" + keyword + "%";
                    queryModel.CONTENT2 = "%" + keyword + "%";
                }
                // Each filter adds " and " only when whereStr already holds text, so the first
                // condition has no leading joiner. For example, DOCTYPE 3 with month 5 gives
                // "DOCTYPE=3 and month(ADDTIME)=5".
                string whereStr = string.Empty;
                if (!string.IsNullOrEmpty(doctype))
                {
                    if (!string.IsNullOrEmpty(whereStr))
                    {
                        whereStr += " and ";
                    }
                    // The parsed integer is concatenated, not the raw text. Non-numeric input
                    // throws a FormatException that the outer catch reports as a failed result.
                    whereStr += "DOCTYPE=" + Convert.ToInt32(doctype);
                }
                if (!string.IsNullOrEmpty(year))
                {
                    if (!string.IsNullOrEmpty(whereStr))
                    {
                        whereStr += " and ";
                    }
                    whereStr += "year(ADDTIME)=" + Convert.ToInt32(year);
                }
                if (!string.IsNullOrEmpty(month))
                {
                    if (!string.IsNullOrEmpty(whereStr))
                    {
                        whereStr += " and ";
                    }
                    whereStr += "month(ADDTIME)=" + Convert.ToInt32(month);
                }
                if (!string.IsNullOrEmpty(day))
                {
                    if (!string.IsNullOrEmpty(whereStr))
                    {
                        whereStr += " and ";
                    }
                    whereStr += "day(ADDTIME)=" + Convert.ToInt32(day);
                }

                if (!string.IsNullOrEmpty(planid))
                {
                    // An unparsable PLANID is swallowed here, so the plan filter is simply left
                    // off.
                    try
                    {
                        queryModel.PLANID = Convert.ToInt32(planid);
                    }
                    catch
                    {
                    }
                }

                // Every WJLX entry becomes a node, whether or not any listed document uses it.
                var dicList = _DicBIZ.FetchDicList("WJLX");
                List<Doc> docList = _Callano_DbContext.Doc.FetchList(queryModel, whereStr);

                foreach (Dic dic in dicList)
                {
                    Futil.MyTreeNode node = new Futil.MyTreeNode();
                    node.ID = Futil.ConvertExt.ToInt(dic.ID);
                    node.REALID = Futil.ConvertExt.ToInt(dic.ID);
                    node.NAME = dic.DICNAME;
                    node.PID = Futil.ConvertExt.ToInt(dic.PID);
                    // GetHashCode on an int-based enum gives its underlying integer, which the
                    // client reads as the node kind.
                    node.TYPE = MyTreeNodeType.DIC.GetHashCode();
                    // BAK keeps the category's DICCODE, because the node ID holds the dictionary
                    // row ID and documents are linked by code.
                    node.BAK = Futil.ConvertExt.ToInt(dic.DICCODE).ToString();
                    result.Data.Add(node);
                }

                foreach (Doc _doc in docList)
                {
                    Futil.MyTreeNode node = new Futil.MyTreeNode();
                    // Document IDs are negated so they cannot clash with dictionary IDs in the
                    // same list. For example, document 12 becomes node -12, and REALID keeps 12.
                    node.ID = Futil.ConvertExt.ToInt(-1 * _doc.ID);
                    node.REALID = Futil.ConvertExt.ToInt(_doc.ID);
                    node.NAME = _doc.TITLE;
                    // The category is found where DICCODE equals the document's DOCTYPE. A
                    // document with no matching entry gets a blank Dic, so its PID comes from that
                    // blank entry's ID.
                    Dic dic = dicList.FirstOrDefault(p => p.DICCODE == Futil.ConvertExt.ToInt(_doc.DOCTYPE));
                    if (dic == null)
                    {
                        dic = new Dic();
                    }
                    node.PID = Futil.ConvertExt.ToInt(dic.ID);
                    node.TYPE = MyTreeNodeType.DOC.GetHashCode();
                    result.Data.Add(node);
                }

                result.Success = true;
                // Total counts documents only, not the category nodes added before them.
                result.Total = docList.Count;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }

            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// 我的文档列表
        /// </summary>
        /// <param name="context"></param>
        public void FetchDocList(HttpContext context)
        {
            // Returns one page of documents, as DocEX, with a type name, an owner name and the
            // caller's OPTYPE for each row. With FW "2" it also lists documents that other users
            // share; otherwise it lists only the caller's own.
            Futil.Result<Model.DocEX> result = new Futil.Result<Model.DocEX>();
            result.Data = new List<Model.DocEX>();

            try
            {
                string year = context.Request["YEAR"];
                string month = context.Request["MONTH"];

                string pageindex = context.Request["PAGEINDEX"];
                string keyword = context.Request["KEYWORD"];
                string doctype = context.Request["DOCTYPE"];
                string memid = context.Request["MEMID"];
                string fw = context.Request["FW"];
                string planid = context.Request["PLANID"];

                string orderby = context.Request["ORDERBY"];
                string ordertype = context.Request["ORDERTYPE"];

                Futil.PagedQuery page = new Futil.PagedQuery();
                page.IdField = "ID";
                // The page index defaults to 1 when it is absent. A non-numeric value throws, and
                // the outer catch reports it.
                page.PageIndex = string.IsNullOrEmpty(pageindex) ? 1 : Convert.ToInt32(pageindex);
                page.PageSize = _PageSize;
                // ORDERBY codes 1 to 5 pick a column whose text ends in a space, and the direction
                // is then appended: ORDERBY "1" with ORDERTYPE "0" gives "TITLE desc", and any
                // other ORDERTYPE gives asc. An unknown code only appends the direction to the
                // existing SortClause.
                if (!string.IsNullOrEmpty(orderby))
                {
                    switch (orderby)
                    {
                        case "1"://标题
                            page.SortClause = "TITLE ";
                            break;
                        case "2"://文档分类
                            page.SortClause = "DOCTYPE ";
                            break;
                        case "3"://文档内容
                            page.SortClause = "CONTENT2 ";
                            break;
                        case "4"://最后修改时间
                            page.SortClause = "EDITTIME  ";
                            break;
                        case "5"://创建人
                            page.SortClause = "USERID  ";
                            break;

                    }
                    page.SortClause += ordertype == "0" ? "desc" : "asc";
                }
                else
                {
                    // Without ORDERBY, the newest documents come first, then owners in ascending
                    // order.
                    page.SortClause = "ADDTIME desc,USERID asc";
                }

                Doc queryModel = new Doc();

                if (!string.IsNullOrEmpty(keyword))
                {
                    queryModel.TITLE = "%" + keyword + "%";
                    queryModel.CONTENT2 = "%" + keyword + "%";
                }
                // Uses the same joining rule as FetchDicDocList, but writes into page.WhereClause,
                // which both the paged query and FetchCount read.
                if (!string.IsNullOrEmpty(doctype))
                {
                    if (!string.IsNullOrEmpty(page.WhereClause))
                    {
                        page.WhereClause += " and ";
                    }
                    page.WhereClause += "DOCTYPE=" + Convert.ToInt32(doctype);                    
                }
                if (!string.IsNullOrEmpty(year))
                {
                    if (!string.IsNullOrEmpty(page.WhereClause))
                    {
                        page.WhereClause += " and ";
                    }
                    page.WhereClause += "year(ADDTIME)=" + Convert.ToInt32(year);
                }
                if (!string.IsNullOrEmpty(month))
                {
                    if (!string.IsNullOrEmpty(page.WhereClause))
                    {
                        page.WhereClause += " and ";
                    }
                    page.WhereClause += "month(ADDTIME)=" + Convert.ToInt32(month);
                }

                if (!string.IsNullOrEmpty(planid))
                {
                    try
                    {
                        // The conversion is only a check. The raw planid text is appended once it
                        // parses, and text that does not parse drops the plan filter without an
                        // error.
                        Convert.ToInt32(planid);
                        if (!string.IsNullOrEmpty(page.WhereClause))
                        {
                            page.WhereClause += " and ";
                        }
                        page.WhereClause += " PLANID="+planid;
                    }
                    catch
                    {
                    }
                }

                // FW "2" selects the caller's own documents, documents with authtype 2 or 3, and
                // authtype 4 documents that pass SettingBIZ's fragment. Any other FW value limits
                // the query to the caller through queryModel.USERID.
                if (fw == "2")//共享授权
                {
                    if (!string.IsNullOrEmpty(page.WhereClause))
                    {
                        page.WhereClause += " AND ";
                    }
                    // The opening parenthesis is closed by "))" at the end of this group, so the
                    // whole OR chain acts as one condition when it is ANDed with the earlier
                    // filters.
                    page.WhereClause += " (userid=" + SessionBIZ.FetchCurrUser().ID + " OR";
                    page.WhereClause += " authtype=2 OR";
                    page.WhereClause += " authtype=3 OR";
                    page.WhereClause += " (authtype=4 AND";
                    page.WhereClause += _SettingBIZ.BuildAuthWhere(5) + "))";

                    //我的人员
                    if (!string.IsNullOrEmpty(memid))
                    {
                        // MEMID is a person id. That person's usercode finds a users row, whose ID
                        // narrows the shared list to one owner; when no user is found, no owner
                        // filter is added.
                        Users users = _Callano_DbContext.Users.Fetch("select * from users where usercode=(select usercode from person where id=" + Convert.ToInt32(memid) + ")");
                        if (users != null)
                        {
                            page.WhereClause += " and userid=" + Futil.ConvertExt.ToInt(users.ID);
                        }
                    }

                }
                else
                {
                    queryModel.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                }

                // Loaded once before the loop, so each auth-row document is matched in memory
                // instead of by a query per row.
                List<Model.Auth> authList = _SettingBIZ.FetchAuthList(5);

                List<Model.Doc> list = _Callano_DbContext.Doc.FetchPageList(queryModel, page);

                foreach (Model.Doc _doc in list)
                {
                    // Each row costs two further lookups, one for the type name and one for the
                    // owner, which means up to _PageSize times two extra calls per page.
                    Dic dic = _DicBIZ.FetchDic(Futil.ConvertExt.ToInt(_doc.USERID),"WJLX", 0, Futil.ConvertExt.ToInt( _doc.DOCTYPE));
                    if (dic == null)
                    {
                        dic = new Dic();
                    }

                    DocEX docEx = new DocEX(_doc);
                    docEx.DOCTYPETEXT = dic.DICNAME;
                    Model.Users users1 = _Callano_DbContext.Users.Fetch(Futil.ConvertExt.ToInt(_doc.USERID));
                    if (users1 != null)
                    {
                        docEx.USERNAME = users1.USERNAME;
                    }
                    // The owner gets OPTYPE 0. Non-owners get None, R or W from the auth type; for
                    // other auth types the OPTYPE comes from the matching auth row, and with no
                    // row it keeps DocEX's value.
                    if (docEx.USERID == Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                    {
                        docEx.OPTYPE = 0;
                    }
                    else
                    {
                        if (docEx.AUTHTYPE == (int)AuthType.Self)
                        {
                            docEx.OPTYPE = (int)OpType.None;
                        }
                        else if (docEx.AUTHTYPE == (int)AuthType.Publication)
                        {
                            docEx.OPTYPE = (int)OpType.R;
                        }
                        else if (docEx.AUTHTYPE == (int)AuthType.Spec)
                        {
                            docEx.OPTYPE = (int)OpType.W;
                        }
                        else
                        {
                            Model.Auth auth = authList.FirstOrDefault(p => p.DATAID == Futil.ConvertExt.ToInt(_doc.ID));
                            if (auth != null)
                            {
                                docEx.OPTYPE = Futil.ConvertExt.ToInt(auth.OPTYPE);
                            }
                        }
                    }

                    result.Data.Add(docEx);
                }
                result.Success = true;
                // Total comes from a separate count query driven by the paging object, not from
                // the rows just read.
                result.Total = _Callano_DbContext.Doc.FetchCount(page);
                result.PageSize = _PageSize;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// Returns one page of the current user's attachments. Each row carries a label and view
        /// name for the record that owns it, plus that record's ID.
        /// </summary>
        public void FetchAffixList(HttpContext context)
        {
            Futil.Result<Model.AffixEx> result = new Futil.Result<Model.AffixEx>();
            result.Data = new List<AffixEx>();
            try
            {
                string year = context.Request["YEAR"];
                string month = context.Request["MONTH"];
                string fjlx = context.Request["FJLX"];

                string pageindex = context.Request["PAGEINDEX"];
                string keyword = context.Request["KEYWORD"];

                string orderby = context.Request["ORDERBY"];
                string ordertype = context.Request["ORDERTYPE"];

                Futil.PagedQuery page = new Futil.PagedQuery();
                page.IdField = "ID";
                page.PageIndex = string.IsNullOrEmpty(pageindex) ? 1 : Convert.ToInt32(pageindex);
                page.PageSize = _PageSize;
                if (!string.IsNullOrEmpty(orderby))
                {
                    switch (orderby)
                    {
                        case "1"://名称
                            // Only "1" (original name) and "2" (add time) are sort codes here; any
                            // other value only appends the direction.
                            page.SortClause = "ORINAME ";
                            break;
                        case "2"://时间
                            page.SortClause = "ADDTIME ";
                            break;
                    }
                    page.SortClause += ordertype == "0" ? "desc" : "asc";
                }
                else
                {
                    page.SortClause = "ADDTIME desc";
                }

                Affix queryModel = new Affix();
                queryModel.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);

                if (!string.IsNullOrEmpty(keyword))
                {
                    queryModel.ORINAME = "%" + keyword + "%";
                }
                if (!string.IsNullOrEmpty(year))
                {
                    // Year is the first possible condition, so no joiner is needed before it;
                    // month then joins with " and ".
                    page.WhereClause += "year(ADDTIME)=" + Convert.ToInt32(year);
                }
                if (!string.IsNullOrEmpty(month))
                {
                    if (!string.IsNullOrEmpty(page.WhereClause))
                    {
                        page.WhereClause += " and ";
                    }
                    page.WhereClause += "month(ADDTIME)=" + Convert.ToInt32(month);
                }

                if (!string.IsNullOrEmpty(fjlx))
                {
                    // FJLX is an AFFIXTYPE code, the same code Upload and UploadOK store from the
                    // FJLX dictionary.
                    queryModel.AFFIXTYPE = Convert.ToInt32(fjlx);
                }

                List<Model.Affix> list = _Callano_DbContext.Affix.FetchPageList(queryModel, page);

                List<Model.AffixEx> dataList = new List<AffixEx>();
                foreach (Affix _affix in list)
                {
                    AffixEx affixEx = new AffixEx(_affix);

                    // BIZID names the module that owns the file, and the owning record is found
                    // through its shared AFFIXGUID. BIZNAME holds a label and a view name split by
                    // "|": case 2 gives the plan label and "planview". Any other BIZID leaves
                    // BIZNAME and RecordID unset.
                    if (_affix.BIZID != null)
                    {
                        switch (Convert.ToInt32(_affix.BIZID))
                        {
                            case 1:
                                affixEx.BIZNAME = "日记|diaryview";
                                Diary diary = _Callano_DbContext.Diary.Fetch(new Diary { AFFIXGUID = _affix.AFFIXGUID });
                                if (diary != null)
                                {
                                    affixEx.RecordID = diary.ID;                                    
                                }
                                break;
                            case 2:
                                affixEx.BIZNAME = "计划|planview";
                                Plan plan = _Callano_DbContext.Plan.Fetch(new Plan { AFFIXGUID = _affix.AFFIXGUID });
                                if (plan != null)
                                {
                                    affixEx.RecordID = plan.ID;
                                }
                                break;
                            case 3:
                                affixEx.BIZNAME = "事件|eventview";
                                Events events = _Callano_DbContext.Events.Fetch(new Events { AFFIXGUID = _affix.AFFIXGUID });
                                if (events != null)
                                {
                                    affixEx.RecordID = events.ID;
                                }
                                break;
                            case 4:
                                affixEx.BIZNAME = "记账|accountview";
                                Account account = _Callano_DbContext.Account.Fetch(new Account { AFFIXGUID = _affix.AFFIXGUID });
                                if (account != null)
                                {
                                    affixEx.RecordID = account.ID;
                                }
                                break;
                            case 5:
                                affixEx.BIZNAME = "文档|docview";
                                Doc doc = _Callano_DbContext.Doc.Fetch(new Doc { AFFIXGUID = _affix.AFFIXGUID });
                                if (doc != null)
                                {
                                    affixEx.RecordID = doc.ID;
                                }
                                break;
                        }
                    }

                    dataList.Add(affixEx);
                }

                result.Success = true;
                result.Data = dataList;
                // As in FetchDocList, the total comes from a count query on the paging object.
                result.Total = _Callano_DbContext.Affix.FetchCount(page);
                result.PageSize = _PageSize;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// Lists the distinct years in which the current user added attachments, newest first. It
        /// runs raw SQL on the affix table through the Diary set's FetchDataTable.
        /// </summary>
        public void FetchAffixYear(HttpContext context)
        {
            Futil.Result<Model.IKey> result = new Futil.Result<Model.IKey>();
            try
            {
                List<Model.IKey> list = Futil.ModelConvertHelper<IKey>.ConvertToModel(_Callano_DbContext.Diary.FetchDataTable("select distinct 0 name,year(addtime) value from affix where userid=" + SessionBIZ.FetchCurrUser().ID + " order by value desc")).ToList<IKey>();
                result.Data = list;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }

            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// Answers with plain-text messages, not JSON. Only the attachment's owner gets the file.
        /// </summary>
        public void AffixDownHND(HttpContext context)
        {
            try
            {
                string id = context.Request["ID"];
                if (string.IsNullOrEmpty(id))
                {
                    context.Response.Write("参数不全！");
                    return;
                }
                Affix affix = _Callano_DbContext.Affix.Fetch(Convert.ToInt32(id));
                if (affix == null)
                {
                    context.Response.Write("不存在！");
                    return;
                }
                if (affix.USERID != Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                {
                    context.Response.Write("无权下载！");
                    return;
                }
                // CURNAME is the stored file name on disk, while ORINAME is the name handed to the
                // download. A row whose file is gone produces a message, not an exception.
                string path = context.Server.MapPath("~/Affix/file/") + affix.CURNAME;
                if (!System.IO.File.Exists(path))
                {
                    context.Response.Write(affix.ORINAME + " 不存在！");
                    return;
                }
                Futil.HttpHelper.DownLoadFile(affix.ORINAME, path);
            }
            catch (Exception ex)
            {
                context.Response.Write("对不起，下载异常：" + ex.ToString());
            }
        }

        /// <summary>
        /// Wraps DelAffix and writes its result as JSON.
        /// </summary>
        public void DelAffixHND(HttpContext context)
        {
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(DelAffix(context)));
        }

        /// <summary>
        /// Deletes one attachment row of the current user. A missing row and another user's row
        /// return the same message, so the reply does not show whether the ID exists.
        /// </summary>
        public Futil.Result DelAffix(HttpContext context)
        {
            Futil.Result result = new Futil.Result();
            try
            {
                string id = context.Request["ID"];
                if (string.IsNullOrEmpty(id))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }
                int docid = Futil.ConvertHelper.stringToInt(id);
                
                Affix affix = _Callano_DbContext.Affix.Fetch(docid);

                if (affix == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                else if (affix.USERID != Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }


                var ret = _Callano_DbContext.Affix.Delete(docid);
                result.Success = ret.Success;
                result.ErrorString = ret.ResultString;


            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Wraps AddDoc and writes its result as JSON; Data holds the saved document's ID.
        /// </summary>
        public void AddDocHND(HttpContext context)
        {
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(AddDoc(context)));
        }

        /// <summary>
        /// 新增文档
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Futil.Result<int> AddDoc(HttpContext context)
        {
            // Inserts a document when ID is empty and updates it otherwise. Afterwards it can set
            // the owner's default-auth flag and save or delete the document's auth rows.
            Futil.Result<int> result = new Futil.Result<int>();
            try
            {
                string id = context.Request["ID"];
                string title = context.Request["WDBT"];
                string gllx = context.Request["WDFL"];
                string gljh = context.Request["GLJH"];
                string star = context.Request["STAR"];
                string authtype = context.Request["AUTHTYPE"];
                string auth = context.Request["AUTH"];
                string isDefaultAuth = context.Request["ISDEFAULTAUTH"];
                string content = context.Request["CONTENT"];
                // CONTENT is URL-decoded here, on top of whatever decoding the request itself
                // applied.
                content = HttpUtility.UrlDecode(content);
                string affixguid = context.Request["AFFIXGUID"];

                if (string.IsNullOrEmpty(title))
                {
                    result.Success = false;
                    result.ErrorString = "请输入文档标题!";
                    return result;
                }

                Doc doc = new Doc();
                if (!string.IsNullOrEmpty(id))
                {
                    doc.ID = Convert.ToInt32(id);
                    // Reloads the stored row, so fields that were not posted keep their saved
                    // values on update.
                    doc = _Callano_DbContext.Doc.Fetch(new Doc { ID = doc.ID });
                    if (doc == null)
                    {
                        result.Success = false;
                        result.ErrorString = "无此ID!";
                        return result;
                    }
                    //非创建人仅在拥有修改权限时可更新
                    if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) != doc.USERID)
                    {
                        Model.Auth docAuth = _SettingBIZ.FetchAuth(5, Futil.ConvertExt.ToInt(doc.ID));
                        // A non-owner may update a Spec document, or a document of another type
                        // whose auth row has OPTYPE Writeable. Self and Publication documents are
                        // always refused, and so is a document with no auth row.
                        if (doc.AUTHTYPE != (int)AuthType.Spec && (doc.AUTHTYPE == (int)AuthType.Self || doc.AUTHTYPE == (int)AuthType.Publication || docAuth == null || docAuth.OPTYPE != (int)ViewType.Writeable))
                        {
                            result.Success = false;
                            result.ErrorString = "无权访问！";
                            return result;
                        }
                    }
                }

                doc.TITLE = title;
                if (!string.IsNullOrEmpty(gllx))
                {
                    doc.DOCTYPE = Convert.ToInt32(gllx);
                }
                if (!string.IsNullOrEmpty(gljh))
                {
                    doc.PLANID = Convert.ToInt32(gljh);
                }
                // Only the exact text "true" stars the document; any other value, or none, stores
                // 0.
                doc.STAR = star == "true" ? 1 : 0;
                doc.CONTENT = content;
                // CONTENT2 holds the text pulled out of the HTML. Keyword filters and the "3" sort
                // in the listings work on it.
                doc.CONTENT2 = Futil.BaseHelper.GetHtmlText(content);
                doc.EDITTIME = System.DateTime.Now;

                var ret = new Futil.ExecuteResult();

                if (doc.ID > 0)
                {
                    // Only the owner can change AUTHTYPE on update. A missing AUTHTYPE converts
                    // from null to 0.
                    if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == doc.USERID)
                    {
                        doc.AUTHTYPE = Convert.ToInt32(authtype);
                    }
                    // On update, the AFFIXGUID is replaced only when the posted value contains
                    // "_", with the underscores stripped, which matches the form Upload and
                    // UploadOK store.
                    if (!string.IsNullOrEmpty(affixguid) && affixguid.Contains("_"))
                    {
                        doc.AFFIXGUID = affixguid.Replace("_", string.Empty);
                    }
                    ret = _Callano_DbContext.Doc.Update(doc);
                }
                else
                {
                    doc.AFFIXGUID = affixguid;
                    doc.AUTHTYPE = Convert.ToInt32(authtype);
                    doc.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                    doc.ADDTIME = System.DateTime.Now;
                    // Every insert gets a fresh DOCGUID.
                    doc.DOCGUID = Guid.NewGuid().ToString();
                    ret = _Callano_DbContext.Doc.Insert(doc);
                    if (ret.Success)
                    {
                        // Copies the generated key so the ID returned to the client and the auth
                        // steps below use the new row.
                        doc.ID = ret.ID;
                    }
                }

                result.Success = ret.Success;
                result.ErrorString = ret.ResultString;
                if (ret.Success)
                {
                    result.Data = new List<int>();
                    result.Data.Add(Futil.ConvertExt.ToInt(doc.ID));

                    // The default-auth and auth-row steps run only for the owner. A non-owner's
                    // successful update ends after the ID is returned.
                    if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == doc.USERID)
                    {
                        if (isDefaultAuth == "1")
                        {
                            // Clears the flag on all of the owner's documents before setting it on
                            // this one, so FetchDoc's default path finds only this document.
                            ret = _Callano_DbContext.Doc.ExecuteSQLWithResult("update doc set isdefaultauth=0 where userid=" + doc.USERID);
                            if (!ret.Success)
                            {
                                result.Success = ret.Success;
                                result.ErrorString = ret.ResultString;
                                return result;
                            }
                            doc.ISDEFAULTAUTH = 1;
                            ret = _Callano_DbContext.Doc.Update(doc);
                            if (!ret.Success)
                            {
                                result.Success = ret.Success;
                                result.ErrorString = ret.ResultString;
                                return result;
                            }
                        }

                        if (!string.IsNullOrEmpty(auth))
                        {
                            // These steps run only when AUTH is non-empty: AUTHTYPE "4" saves the
                            // posted AUTH text as this document's auth rows, and any other type
                            // deletes its rows.
                            if (authtype == "4")
                            {
                                if (Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) == doc.USERID)
                                {
                                    ret = _SettingBIZ.SaveAuth(auth, 5, Futil.ConvertExt.ToInt(doc.ID));
                                }
                            }
                            else
                            {
                                ret = _SettingBIZ.DelAuth(5, Futil.ConvertExt.ToInt(doc.ID));
                            }
                        }
                    }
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
        /// 删除文档
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public void DelDocHND(HttpContext context)
        {
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(DelDoc(context)));
        }

        /// <summary>
        /// 删除文档
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Futil.Result DelDoc(HttpContext context)
        {
            // Deletes a document that belongs to the current user. As in DelAffix, missing and
            // foreign documents get the same message.
            Futil.Result result = new Futil.Result();
            try
            {
                string id = context.Request["ID"];
                if (string.IsNullOrEmpty(id))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }
                int docid = Futil.ConvertHelper.stringToInt(id);

                Doc doc = _Callano_DbContext.Doc.Fetch(docid);

                if (doc == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                else if (doc.USERID != Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID))
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }


                var ret = _Callano_DbContext.Doc.Delete(docid);
                result.Success = ret.Success;
                result.ErrorString = ret.ResultString;


            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// 文档导入
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public void ImportDocHND(HttpContext context)
        {
            // Passing null makes ImportDoc take the file through the single-file Upload path.
            Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(ImportDoc(context, null)));
        }

        public void UploadDocOKHND(HttpContext context)
        {
            // Joins the uploaded pieces first. When UploadOK returns no url, because fnames or
            // fullname was missing, nothing is written to the response.
            Model.FileURL fileURL = UploadOK(context);

            if (!string.IsNullOrEmpty(fileURL.url))
            {
                Futil.HttpHelper.ResponseJsonWrite(Futil.JsonHelper.SerializeObject(ImportDoc(context, fileURL)));
            }
        }

        /// <summary>
        /// Reads an uploaded spreadsheet and inserts one document per row for the current user.
        /// </summary>
        public Futil.Result ImportDoc(HttpContext context, Model.FileURL fileURL)
        {
            Futil.Result result = new Futil.Result();
            try
            {
                if (fileURL == null)
                {
                    fileURL = Upload(context);
                }

                // Opens the file through its virtual url mapped to a physical path; the using
                // block disposes the helper even when the method returns early.
                using (Futil.ExcelHelper excelHelper = new Futil.ExcelHelper(context.Server.MapPath("~" + fileURL.url)))
                {
                    List<Doc> list = new List<Doc>();

                    // Rows are read by their header names for the title, category and content
                    // columns. Unlike AddDoc, both CONTENT and CONTENT2 take the raw cell text.
                    System.Data.DataTable dt = excelHelper.ExcelToDataTable(string.Empty, true);
                    // i numbers the data rows from 1 for error messages. Every row is checked
                    // before any insert, so a bad row stops the import before anything is written.
                    int i = 1;
                    foreach (System.Data.DataRow o in dt.Rows)
                    {
                        Doc doc = new Doc();
                        doc.TITLE = o["文档标题"].ToString();
                        string wdfl = o["文档分类"].ToString();
                        doc.CONTENT2 = o["文档内容"].ToString();
                        doc.CONTENT = o["文档内容"].ToString();
                        if (string.IsNullOrEmpty(doc.TITLE))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行标题为空！";
                            return result;
                        }
                        // The category text is turned into a WJLX code, and null means no entry
                        // matched.
                        doc.DOCTYPE = _DicBIZ.FetchDicVal("WJLX", wdfl);
                        if (doc.DOCTYPE == null)
                        {
                            result.Success = false;
                            result.ErrorString = "第" + i + "行未匹配到文档分类文本！";
                            return result;
                        }

                        list.Add(doc);
                        i++;
                    }

                    i = 0;
                    // Inserts run one at a time; when one fails, the method returns that row's
                    // error without trying the rest.
                    foreach (Doc doc in list)
                    {
                        doc.ADDTIME = System.DateTime.Now;
                        doc.EDITTIME = System.DateTime.Now;
                        doc.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                        Futil.ExecuteResult ret = _Callano_DbContext.Doc.Insert(doc);
                        if (!ret.Success)
                        {
                            result.Success = false;
                            result.ErrorString = ret.ResultString;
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

        /// <summary>
        /// 文档导出到word
        /// </summary>
        /// <param name="context"></param>
        public void DocExportHND(HttpContext context)
        {
            try
            {
                string absFileName = "文档导出_" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
                Futil.ExcelHelper excelHelper = new Futil.ExcelHelper(context.Server.MapPath("~/Affix/file/") + absFileName);


                string whereStr = string.Empty;
                string year = context.Request["YEAR"];
                string month = context.Request["MONTH"];
                string keyword = context.Request["KEYWORD"];
                // The user filter always comes first, so every later condition can add " and "
                // without checking.
                whereStr = "userid=" + SessionBIZ.FetchCurrUser().ID;
                if (!string.IsNullOrEmpty(year))
                {
                    whereStr += " and ";
                    whereStr += "year(ADDTIME)=" + Convert.ToInt32(year);
                }
                if (!string.IsNullOrEmpty(month))
                {
                    whereStr += " and ";
                    whereStr += "month(ADDTIME)=" + Convert.ToInt32(month);
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    whereStr += " and ";
                    // The keyword is bound through the @title and @content parameters filled from
                    // par below. par is filled even without a keyword, and is then unused by the
                    // SQL.
                    whereStr += " (title like @title or content2 like @content)";
                }

                Futil.NHashtable par = new Futil.NHashtable();
                par.Add("title", "%" + keyword + "%");
                par.Add("content", "%" + keyword + "%");

                string html = string.Empty;
                // The aliases let the loop read the columns by their header names; rows come
                // oldest first.
                string sql = "select title as 文档标题,content as 文档内容,ADDTIME from doc where " + whereStr + " order by addtime asc";
                System.Data.DataTable dt = _Callano_DbContext.Diary.FetchDataTable(sql, par);
                foreach (System.Data.DataRow o in dt.Rows)
                {
                    // Each document adds its time, its title, a line break, its content and a
                    // blank line.
                    html += o["ADDTIME"] + " ";
                    html += o["文档标题"] + "<br/>";
                    html += o["文档内容"] + "<br/><br/>";
                }

                // Removes html, head and body wrappers that stored content may carry, then wraps
                // everything once, so the converter gets a single HTML document.
                html = html.Replace("<html>", "");
                html = html.Replace("</html>", "");
                html = html.Replace("<head></head><body>", "");
                html = html.Replace("</body>", "");
                html = "<html><head></head><body>" + html;
                html += "</body></html>";

                Futil.DocxHelper.HtmlToWord(html);
            }
            catch (Exception ex)
            {
                context.Response.Write("对不起，导出异常：" + ex.ToString());
            }
        }

        /// <summary>
        /// Saves the posted file with Upload, writes the FileURL as JSON, and ends the response.
        /// </summary>
        public void UploadHND(HttpContext context)
        {
            string ret = Futil.JsonHelper.SerializeObject(Upload(context));
            context.Response.Write(ret);
            context.Response.End();
        }

        /// <summary>
        /// Saves the first posted file into ~/Affix/file under a timestamped name. When issmall is
        /// "1", it also measures images, makes thumbnails and records an Affix row.
        /// </summary>
        public Model.FileURL Upload(HttpContext context)
        {
            Model.FileURL fileUrl = new Model.FileURL();

            string savePath = context.Server.MapPath("~/Affix/file");
            if (!System.IO.Directory.Exists(savePath))
            {
                System.IO.Directory.CreateDirectory(savePath);
            }
            // With no file, it overwrites a fixed note in a temp-folder file and returns an empty
            // FileURL whose url is null.
            if (context.Request.Files.Count == 0)
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bralevan_log.txt"), "没有文件");
                return fileUrl;
            }

            string issmall = context.Request["issmall"];
            string guid = context.Request["affixguid"];
            string bizid = context.Request["affixbizid"];

            HttpPostedFile fileData = context.Request.Files[0];
            string extension = System.IO.Path.GetExtension(fileData.FileName);
            // The timestamp is inserted before the extension: "report.pdf" becomes "report_" plus
            // the 18-digit yyyyMMddhhmmssffff stamp plus ".pdf".
            string fileName = string.Format("{0}{1}", System.IO.Path.GetFileNameWithoutExtension(fileData.FileName) + "_" + DateTime.Now.ToString("yyyyMMddhhmmssffff"), extension);
            string fileFullName = string.Format("{0}/{1}", savePath, fileName);

            fileData.SaveAs(fileFullName);
            fileUrl.currname = fileName;
            fileUrl.origname = System.IO.Path.GetFileName(fileData.FileName);
            fileUrl.thuname = System.IO.Path.GetFileName(fileData.FileName);
            // Points at the saved file; it is switched to the thumbnail when one is made.
            fileUrl.url = "/Affix/file/" + fileName;
            fileUrl.isimg = 0;
            fileUrl.ext = extension;

            // Only issmall "1" runs the image step and the Affix insert. Otherwise the file stays
            // on disk with no Affix row, and id keeps its default value.
            if (issmall == "1")
            {
                {
                    //缩略处理
                    if (extension == ".gif" || extension == ".jpg" || extension == ".jpeg" || extension == ".bmp" || extension == ".png")
                    {
                        fileUrl.isimg = 1;
                        System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(fileFullName);
                        fileUrl.width = bitmap.Size.Width;
                        // A wider image reports width 350 and gets a "_th" copy 350 pixels wide.
                        // An 800-pixel photo reports 350, and url moves to the copy only when
                        // CreateThumbnailImage returned no error text.
                        if (fileUrl.width > 350)
                        {
                            fileUrl.width = 350;
                            //生成小图
                            string smallName = System.IO.Path.GetFileNameWithoutExtension(fileName) + "_th" + extension;
                            string smallPath = string.Format("{0}/{1}", savePath, smallName);
                            string error = Futil.ImageHelper.CreateThumbnailImage(fileFullName, smallPath, 350);
                            if (string.IsNullOrEmpty(error))
                            {
                                fileUrl.thuname = smallName;
                                fileUrl.url = "/Affix/file/" + fileUrl.thuname;
                            }
                        }
                        // Disposing the Bitmap releases the image file it was loaded from.
                        bitmap.Dispose();
                    }
                }
                // The file kind is looked up in the FJLX dictionary; when no entry matches,
                // AFFIXTYPE is left unset.
                string fjlx = "其他";
                if (extension == ".doc" || extension == ".docx")
                {
                    fjlx = "word";
                }
                else if (extension == ".xls" || extension == ".xlsx")
                {
                    fjlx = "excel";
                }
                else if (extension == ".gif" || extension == ".jpg" || extension == ".jpeg" || extension == ".bmp" || extension == ".png")
                {
                    fjlx = "图像";
                }
                else if (extension == ".pdf")
                {
                    fjlx = "pdf";
                }

                Model.Dic dic = _DicBIZ.FetchDic("FJLX", fjlx);

                Affix affix = new Affix();
                // Underscores are stripped from the GUID, the same form AddDoc stores when it
                // updates AFFIXGUID.
                affix.AFFIXGUID = guid.Replace("_", string.Empty);
                affix.BIZID = Futil.ConvertExt.ToInt(bizid);
                affix.CURNAME = fileName;
                affix.ORINAME = fileUrl.origname;
                affix.THUNAME = fileUrl.thuname;
                if (dic != null)
                {
                    affix.AFFIXTYPE = Convert.ToInt32(dic.DICCODE);
                }
                affix.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                affix.ADDTIME = System.DateTime.Now;
                affix.EDITTIME = System.DateTime.Now;

                Futil.ExecuteResult ret = _Callano_DbContext.Affix.Insert(affix);

                // Returns the new row's ID, so the client can link or delete the attachment.
                fileUrl.id = ret.ID;
            }
            return fileUrl;
        }

        /// <summary>
        /// 接收分块文件
        /// </summary>
        /// <param name="context"></param>
        public void UploadOKHND(HttpContext context)
        {
            string ret = Futil.JsonHelper.SerializeObject(UploadOK(context));
            context.Response.Write(ret);
            context.Response.End();
        }

        /// <summary>
        /// Builds one file out of uploaded pieces and records it as an attachment. fnames lists the
        /// pieces as paths whose last segment starts with "&lt;index&gt;_", split by "|"; fullname
        /// gives the original file name.
        /// </summary>
        public Model.FileURL UploadOK(HttpContext context)
        {
            Model.FileURL fileUrl = new Model.FileURL();

            /*获取上传的文件id及名称*/
            string fileNames = context.Request["fnames"];
            string extension = context.Request["fullname"];
            string guid = context.Request["affixguid"];
            string bizid = context.Request["affixbizid"];
            if (string.IsNullOrEmpty(fileNames) || string.IsNullOrEmpty(extension))
            {
                return fileUrl;
            }
            /*fnames格式：上传至虚拟目录/upfile/fid1,fid1_name1|上传至虚拟目录/upfile/fid2,fid2_name2|...*/
            var fileInfo = fileNames.Split('|');
            if (fileInfo.Length == 0)
            {
                return fileUrl;
            }
            var currHost = context.Server.MapPath("~/");
            var fileList = new List<Model.PieceFile>();
            foreach (var item in fileInfo)
            {
                // The index comes from the final path segment before its first underscore:
                // "upfile/3_a" gives 3. Non-numeric text throws, and this method does not catch
                // it.
                var f = item.Split('/');
                var fileIdName = f[f.Length - 1].Split('_');
                int fid = Convert.ToInt32(fileIdName[0]);

                Model.PieceFile file = new Model.PieceFile();
                file.Index = fid;
                file.FileName = item;
                fileList.Add(file);
            }

            // Sorting by the number puts piece 10 after piece 9 rather than after piece 1.
            fileList = fileList.OrderBy(p => p.Index).ToList();

            currHost = System.Web.HttpContext.Current.Server.MapPath("~/");

            fileUrl.origname = System.IO.Path.GetFileName(extension);
            fileUrl.thuname = fileUrl.origname;

            //文件合并
            var extExtension = System.IO.Path.GetExtension(extension);
            fileUrl.ext = extExtension;
            // Uses the same timestamped naming as Upload, with the extension taken from fullname.
            var fileName = string.Format("{0}{1}", System.IO.Path.GetFileNameWithoutExtension(extension) + "_" + DateTime.Now.ToString("yyyyMMddhhmmssffff"), extExtension);

            string fileFullName = string.Format("{0}/{1}", currHost + "Affix/file", fileName);
            // The pieces must be joined before the image step, because the Bitmap reads the joined
            // file.
            FileMerge(context, fileList, fileFullName);
            fileUrl.currname = fileName;
            fileUrl.url = "/Affix/file/" + fileName;
            // Unlike Upload, there is no issmall flag here: the image step and the Affix insert
            // always run.
            if (extExtension == ".gif" || extExtension == ".jpg" || extExtension == ".jpeg" || extExtension == ".bmp" || extExtension == ".png")
            {
                fileUrl.isimg = 1;
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(fileFullName);
                fileUrl.width = bitmap.Size.Width;
                //生成不超出350的像素图
                if (fileUrl.width > 350)
                {
                    string smallName = System.IO.Path.GetFileNameWithoutExtension(fileName) + "_th" + extExtension;
                    string smallPath = string.Format("{0}/{1}", currHost + "Affix/file", smallName);
                    string error = Futil.ImageHelper.CreateThumbnailImage(fileFullName, smallPath, 350);
                    if (string.IsNullOrEmpty(error))
                    {
                        fileUrl.thuname = smallName;
                        fileUrl.url = "/Affix/file/" + fileUrl.thuname;
                    }
                    // The reported width becomes 350 whether or not the thumbnail was made.
                    fileUrl.width = 350;
                }
                bitmap.Dispose();
            }

            {
                string fjlx = "其他";
                if (extExtension == ".doc" || extExtension == ".docx")
                {
                    fjlx = "word";
                }
                else if (extExtension == ".xls" || extExtension == ".xlsx")
                {
                    fjlx = "excel";
                }
                else if (extExtension == ".gif" || extExtension == ".jpg" || extExtension == ".jpeg" || extExtension == ".bmp" || extExtension == ".png")
                {
                    fjlx = "图像";
                }
                else if (extExtension == ".pdf")
                {
                    fjlx = "pdf";
                }

                // Maps the file kind to an FJLX dictionary entry in the same way as Upload.
                Model.Dic dic = _DicBIZ.FetchDic("FJLX", fjlx);

                Affix affix = new Affix();
                affix.AFFIXGUID = guid.Replace("_", string.Empty);
                affix.BIZID = Futil.ConvertExt.ToInt(bizid);
                affix.CURNAME = fileName;
                affix.ORINAME = fileUrl.origname;
                affix.THUNAME = fileUrl.thuname;
                if (dic != null)
                {
                    affix.AFFIXTYPE = Convert.ToInt32(dic.DICCODE);
                }
                affix.USERID = Futil.ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID);
                affix.ADDTIME = System.DateTime.Now;
                affix.EDITTIME = System.DateTime.Now;

                Futil.ExecuteResult ret = _Callano_DbContext.Affix.Insert(affix);

                fileUrl.id = ret.ID;
            }

            return fileUrl;
        }

        /// <summary>
        /// 文件合并
        /// </summary>
        /// <param name="files"></param>
        /// <param name="fullName"></param>
        public void FileMerge(HttpContext context, List<Model.PieceFile> files, string fullName)
        {
            // Writes the pieces, in list order, into fullName and deletes each piece after copying
            // it. An empty list throws.
            if (files.Count <= 0)
            {
                throw new Exception("文件列表为空");
            }
            var path = context.Server.MapPath("~/");
            // Every piece is checked before the output is created, so a missing piece leaves no
            // partial file behind.
            foreach (var f in files)
            {
                if (!System.IO.File.Exists(ResolvePiecePath(path, f.FileName)))
                {
                    throw new Exception(string.Format("文件{0}不存在", f.FileName));
                }
            }
            // A 102400-byte buffer is reused for every read.
            byte[] bytes = new byte[1024 * 100];
            // FileMode.Create replaces any existing file with the same name.
            using (System.IO.FileStream newFile = new System.IO.FileStream(fullName, System.IO.FileMode.Create))
            {
                int readLen = 0;
                for (int key = 0; key < files.Count; key++)
                {
                    string itemPath = ResolvePiecePath(path, files[key].FileName);
                    using (System.IO.FileStream fs = new System.IO.FileStream(itemPath, System.IO.FileMode.Open))
                    {
                        while ((readLen = fs.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            newFile.Write(bytes, 0, readLen);
                        }
                    }
                    // Each piece is deleted right after it is copied. If a later piece fails, the
                    // earlier pieces are already gone and the output is incomplete.
                    System.IO.File.Delete(itemPath);
                }
            }
        }

        /// <summary>
        /// Maps a piece name under the site root and throws the same "does not exist" message for
        /// any path that resolves outside that root.
        /// </summary>
        private static string ResolvePiecePath(string basePath, string fileName)
        {
            // A trailing separator is added so the prefix test cannot match a sibling folder whose
            // name starts with the root's name.
            string root = System.IO.Path.GetFullPath(basePath);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                root += System.IO.Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves ".." segments, so "../x" ends up above the root and fails the
            // check below.
            string full = System.IO.Path.GetFullPath(basePath + fileName);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(string.Format("文件{0}不存在", fileName));
            }
            return full;
        }

        /// <summary>
        /// 导出到Word
        /// </summary>
        /// <param name="context"></param>
        public void ExportDocxHND(HttpContext context)
        {
            try
            {
                // The posted HTML is URL-decoded before it is converted to Word.
                Futil.DocxHelper.HtmlToWord(HttpUtility.UrlDecode(context.Request["content"]));
            }
            catch (Exception ex)
            {
                context.Response.Write("对不起，导出异常（若有数据丢失，请在主界面近期草稿中恢复。）：" + ex.ToString());
            }
        }

        /// <summary>
        /// 导出到PDF
        /// </summary>
        /// <param name="context"></param>
        public void ExportPdfHND(HttpContext context)
        {
            try
            {
                // Before the PDF conversion, the HTML is changed to self-closing tags: a fixed img
                // placeholder ending and ".png\">" both end in " />", and "<br>" becomes "<br/>".
                Futil.PDFHelper.HtmlToPDF(HttpUtility.UrlDecode(context.Request["content"]).Replace("var img='占位符'\">", "\" />").Replace(".png\">", ".png\" />").Replace("<br>", "<br/>"));
            }
            catch (Exception ex)
            {
                context.Response.Write("对不起，导出异常（若有数据丢失，请在主界面近期草稿中恢复。）：" + ex.ToString());
            }
        }
    }
}

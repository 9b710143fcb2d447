/*
 * Serves the person-management web endpoints. Each ...HND method reads request values from the
 * HttpContext, calls a worker method that returns a Result, and writes that Result as JSON; the
 * list and tree handlers build and write their results in place. Every operation is scoped to the
 * signed-in user from SessionBIZ: a person row has an owning USERID and an optional USERCODE that
 * links it to a system user account. Team membership is stored as Team rows that join a dictionary
 * entry code to a person ID. Friendship is stored as Friend rows, at 0 while a request waits and 1
 * once accepted, plus a Message row that the receiver answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Model;
using Futil;
using System.Data;

namespace Business
{
    /// <summary>
    /// Each instance holds one database context and two helper business objects, and every handler
    /// on that instance shares them. The handlers do not depend on each other except through the
    /// page-size field that FetchPersonList rewrites.
    /// </summary>
    public class PersonBIZ
    {
        #region 成员属性

        /// <summary>
        /// Database context opened with a named connection string. Every query and write in this
        /// class goes through it, so all handlers on one instance share it.
        /// </summary>
        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");

        /// <summary>
        /// Dictionary lookups: person categories under the RYFL code, team entries under TEAM, and
        /// the entry expansion used by the team checks.
        /// </summary>
        public DicBIZ _DicBIZ = new DicBIZ();

        /// <summary>
        /// Used only by the two import handlers, to store the uploaded spreadsheet and return its
        /// site-relative URL.
        /// </summary>
        public DocBIZ _DocBIZ = new DocBIZ();

        /// <summary>
        /// Default page size for FetchPersonList. That method overwrites this field with 5 when
        /// SHOWINBOX is true, so the smaller value stays on this instance for any later call.
        /// </summary>
        public int _PageSize = 20;

        #endregion

        #region 基础方法

        /// <summary>
        /// 查看人员详情
        /// </summary>
        /// <param name="context"></param>
        public void ViewPersonHND(HttpContext context)
        {
            // Runs the same lookup and access check as FetchPerson and writes the result as JSON
            // with seconds-precision timestamps, failures included.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(FetchPerson(context), "yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// 获取人员(详情等多处用到)
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Result<PersonEX> FetchPerson(HttpContext context)
        {
            Result<PersonEX> result = new Result<PersonEX>();
            try
            {
                // ID is required; a missing or empty value returns early with Success false,
                // before any query runs.
                string idstr = context.Request["ID"];
                if (string.IsNullOrEmpty(idstr))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }
                // stringToInt converts the text, and the row is then loaded by primary key; a
                // missing row ends with the not-found message.
                int id = idstr.stringToInt();
                Person _person = _Callano_DbContext.Person.Fetch(id);
                if (_person == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                // The creator passes straight through and Reserve stays unset. Anyone else gets
                // Reserve "0" and must pass IsTeamMate for this person's ID; otherwise the request
                // fails with no data.
                if (_person.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Reserve = "0";//当前用户并非创建者时，1表示可以摄入，0表示只显示名称

                    if (!IsTeamMate(_person.ID.ToInt()))
                    {
                        result.Success = false;
                        result.ErrorString = "无权限！";
                        return result;
                    }
                }

                // Wraps the row in PersonEX and fills two display fields: the category name from
                // the RYFL entry keyed by PERSONTYPE, and the user name of the account whose
                // USERCODE matches the person's. Either field stays empty when there is no match.
                PersonEX _PersonEX = new PersonEX(_person);
                Model.Dic _personetype = _DicBIZ.FetchDic("RYFL", _PersonEX.PERSONTYPE.ToInt());
                if (_personetype != null)
                {
                    _PersonEX.PERSONTYPETEXT = _personetype.DICNAME;
                }
                Users _user = _Callano_DbContext.Users.Fetch(new Users() { USERCODE = _person.USERCODE });
                if (_user != null)
                {
                    _PersonEX.USERNAME = _user.USERNAME;
                }

                // On success, Data is a list with exactly one element.
                result.Success = true;
                result.Data = new List<PersonEX>();
                result.Data.Add(_PersonEX);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result whose ErrorString is the full exception
                // text, so callers get a Result back rather than an error.
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// 当前人是personid创建队伍的队友
        /// </summary>
        /// <param name="personid"></param>
        public bool IsTeamMate(int personid)
        {
            // Returns true when some team started by personid leads to a member who is a person
            // row linked to the current user's account. The team's entry is expanded through
            // FetchDicListByOne, and each returned entry's Team rows are searched. Example:
            // personid's team row has TEAMCODE 10, entry 10 expands to entries 11 and 12, and a
            // Team row for entry 12 names person 7, whose USERCODE is the current user's. The
            // result is true.
            bool isTeamMate = false;
            //1.当前用户拥有的person
            List<Person> _personlist = _Callano_DbContext.Person.FetchList(new Person() { USERCODE = SessionBIZ.FetchCurrUser().USERCODE });
            //2.发起人为personid的team
            List<Team> _teamlist = _Callano_DbContext.Team.FetchList(new Team() { PERSONID = personid });
            // Each team row's TEAMCODE is read as a dictionary entry ID. Rows whose entry no
            // longer exists are skipped.
            foreach (var item in _teamlist)
            {
                //3.每个team的直属下级dic
                Dic _dic = _Callano_DbContext.Dic.Fetch(Convert.ToInt32(item.TEAMCODE));
                if (_dic != null)
                {
                    // Team rows are matched on the returned entry's ID converted to text.
                    foreach (var item2 in _DicBIZ.FetchDicListByOne(_dic))
                    {
                        //4.每个下级dic关联的人员列表
                        foreach (var item3 in _Callano_DbContext.Team.FetchList(new Team() { TEAMCODE = item2.ID.ToInt().ToString() }))
                        {
                            //5.看看里面有没有自己拥有的person
                            if (_personlist.Count(p => p.ID == item3.PERSONID) > 0)
                            {
                                isTeamMate = true;
                                break;
                            }
                        }
                        // The flag is checked after each loop level, so the first match exits all
                        // three loops at once.
                        if (isTeamMate)
                        {
                            break;
                        }
                    }
                    if (isTeamMate)
                    {
                        break;
                    }
                }
            }
            return isTeamMate;
        }

        /// <summary>
        /// 获取队伍树型菜单，供移交到指定团队页面
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public void FetchTeamTreeList(HttpContext context)
        {
            // KEYWORD may be missing. It is then concatenated as empty text, giving the pattern
            // "%%", which matches any non-null value in the four searched columns.
            string keyword = context.Request["KEYWORD"];
            Result<MyTreeNode> result = new Result<MyTreeNode>();
            result.Data = new List<MyTreeNode>();

            try
            {
                // Starts from the TEAM entries FetchDicList returns. It then gathers the team rows
                // of every person row linked to the current user's account, meaning the teams the
                // user has been placed in.
                List<Model.Dic> _dicList = _DicBIZ.FetchDicList("TEAM");
                List<Person> _personlist = _Callano_DbContext.Person.FetchList(new Person() { USERCODE = SessionBIZ.FetchCurrUser().USERCODE });
                List<Team> _teamlist = new List<Team>();
                foreach (Person _person in _personlist)
                {
                    foreach (Team _team in _Callano_DbContext.Team.FetchList(new Team() { PERSONID = _person.ID.ToInt() }))
                    {
                        _teamlist.Add(_team);
                    }
                }
                //为了兼容非树根组织
                foreach (Team cyteam in _teamlist)
                {
                    // A team whose TEAMCODE matches no DICCODE in the list is loaded by entry ID.
                    // The entries FetchDicListByOne returns for it are appended with DICSTATUS
                    // 100, so they appear in the tree but carry that mark.
                    if (_dicList.Count(p => p.DICCODE.ToString() == cyteam.TEAMCODE) == 0)
                    {
                        Model.Dic _dic = _Callano_DbContext.Dic.Fetch("select * from dic where dictypeid=(select id from dictype where dictype_code='TEAM') and id=" + Convert.ToInt32(cyteam.TEAMCODE));
                        if (_dic != null)
                        {
                            foreach (Model.Dic item in _DicBIZ.FetchDicListByOne(_dic))
                            {
                                item.DICSTATUS = 100;//禁用状态
                                _dicList.Add(item);
                            }
                        }
                    }
                }

                List<Person> _personlistext = new List<Person>();

                // pid counts the entries visited, starting at 1. It becomes the prefix of each
                // person node ID, so the same person under two entries gets two different node
                // IDs.
                int pid = 1;
                foreach (Model.Dic _dic in _dicList)
                {
                    // Entry node: TYPE 0, ID and REALID both set to the entry ID, parent taken
                    // from PID, BAK set to the entry code as text, and BAK2 set to the entry
                    // status, so appended entries carry 100.
                    MyTreeNode _MyTreeNode = new MyTreeNode();
                    _MyTreeNode.ID = _dic.ID.ToInt();
                    _MyTreeNode.REALID = _dic.ID.ToInt();
                    _MyTreeNode.NAME = _dic.DICNAME;
                    _MyTreeNode.PID = _dic.PID.ToInt();
                    _MyTreeNode.TYPE = 0;
                    _MyTreeNode.BAK = _dic.DICCODE.ToInt().ToString();
                    _MyTreeNode.BAK2 = _dic.DICSTATUS.ToInt();
                    result.Data.Add(_MyTreeNode);

                    // Members of this entry are persons whose ID appears in a team row with this
                    // entry's code, further narrowed by the keyword in name, phone, email or
                    // intro. The keyword is passed as named parameters.
                    string where = "select * from person where id in (select personid from team where teamcode='" + Convert.ToInt32(_dic.DICCODE) + "')";
                    where += " and (personname like @personname or phone like @phone or email like @email or intro like @intro)";
                    NHashtable h = new NHashtable();
                    h.Add("personname", "%" + keyword + "%");
                    h.Add("phone", "%" + keyword + "%");
                    h.Add("email", "%" + keyword + "%");
                    h.Add("intro", "%" + keyword + "%");

                    foreach (Person _person in _Callano_DbContext.Person.FetchList(where, h))
                    {
                        MyTreeNode _MyTreeNode2 = new MyTreeNode();
                        // The person node ID is the negated concatenation of pid and the person
                        // ID: pid 2 and person 35 give "235", so the ID is -235. REALID keeps the
                        // real person ID, and PID points at the entry node.
                        _MyTreeNode2.ID = (-1 * Convert.ToInt32(pid.ToString() + _person.ID.ToInt())).ToInt();
                        _MyTreeNode2.REALID = _person.ID.ToInt();
                        _MyTreeNode2.NAME = _person.PERSONNAME;
                        _MyTreeNode2.PID = _dic.ID.ToInt();
                        _MyTreeNode2.TYPE = 1;
                        _MyTreeNode2.BAK = _dic.DICCODE.ToInt().ToString();
                        // BAK2 is set only under entries marked 100: 100 for persons linked to
                        // other accounts and 200 for the current user's own linked person.
                        // Elsewhere BAK2 keeps its default.
                        if (_dic.DICSTATUS == 100)
                        {
                            if (_person.USERCODE != SessionBIZ.FetchCurrUser().USERCODE)
                            {
                                _MyTreeNode2.BAK2 = 100;//禁用状态
                            }
                            else
                            {
                                _MyTreeNode2.BAK2 = 200;
                            }
                        }
                        result.Data.Add(_MyTreeNode2);

                        _personlistext.Add(_person);
                    }
                    pid++;
                }
                // Sorting by TYPE descending lists all person nodes before entry nodes, and the
                // stable sort keeps each group in build order. Total counts the person nodes
                // added, so a person found under two entries counts twice.
                result.Data = result.Data.OrderByDescending(p => p.TYPE).ToList();
                result.Success = true;
                result.Total = _personlistext.Count;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            // The JSON is written even after a failure, with minute-precision timestamps.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// 获取创建人员年份
        /// </summary>
        /// <param name="context"></param>
        public void FetchPersonYear(HttpContext context)
        {
            Result<IKey> result = new Result<IKey>();
            try
            {
                // Returns the distinct creation years of the current user's persons, newest first.
                // The constant 0 fills the name column so each row maps onto IKey, with the year
                // in value.
                List<IKey> _list = ModelConvertHelper<IKey>.ConvertToModel(_Callano_DbContext.Person.FetchDataTable("select distinct 0 name,year(addtime) value from person where userid=" + SessionBIZ.FetchCurrUser().ID + " order by value desc")).ToList();
                result.Data = _list;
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
        /// 获取人员列表
        /// </summary>
        /// <param name="context"></param>
        public void FetchPersonList(HttpContext context)
        {
            Result<PersonEX> result = new Result<PersonEX>();
            result.Data = new List<PersonEX>();
            try
            {
                string year = context.Request["YEAR"];
                string month = context.Request["MONTH"];
                string orderby = context.Request["ORDERBY"];//1昵称，2性别，3手机号，4邮件，5状态，6平台ID
                string ordertype = context.Request["ORDERTYPE"];
                string pageindexstr = context.Request["PAGEINDEX"];
                string persontype = context.Request["RYFL"];
                string selTeamId = context.Request["SELTEAM"];//要选人员的团队的dic里id            
                PagedQuery _PagedQuery = new PagedQuery();
                _PagedQuery.IdField = "ID";
                // PAGEINDEX defaults to page 1. Non-numeric text throws and ends in the failed
                // result below.
                _PagedQuery.PageIndex = string.IsNullOrEmpty(pageindexstr) ? 1 : Convert.ToInt32(pageindexstr);
                if (!string.IsNullOrEmpty(orderby))
                {
                    // ORDERBY picks the sort column by code. ORDERTYPE "0" sorts descending; any
                    // other value, including a missing one, sorts ascending. Example: ORDERBY 3
                    // with ORDERTYPE 0 gives "PHONE desc". Without ORDERBY, the list is sorted by
                    // STATUS ascending.
                    switch (orderby)
                    {
                        case "1":
                            _PagedQuery.SortClause = "PERSONNAME ";
                            break;
                        case "2":
                            _PagedQuery.SortClause = "SEX ";
                            break;
                        case "3":
                            _PagedQuery.SortClause = "PHONE ";
                            break;
                        case "4":
                            _PagedQuery.SortClause = "EMAIL ";
                            break;
                        case "5":
                            _PagedQuery.SortClause = "STATUS ";
                            break;
                        case "6":
                            _PagedQuery.SortClause = "USERCODE ";
                            break;
                    }
                    _PagedQuery.SortClause += (ordertype == "0" ? "desc" : "asc");
                }
                else
                {
                    _PagedQuery.SortClause = "STATUS asc";
                }
                Person _person = new Person();
                // The filter object starts with the owner ID, and the keyword and category are
                // added to it below. Date and team conditions go into the WhereClause text
                // instead.
                _person.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();//人员列表都是去自己创建的
                string showinbox = context.Request["SHOWINBOX"];
                string keyword = context.Request["KEYWORD"];
                _PageSize = showinbox == "true" ? 5 : _PageSize;
                _PagedQuery.PageSize = _PageSize;
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The same %keyword% pattern is placed in all four text fields.
                    _person.PERSONNAME = "%" + keyword + "%";
                    _person.PHONE = "%" + keyword + "%";
                    _person.EMAIL = "%" + keyword + "%";
                    _person.INTRO = "%" + keyword + "%";
                }

                // YEAR and MONTH filter on creation date and are joined with " and " when both are
                // given; MONTH 5 alone gives "month(addtime)=5". Both are parsed with
                // Convert.ToInt32, so non-numeric text throws.
                if (!string.IsNullOrEmpty(year))
                {
                    _PagedQuery.WhereClause += "year(addtime)=" + Convert.ToInt32(year);
                }
                if (!string.IsNullOrEmpty(month))
                {
                    if (!string.IsNullOrEmpty(_PagedQuery.WhereClause))
                    {
                        _PagedQuery.WhereClause += " and ";
                    }
                    _PagedQuery.WhereClause += "month(addtime)=" + Convert.ToInt32(month);
                }
                if (!string.IsNullOrEmpty(persontype))
                {
                    _person.PERSONTYPE = Convert.ToInt32(persontype);
                }
                // With SELTEAM, the list offers candidates for that team. Persons already in it
                // are left out, and only statuses 1 and -2 remain, the same statuses AddTeamMember
                // accepts.
                if (!string.IsNullOrEmpty(selTeamId))
                {
                    if (!string.IsNullOrEmpty(_PagedQuery.WhereClause))
                    {
                        _PagedQuery.WhereClause += " and ";
                    }
                    _PagedQuery.WhereClause += " id not in (select personid from team where teamcode='" + Convert.ToInt32(selTeamId) + "') and (status=1 or status=-2)";
                }
                // One query loads the current user plus every account whose code appears on the
                // current user's persons. Each page row then finds its user name in memory instead
                // of needing a query per row.
                string user_str = " or usercode in (select distinct usercode from person where userid=" + SessionBIZ.FetchCurrUser().ID + ")";
                List<Users> _users_list = _Callano_DbContext.Users.FetchList("select * from users where id=" + SessionBIZ.FetchCurrUser().ID + user_str);
                foreach (var _pageperson in _Callano_DbContext.Person.FetchPageList(_person, _PagedQuery))
                {
                    PersonEX _PersonEX = new PersonEX(_pageperson);
                    Users _user = _users_list.FirstOrDefault(p => p.USERCODE == _pageperson.USERCODE);
                    if (_user != null)
                    {
                        _PersonEX.USERNAME = _user.USERNAME;
                    }

                    result.Data.Add(_PersonEX);
                }
                result.Success = true;
                // Total comes from FetchCount on the paged query, and PageSize echoes the size
                // used for this call.
                result.Total = _Callano_DbContext.Person.FetchCount(_PagedQuery);
                result.PageSize = _PageSize;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result, "yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// 往指定团队里添加人员
        /// </summary>
        /// <param name="context"></param>
        public void AddTeamMemberHND(HttpContext context)//添加模式
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(AddTeamMember(context)));
        }
        /// <summary>
        /// Adds each comma-separated person ID to the team entry SELTEAM. It requires both
        /// parameters, a TEAM entry owned by the current user, and, for every ID, a person with
        /// status 1 or -2 who is not yet in the team. IDs are handled in order and the first
        /// failure returns; rows already inserted for earlier IDs are not removed. Example: "4,9"
        /// where 9 is already a member inserts 4, then returns the duplicate error.
        /// </summary>
        public Result AddTeamMember(HttpContext context)//添加模式
        {
            Result result = new Result();
            string selTeamId = context.Request["SELTEAM"];
            string personids = context.Request["PERSONIDS"];//逗号分隔
            if (string.IsNullOrEmpty(selTeamId)
                || string.IsNullOrEmpty(personids))
            {
                result.Success = false;
                result.ErrorString = "参数不全！";
                return result;
            }
            try
            {
                Dic dic = _DicBIZ.FetchDic("TEAM", Convert.ToInt32(selTeamId));
                if (dic == null)
                {
                    result.Success = false;
                    result.ErrorString = "无效teamcode！";
                    return result;
                }
                if (dic.USERID != SessionBIZ.FetchCurrUser().ID.ToInt())
                {
                    result.Success = false;
                    result.ErrorString = "无权！";
                    return result;
                }
                // Split keeps empty pieces, so a trailing comma yields an empty ID.
                // Convert.ToInt32 throws on it, which ends in the catch with the generic 00
                // message.
                foreach (string personid in personids.Split(','))
                {
                    Person _person = _Callano_DbContext.Person.Fetch(Convert.ToInt32(personid));
                    // A person passes only when the row exists and its status is 1 or -2; anything
                    // else fails here.
                    if (_person != null && (_person.STATUS == 1 || _person.STATUS == -2))
                    {
                    }
                    else
                    {
                        result.Success = false;
                        result.ErrorString = "无效personid！";
                        return result;
                    }
                    Team _team = new Team();
                    _team.TEAMCODE = selTeamId;
                    _team.PERSONID = _person.ID.ToInt();
                    // Membership is looked up by TEAMCODE and PERSONID together, so a person may
                    // belong to several teams but only once to each.
                    if (_Callano_DbContext.Team.Fetch(_team) != null)
                    {
                        result.Success = false;
                        result.ErrorString = "重复personid！";
                        return result;
                    }
                    // New membership rows start at status 1, with both timestamps set to now.
                    _team.STATUS = 1;
                    _team.ADDTIME = DateTime.Now;
                    _team.EDITTIME = DateTime.Now;
                    ExecuteResult er = _Callano_DbContext.Team.Insert(_team);
                    if (!er.Success)
                    {
                        result.Success = false;
                        result.ErrorString = "添加失败！01";
                        return result;
                    }
                }
                result.Success = true;
            }
            catch (Exception)
            {
                result.Success = false;
                result.ErrorString = "错误！00";
                return result;
            }
            return result;
        }


        /// <summary>
        /// 从指定团队里移除人员
        /// </summary>
        /// <param name="context"></param>
        public void DelTeamMemberHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(DelTeamMember(context)));
        }

        /// <summary>
        /// Removes one person from team SELTEAM. Removing the person linked to the caller's own
        /// account skips the team check, so a user can leave a team. For any other person, the TEAM
        /// entry must exist and belong to the current user. The Team row is deleted by TEAMCODE and
        /// PERSONID.
        /// </summary>
        public Result DelTeamMember(HttpContext context)
        {
            Result result = new Result();
            string selTeamId = context.Request["SELTEAM"];
            string personid = context.Request["PERSONID"];
            if (string.IsNullOrEmpty(selTeamId)
                || string.IsNullOrEmpty(personid))
            {
                result.Success = false;
                result.ErrorString = "参数不全！";
                return result;
            }
            try
            {
                // A non-numeric PERSONID or SELTEAM throws in Convert.ToInt32 and ends with the
                // generic 00 message.
                Person _person = _Callano_DbContext.Person.Fetch(Convert.ToInt32(personid));
                if (_person == null)
                {
                    result.Success = false;
                    result.ErrorString = "无效personid！";
                    return result;
                }
                if (_person.USERCODE != SessionBIZ.FetchCurrUser().USERCODE)
                {
                    Dic dic = _DicBIZ.FetchDic("TEAM", Convert.ToInt32(selTeamId));
                    if (dic == null)
                    {
                        result.Success = false;
                        result.ErrorString = "无效teamcode！";
                        return result;
                    }
                    if (dic.USERID != SessionBIZ.FetchCurrUser().ID.ToInt())
                    {
                        result.Success = false;
                        result.ErrorString = "无权！";
                        return result;
                    }
                }

                Team _team = new Team();
                _team.TEAMCODE = selTeamId;
                _team.PERSONID = _person.ID.ToInt();

                ExecuteResult er = _Callano_DbContext.Team.Delete(_team);
                if (!er.Success)
                {
                    result.Success = false;
                    result.ErrorString = "移除失败！01";
                    return result;
                }
                result.Success = true;
            }
            catch (Exception)
            {
                result.Success = false;
                result.ErrorString = "错误！00";
                return result;
            }
            return result;
        }


        /// <summary>
        /// 发送加好友请求
        /// </summary>
        /// <param name="context"></param>
        public void JoinFriendHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(JoinFriend(context)));
        }
        /// <summary>
        /// Sends a friend request to the account whose user code is FRIEND_ID. The current user
        /// must already hold a person row linked to that code, and the account must exist. A Friend
        /// row in either direction with status 0 or 1 blocks the request; other statuses allow a
        /// new one. On success it inserts a Friend row at status 0, sets that person row to status
        /// 0, and adds a Message for the receiver. Data holds the new Friend ID.
        /// </summary>
        public Result<int> JoinFriend(HttpContext context)
        {
            Result<int> result = new Result<int>();
            string friendid = context.Request["FRIEND_ID"];
            if (string.IsNullOrEmpty(friendid))
            {
                result.Success = false;
                result.ErrorString = "参数不全！";
                return result;
            }
            // This lookup runs before the try block, so a database exception here reaches the
            // caller instead of becoming a failed result.
            Person p = _Callano_DbContext.Person.Fetch(new Person() { USERCODE = friendid, USERID = SessionBIZ.FetchCurrUser().ID.ToInt() });
            if (p == null)
            {
                result.Success = false;
                result.ErrorString = "未找到人员！";
                return result;
            }
            try
            {
                Users friend = _Callano_DbContext.Users.Fetch(new Users() { USERCODE = friendid });
                if (friend == null)
                {
                    result.Success = false;
                    result.ErrorString = "用户ID不存在！";
                    return result;
                }

                Friend _friend = new Friend();
                _friend.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                _friend.FRIENDID = friend.ID.ToInt();
                // First checks the current user's own earlier request to this account: status 0
                // means it is still waiting, and 1 means it was accepted.
                Friend _friend2 = _Callano_DbContext.Friend.Fetch(_friend);
                if (_friend2 != null)
                {
                    if (_friend2.STATUS == 0)
                    {
                        result.Success = false;
                        result.ErrorString = "重复发送！";
                        return result;
                    }
                    else if (_friend2.STATUS == 1)
                    {
                        result.Success = false;
                        result.ErrorString = "已经是朋友了，无需再次添加！";
                        return result;
                    }
                }

                // Then checks the reverse direction, so a waiting or accepted request from the
                // other account also blocks a new one.
                Friend _friend3 = new Friend();
                _friend3.USERID = friend.ID.ToInt();
                _friend3.FRIENDID = SessionBIZ.FetchCurrUser().ID.ToInt();
                _friend2 = _Callano_DbContext.Friend.Fetch(_friend3);
                if (_friend2 != null)
                {
                    if (_friend2.STATUS == 0)
                    {
                        result.Success = false;
                        result.ErrorString = "重复发送！";
                        return result;
                    }
                    else if (_friend2.STATUS == 1)
                    {
                        result.Success = false;
                        result.ErrorString = "已经是朋友了，无需再次添加！";
                        return result;
                    }
                }

                _friend.STATUS = 0;
                _friend.ADDTIME = DateTime.Now;
                _friend.EDITTIME = DateTime.Now;
                ExecuteResult er = _Callano_DbContext.Friend.Insert(_friend);
                if (er.Success)
                {
                    result.Success = true;
                    result.Data = new List<int>();
                    result.Data.Add(er.ID);
                    // The new ID is kept on the Friend object because the message carries it as
                    // BIZID, which JoinFriendAck uses to find the request.
                    _friend.ID = er.ID;
                    //暂时人员状态与用户状态保持一致
                    p.STATUS = 0;
                    er = _Callano_DbContext.Person.Update(p);
                    if (!er.Success)
                    {
                        result.Success = false;
                        result.ErrorString = "更新人员状态失败！";
                        return result;
                    }

                    //生成消息至对方账户
                    Message _message = new Message();
                    _message.CONTENT = "添加朋友";
                    _message.TYPE = 1;
                    _message.STATUS = 0;
                    _message.BIZID = _friend.ID.ToInt();
                    _message.RECEIVER_ID = _friend.FRIENDID.ToInt();
                    _message.ADDUSERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    _message.ADDTIME = DateTime.Now;
                    _message.EDITUSERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    _message.EDITTIME = DateTime.Now;
                    er = _Callano_DbContext.Message.Insert(_message);
                    // Only a successful message insert returns success. A failed message insert or
                    // a failed Friend insert falls through to the lines below, which replace
                    // Success with false and report er.ResultString; rows already written stay in
                    // place.
                    if (er.Success)
                    {
                        return result;
                    }
                    else
                    {
                        er.ResultString = "生成消息失败！";
                    }
                }
                result.Success = false;
                result.ErrorString = "错误！" + er.ResultString;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = "错误！" + ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// 确认加好友请求
        /// </summary>
        /// <param name="context"></param>
        public void JoinFriendAckHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(JoinFriendAck(context)));
        }
        /// <summary>
        /// Answers a friend request. BIZID is the Friend row ID stored on the message, and STATUS
        /// must be 1 or 2. The message must exist, must not have a status above 0, and must be
        /// addressed to the current user. The Friend row takes the new status, and on 1 the two
        /// person rows are linked as well. The message status is written last, so it is marked
        /// answered only after the earlier writes succeed.
        /// </summary>
        public Result<int> JoinFriendAck(HttpContext context)
        {
            Result<int> result = new Result<int>();
            string bizid = context.Request["BIZID"];
            string status = context.Request["STATUS"];
            if (string.IsNullOrEmpty(bizid))
            {
                result.Success = false;
                result.ErrorString = "确认失败！01";
                return result;
            }
            try
            {
                int _bizid = Convert.ToInt32(bizid);
                // A missing STATUS converts to 0 and fails the range check as error 02.
                // Non-numeric text throws and ends as error 10.
                int _status = Convert.ToInt32(status);
                if (_status != 1 && _status != 2)
                {
                    result.Success = false;
                    result.ErrorString = "确认失败！02";
                    return result;
                }
                // The message is found by BIZID alone.
                Message _message = _Callano_DbContext.Message.Fetch(new Message() { BIZID = _bizid });
                if (_message == null)
                {
                    result.Success = false;
                    result.ErrorString = "确认失败！03";
                    return result;
                }
                if (_message.STATUS > 0)
                {
                    result.Success = false;
                    result.ErrorString = "重复处理！";
                    return result;
                }
                if (_message.RECEIVER_ID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Success = false;
                    result.ErrorString = "确认失败！03";
                    return result;
                }
                Friend friend = _Callano_DbContext.Friend.Fetch(_message.BIZID.ToInt());
                if (friend == null)
                {
                    result.Success = false;
                    result.ErrorString = "确认失败！04";
                    return result;
                }
                // ADDTIME is reset along with EDITTIME when the answer is saved.
                friend.STATUS = _status;
                friend.ADDTIME = DateTime.Now;
                friend.EDITTIME = DateTime.Now;
                if (!_Callano_DbContext.Friend.Update(friend).Success)
                {
                    result.Success = false;
                    result.ErrorString = "确认失败！05";
                    return result;
                }

                // On acceptance, the requester is friend.USERID. The requester's person row for
                // the current user, owned by the requester and linked to the current user's code,
                // moves to status 1. A new person owned by the current user is created for the
                // requester, named after the requester's user name and linked by user code. Each
                // side then holds a row for the other.
                if (friend.STATUS == 1)
                {
                    Users friendU = _Callano_DbContext.Users.Fetch(friend.USERID.ToInt());
                    if (friendU == null)
                    {
                        result.Success = false;
                        result.ErrorString = "确认失败！06";
                        return result;
                    }
                    Person myperson = _Callano_DbContext.Person.Fetch(new Person() { USERID = friendU.ID.ToInt(), USERCODE = SessionBIZ.FetchCurrUser().USERCODE });
                    if (myperson == null)
                    {
                        result.Success = false;
                        result.ErrorString = "确认失败！07";
                        return result;
                    }
                    myperson.STATUS = 1;
                    myperson.EDITTIME = DateTime.Now;
                    if (!_Callano_DbContext.Person.Update(myperson).Success)
                    {
                        result.Success = false;
                        result.ErrorString = "确认失败！08";
                        return result;
                    }
                    Person friendperson = new Person();
                    friendperson.PERSONNAME = friendU.USERNAME;
                    friendperson.USERCODE = friendU.USERCODE;
                    friendperson.STATUS = 1;
                    friendperson.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    friendperson.ADDTIME = DateTime.Now;
                    friendperson.EDITTIME = DateTime.Now;
                    if (!_Callano_DbContext.Person.Insert(friendperson).Success)
                    {
                        result.Success = false;
                        result.ErrorString = "确认失败！09";
                        return result;
                    }
                }
                // With status 2, only the Friend row and this message change; the requester's
                // person row keeps the status 0 that JoinFriend gave it.
                _message.STATUS = _status;
                if (!_Callano_DbContext.Message.Update(_message).Success)
                {
                    result.Success = false;
                    result.ErrorString = "确认失败！10";
                    return result;
                }
                result.Success = true;
            }
            catch (Exception)
            {
                result.Success = false;
                result.ErrorString = "确认失败！10";
            }
            return result;
        }

        /// <summary>
        /// 新增、编辑人员
        /// </summary>
        /// <param name="context"></param>
        public void AddPeronHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(AddPerson(context)));
        }
        /// <summary>
        /// Creates a person when ID is empty and edits one of the current user's persons when ID is
        /// given. XM is required. YHID, when given, must be an existing user code not already
        /// linked to another of the current user's persons. Sex, category and birthday are set only
        /// when present, so an edit keeps their old values when left blank. Phone, email, intro and
        /// user code are always overwritten, blank or not. Data holds the person ID on success.
        /// </summary>
        public Result<int> AddPerson(HttpContext context)
        {
            Result<int> result = new Result<int>();
            try
            {
                string id = context.Request["ID"];
                string xm = context.Request["XM"];
                string xb = context.Request["XB"];
                string sjh = context.Request["SJH"];
                string yx = context.Request["YX"];
                string ryfl = context.Request["RYFL"];
                string yhid = context.Request["YHID"];
                string sr = context.Request["SR"];
                string desc = context.Request["DESC"];
                string star = context.Request["STAR"];
                if (string.IsNullOrEmpty(xm))
                {
                    result.Success = false;
                    result.ErrorString = "请输入姓名!";
                    return result;
                }
                Person _person = new Person();
                if (!string.IsNullOrEmpty(id))
                {
                    _person.ID = Convert.ToInt32(id);
                    // The row is reloaded by ID so that columns not set below keep their stored
                    // values on update. A missing row, or one owned by another user, stops here.
                    _person = _Callano_DbContext.Person.Fetch(new Person() { ID = _person.ID });
                    if (_person == null)
                    {
                        result.Success = false;
                        result.ErrorString = "无此ID!";
                        return result;
                    }
                    if (_person.USERID != SessionBIZ.FetchCurrUser().ID.ToInt())
                    {
                        result.Success = false;
                        result.ErrorString = "无权限!";
                        return result;
                    }
                }
                if (!string.IsNullOrEmpty(yhid))
                {
                    if (_Callano_DbContext.Users.Fetch(new Users { USERCODE = yhid }) == null)
                    {
                        result.Success = false;
                        result.ErrorString = "用户ID不存在!";
                        return result;
                    }
                    // Checks for duplicates among the current user's persons with this code. A new
                    // person fails on any match; an edited one fails only when the match has a
                    // different ID. Example: editing person 5 passes when only person 5 holds the
                    // code, but fails when person 8 also holds it.
                    List<Person> exright = _Callano_DbContext.Person.FetchList(new Person { USERCODE = yhid, USERID = SessionBIZ.FetchCurrUser().ID.ToInt() });
                    if (string.IsNullOrEmpty(id))
                    {
                        if (exright.Count > 0)
                        {
                            result.Success = false;
                            result.ErrorString = "用户ID重复!";
                            return result;
                        }
                    }
                    else
                    {
                        if (exright.FirstOrDefault(p => p.ID != Convert.ToInt32(id)) != null)
                        {
                            result.Success = false;
                            result.ErrorString = "用户ID重复!";
                            return result;
                        }
                    }
                }
                _person.PERSONNAME = xm;
                if (!string.IsNullOrEmpty(xb))
                {
                    _person.SEX = Convert.ToInt32(xb);
                }
                _person.PHONE = sjh;
                _person.EMAIL = yx;
                if (!string.IsNullOrEmpty(ryfl))
                {
                    _person.PERSONTYPE = Convert.ToInt32(ryfl);
                }
                if (!string.IsNullOrEmpty(sr))
                {
                    _person.BIRTHDAY = Convert.ToDateTime(sr);
                }
                _person.USERCODE = yhid?.Trim();
                _person.INTRO = desc;
                // STAR is 1 only for the exact text "true"; anything else, including a missing
                // value, stores 0.
                _person.STAR = star == "true" ? 1 : 0;
                _person.EDITTIME = DateTime.Now;
                ExecuteResult er = new ExecuteResult();
                // A positive ID means the edit path loaded a row. Otherwise the insert sets status
                // -1, a new GUID, the owner and the creation time, and copies the new ID back for
                // the result.
                if (_person.ID > 0)
                {
                    er = _Callano_DbContext.Person.Update(_person);
                }
                else
                {
                    _person.STATUS = -1;
                    _person.PERGUID = Guid.NewGuid().ToString();
                    _person.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    _person.ADDTIME = DateTime.Now;
                    er = _Callano_DbContext.Person.Insert(_person);
                    if (er.Success)
                    {
                        _person.ID = er.ID;
                    }
                }
                // ErrorString carries the ResultString from Insert or Update even when Success is
                // true.
                result.Success = er.Success;
                result.ErrorString = er.ResultString;
                if (er.Success)
                {
                    result.Data = new List<int> { _person.ID.ToInt() };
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
        /// 删除人员
        /// </summary>
        /// <param name="context"></param>
        public void DelPersonHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(DelPerson(context)));
        }
        /// <summary>
        /// Deletes one of the current user's persons. A person owned by someone else gets the same
        /// not-found message as a missing one. When the deleted person was linked to a system
        /// account, the row that account holds for the current user moves to status -1. The Friend
        /// row between the two users is then deleted, trying the current user's direction first and
        /// the reverse second.
        /// </summary>
        public Result DelPerson(HttpContext context)
        {
            Result result = new Result();
            try
            {
                string idstr = context.Request["ID"];
                if (string.IsNullOrEmpty(idstr))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }
                int id = idstr.stringToInt();
                Person _person = _Callano_DbContext.Person.Fetch(id);
                if (_person == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                if (_person.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                // The follow-up steps run only if the delete succeeded. Each later step overwrites
                // er, so the result reflects the last operation performed.
                ExecuteResult er = _Callano_DbContext.Person.Delete(id);

                //如果是系统人员
                if (er.Success)
                {
                    // The link is found through the deleted person's USERCODE; a person without a
                    // matching account skips the rest.
                    Users _user = _Callano_DbContext.Users.Fetch(new Users() { USERCODE = _person.USERCODE });
                    if (_user != null)
                    {
                        //把反向对等也变更
                        Person _person2 = _Callano_DbContext.Person.Fetch(new Person() { USERCODE = SessionBIZ.FetchCurrUser().USERCODE, USERID = _user.ID.ToInt() });
                        if (_person2 != null)
                        {
                            _person2.STATUS = -1;
                            er = _Callano_DbContext.Person.Update(_person2);
                        }
                        // When no mirror row exists, er still holds the delete's success, so the
                        // Friend cleanup runs anyway.
                        if (er.Success)
                        {
                            //取消朋友关系
                            Friend _friend = _Callano_DbContext.Friend.Fetch(new Friend() { USERID = _person.USERID, FRIENDID = _user.ID.ToInt() });
                            if (_friend != null)
                            {
                                er = _Callano_DbContext.Friend.Delete(_friend);
                            }
                            else
                            {
                                _friend = _Callano_DbContext.Friend.Fetch(new Friend() { USERID = _user.ID.ToInt(), FRIENDID = _person.USERID });
                                if (_friend != null)
                                {
                                    er = _Callano_DbContext.Friend.Delete(_friend);
                                }
                            }
                        }
                    }
                }

                result.Success = er.Success;
                result.ErrorString = er.ResultString;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// 上传文件并导入
        /// </summary>
        /// <param name="context"></param>
        public void UploadPersonOKHND(HttpContext context)
        {
            // UploadOK stores the posted file. Only a non-empty URL leads to the import; otherwise
            // nothing is written to the response.
            Model.FileURL filepath = _DocBIZ.UploadOK(context);
            if (!string.IsNullOrEmpty(filepath.url))
            {
                HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportPerson(context, filepath)));
            }
        }

        /// <summary>
        /// 导入人
        /// </summary>
        /// <param name="context"></param>
        public void ImportPersonHND(HttpContext context)
        {
            // Passes no file, so ImportPerson uploads the posted file itself through
            // DocBIZ.Upload.
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(ImportPerson(context, null)));
        }
        /// <summary>
        /// Imports persons from a spreadsheet in two passes. Every row is first validated into a
        /// Person, and rows are inserted only when all of them pass, so one bad row rejects the
        /// file before any insert. Columns are read by their Chinese header names. A missing column
        /// throws and ends in the catch with the exception text.
        /// </summary>
        public Result ImportPerson(HttpContext context, Model.FileURL fileURL)
        {
            Result result = new Result();
            try
            {
                if (fileURL == null)
                {
                    fileURL = _DocBIZ.Upload(context);
                }
                // The stored URL is site-relative, so "~" is prefixed before MapPath turns it into
                // a disk path. The using block disposes the helper on every return path and on
                // exceptions.
                using (ExcelHelper _ExcelHelper = new ExcelHelper(context.Server.MapPath("~" + fileURL.url)))
                {
                    List<Person> _persons = new List<Person>();
                    DataTable _dt = _ExcelHelper.ExcelToDataTable(string.Empty, true);
                    // rowidx counts data rows from 1 for error messages; a blank name in the third
                    // data row reports 第3行.
                    int rowidx = 1;
                    foreach (DataRow dr in _dt.Rows)
                    {
                        Person _person = new Person();
                        _person.PERSONNAME = dr["姓名"].ToString();
                        string sex = dr["性别"].ToString();
                        if (!string.IsNullOrEmpty(sex))
                        {
                            // Any non-empty sex text other than 男 is stored as 0.
                            _person.SEX = sex == "男" ? 1 : 0;
                        }
                        _person.PHONE = dr["手机号"].ToString();
                        _person.EMAIL = dr["邮箱"].ToString();
                        _person.INTRO = dr["个人简介"].ToString();
                        string persontype = dr["人员分类"].ToString();
                        string birthday = dr["生日"].ToString();
                        if (string.IsNullOrEmpty(_person.PERSONNAME))
                        {
                            result.Success = false;
                            result.ErrorString = "第" + rowidx + "行人员姓名为空！";
                            return result;
                        }
                        if (!string.IsNullOrEmpty(birthday))
                        {
                            try
                            {
                                // Birthday text is parsed with Convert.ToDateTime under the
                                // current culture. A parse failure reports the row instead of
                                // throwing out of the import.
                                _person.BIRTHDAY = Convert.ToDateTime(birthday);
                            }
                            catch
                            {
                                result.Success = false;
                                result.ErrorString = "第" + rowidx + "行生日格式不对！";
                                return result;
                            }
                        }
                        if (!string.IsNullOrEmpty(persontype))
                        {
                            // The category is matched by its display text against RYFL entries;
                            // null means no entry matched.
                            _person.PERSONTYPE = _DicBIZ.FetchDicVal("RYFL", persontype);
                            if (_person.PERSONTYPE == null)
                            {
                                result.Success = false;
                                result.ErrorString = "第" + rowidx + "行未匹配到人员分类文本！";
                                return result;
                            }
                        }
                        _persons.Add(_person);

                        rowidx++;
                    }
                    rowidx = 0;
                    // Inserts stop at the first failure and report its message; persons already
                    // inserted remain.
                    foreach (Person _person in _persons)
                    {
                        _person.ADDTIME = DateTime.Now;
                        _person.EDITTIME = DateTime.Now;
                        // Owner and timestamps are assigned only here, after every row has passed
                        // validation.
                        _person.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                        ExecuteResult _er = _Callano_DbContext.Person.Insert(_person);
                        if (!_er.Success)
                        {
                            result.Success = false;
                            result.ErrorString = _er.ResultString;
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
        /// 导出人员
        /// </summary>
        /// <param name="context"></param>
        public void PersonExportHND(HttpContext context)
        {
            try
            {
                // The file name carries a second-precision timestamp. The file is written under
                // ~/Affix/file/ and then sent as a download.
                string filename = "人员导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
                string filepath = context.Server.MapPath("~/Affix/file/") + filename;
                ExcelHelper _ExcelHelper = new ExcelHelper(filepath);
                string where = string.Empty;
                string ryfl = context.Request["RYFL"];
                // RYFL, when given, adds a category condition. Non-numeric text throws in
                // Convert.ToInt32, and the exception is written back as text.
                if (!string.IsNullOrEmpty(ryfl))
                {
                    where = "persontype=" + Convert.ToInt32(ryfl);
                }
                // The query renames the columns to the same Chinese headers ImportPerson reads and
                // maps sex 1 and 0 to 男 and 女, with anything else blank. It resolves the category
                // through the database function fetchdic, formats the birthday as year-month-day,
                // and keeps only the current user's persons in ID order.
                string sql = "select personname as 姓名,(case when sex=1 THEN '男' when sex=0 THEN '女' else '' end) as 性别,phone as 手机号,email as 邮箱,fetchdic(" + SessionBIZ.FetchCurrUser().ID +",persontype,'RYFL') as 人员分类,date_format(BIRTHDAY, '%Y-%m-%d') as 生日,INTRO as 个人简介 from person where " + (string.IsNullOrEmpty(where) ? "" : (where + " and ")) + "userid=" + SessionBIZ.FetchCurrUser().ID + " order by id asc";
                DataTable _dt = _Callano_DbContext.Person.FetchDataTable(sql);
                // The download starts only when DataTableToExcel returns a positive count;
                // otherwise the response stays empty.
                if (_ExcelHelper.DataTableToExcel(_dt, "人员", true) > 0)
                {
                    HttpHelper.DownLoadFile(filename, filepath);
                }
            }
            catch (Exception ex)
            {
                // Errors are written as plain text containing the full exception, not as JSON.
                context.Response.Write("对不起，导出异常：" + ex.ToString());
            }
        }
        #endregion

    }
}

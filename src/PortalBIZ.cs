/*
 * Serves a portal's account pages and its dashboard. The login, registration, feedback and
 * password-reset handlers take an HttpContext, read named request fields, pass them to an overload
 * that returns a Result, and write that Result back as JSON. The dashboard methods query the rows
 * of the user held in the session, through SQL strings run by _Callano_DbContext. FetchPortalObj
 * sets _Count_Type before it calls the chart methods, because each of them reads it to choose a
 * time window. The reset flow needs Send_Updatepwd_Checkemail to store a code and a send time
 * before ChangePwdHND checks them, and the static _wrongCodeCount is shared by every instance and
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Model;
using Futil;
using System.Web;
using Fdb;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Data.SqlClient;
using System.IO;
using System.Data;

namespace Business
{
    public class PortalBIZ
    {
        /// <summary>
        /// Counts wrong reset-code guesses per user ID across all requests, so a concurrent
        /// dictionary is used. ChangePwdTest adds to it and removes a key only when that user's
        /// count reaches five. The key is the user ID alone, so counts carry over from one sent
        /// code to the next.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<int, int> _wrongCodeCount = new System.Collections.Concurrent.ConcurrentDictionary<int, int>();

        /// <summary>
        /// Returns a fixed year literal; the clock is not read.
        /// </summary>
        public int GetPubMaxYear()
        {
            return 2022;
        }

        /// <summary>
        /// Lists documents from the year given, newest first, that belong to a user matched by a
        /// USERTYPE of 1, not to the session user. Returns an empty list when no such user is
        /// found.
        /// </summary>
        public List<Model.Doc> GetPubList(int year)
        {
            List<Model.Doc> list = new List<Model.Doc>();
            Users fuser = new Users();
            fuser.USERTYPE = 1;
            // Fetch is given a filter object with only USERTYPE set, and its result decides whose
            // documents are read.
            Users user = _Callano_DbContext.Users.Fetch(fuser);
            if (user == null)
                return list;
            // The subquery resolves the document type code from a dic row that has the given name
            // and belongs to the same user, so the results depend on that dic row existing for
            // that user.
            list = _Callano_DbContext.Doc.FetchList("select * from doc where userid=" + user.ID + " and doctype=(select diccode from dic where dicname='FYY版本升级' and userid="+user.ID+") and year(addtime)=" + year + " order by addtime desc");
            return list;
        }

        /// <summary>
        /// Reports whether the keep-login marker cookie set by LoginHND is present with the value
        /// "1". Success is true only in that case, and OBJ is "1" when, in addition, the session
        /// user's login name equals "siteadmin". Every other case, including a missing cookie,
        /// writes Success false.
        /// </summary>
        public void PreLoginHND(HttpContext context)
        {
            Result result = new Result();
            HttpCookie cookie = HttpContext.Current.Request.Cookies["bralevan_is_no_login_cookie"];
            if (cookie != null)
            {
                if (cookie.Value == "1")
                {
                    result.Success = true;
                    Users user = SessionBIZ.FetchCurrUser();
                    if (user != null && user.LOGINNAME.Equals("siteadmin"))
                    {
                        result.OBJ = "1";
                    }
                }
                else
                {
                    result.Success = false;
                }
            }
            else
            {
                result.Success = false;
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// Reads the YHM and PWD fields and rejects an empty login name before any database access.
        /// Any exception thrown by the core overload is caught here, and its text is written back
        /// in ErrorString instead of surfacing as a server error.
        /// </summary>
        public void LoginHND(HttpContext context)
        {
            Users user = new Users();
            user.LOGINNAME = context.Request["YHM"];
            user.PASSWORD = context.Request["PWD"];
            Result result = new Result();
            try
            {
                if (string.IsNullOrEmpty(user.LOGINNAME))
                {
                    result.Success = false;
                    result.ErrorString = "用户名未捕获到";
                }
                else
                {
                    result = LoginHND(context, user);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString() + " " + ex.StackTrace;
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// Signs in with a login name or an email address. The same typed value is tried first as
        /// LOGINNAME and then as EMAIL, and both tries carry the hashed password. On success a new
        /// token is stored on the user row, inserted as a UserToken row, put in a cookie, and the
        /// session user is set. Precondition: user.PASSWORD holds the plain-text password, because
        /// it is hashed here.
        /// </summary>
        public Result LoginHND(HttpContext context, Users user)
        {
            string nologin = context.Request["NOLOGIN"];//是否保持登录
            Result result = new Result();
            Users checkuser = new Users();
            // Copies the typed login name into the EMAIL filter so that one input field accepts
            // either form.
            checkuser.EMAIL = user.LOGINNAME;
            // The hash is computed before both Fetch calls, so both filters compare against the
            // stored hash.
            user.PASSWORD = FormsAuthentication.HashPasswordForStoringInConfigFile(user.PASSWORD, "MD5");
            checkuser.PASSWORD = user.PASSWORD;
            // The user variable is overwritten by the fetched row, or by null, which sends control
            // on to the email attempt below.
            user = _Callano_DbContext.Users.Fetch(user);//用户名登录
            if (user == null)
            {
                user = _Callano_DbContext.Users.Fetch(checkuser);//邮箱登录
            }
            if (user == null)
            {
                result.Success = false;
                result.ErrorString = "账号或密码错误，请重新输入。";
                return result;
            }
            // An account found with ISACTIVE 0 is refused before any token is made.
            if (user.ISACTIVE == 0)
            {
                result.Success = false;
                result.ErrorString = "该账号暂未激活";
                return result;
            }
            if ("siteadmin".Equals(user.LOGINNAME))
            {
                result.OBJ = "1";
            }
            // An uppercase GUID serves as the session token, and it is written to the user row
            // before the UserToken row is inserted. A failed row update returns before the insert
            // runs.
            string sessiontoken = Guid.NewGuid().ToString().ToUpper();
            user.TOKEN = sessiontoken;
            ExecuteResult excresult = _Callano_DbContext.Users.Update(user);
            if (!excresult.Success)
            {
                result.Success = false;
                result.ErrorString = "更新用户状态失败！" + excresult.ResultString;
                return result;
            }
            UserToken token = new UserToken();
            token.USERID = user.ID.ToInt();
            token.TOKEN = sessiontoken;
            token.ADDTIME = DateTime.Now;
            excresult = _Callano_DbContext.UserToken.Insert(token);
            if (!excresult.Success)
            {
                result.Success = false;
                result.ErrorString = "登录令牌创建失败！" + excresult.ResultString;
                return result;
            }
            // The session user is set only after both database writes have succeeded.
            SessionBIZ.SessionUser = user;
            FormsAuthentication.SetAuthCookie(user.LOGINNAME, true);
            HttpCookie cookie = new HttpCookie("bralevan_cookie", sessiontoken);
            cookie.HttpOnly = true;
            // NOLOGIN "1" keeps the token cookie for 7 days and adds the marker cookie that
            // PreLoginHND reads. Otherwise the token cookie lasts 2 days.
            if (nologin == "1")
            {
                // Expiry is counted from DateTime.Today, which is midnight. A login at 15:00 with
                // NOLOGIN "1" therefore gets a cookie expiring at 00:00 seven days on, 6 days and
                // 9 hours later.
                cookie.Expires = DateTime.Today.AddDays(7);
                HttpCookie cookie2 = new HttpCookie("bralevan_is_no_login_cookie", "1");
                cookie2.Expires = DateTime.Today.AddDays(7);
                context.Response.AppendCookie(cookie2);
            }
            else
            {
                cookie.Expires = DateTime.Today.AddDays(2);
            }
            context.Response.AppendCookie(cookie);
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Registers a user from the YHM, NC, PWD, EMAIL, SUBSCRIBE and PWD2 fields. On success it
        /// logs the new user in within the same request, so one JSON result covers both steps.
        /// </summary>
        public void RegisterHND(HttpContext context)
        {
            Users user = new Users();
            user.LOGINNAME = context.Request["YHM"];
            user.USERNAME = context.Request["NC"];
            user.PASSWORD = context.Request["PWD"];
            user.EMAIL = context.Request["EMAIL"];

            string subscribe = context.Request["SUBSCRIBE"];
            // SUBSCRIBE must be the exact lowercase string "true" to give USERTYPE 100; any other
            // value, null included, gives 0.
            user.USERTYPE = "true".Equals(subscribe) ? 100 : 0;

            string pwd2 = context.Request["PWD2"];
            Result result = RegisterHND(user, pwd2);
            if (result.Success == true)
            {
                // The registration overload replaced PASSWORD with its hash, and LoginHND hashes
                // again. The plain password is therefore restored from pwd2, which RegisterTest
                // has already proved equal to it.
                user.PASSWORD = pwd2;
                result = LoginHND(context, user);
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
        }

        /// <summary>
        /// Validates with RegisterTest and then inserts the user as active, with a hashed password,
        /// a new GUID, a default DIYCODE and both timestamps. A second update then stores USERCODE,
        /// which needs the new ID. The error tags "01" and "02" tell an insert failure from a
        /// failure of that follow-up update.
        /// </summary>
        public Result RegisterHND(Users user, string pwd2)
        {                       
            Result result = RegisterTest(user, pwd2);            
            if (!result.Success)
                return result;
            user.USERGUID = Guid.NewGuid().ToString();
            user.PASSWORD = FormsAuthentication.HashPasswordForStoringInConfigFile(user.PASSWORD, "MD5");
            user.ISACTIVE = 1;
            // FetchLastest and the dashboard read the characters of DIYCODE at positions 0 to 5 as
            // '1'-or-not switches. This default gives a new user their starting set of modules.
            user.DIYCODE = "01000010100010010001010010000000000001000111000110000101000001010000";
            user.ADDTIME = DateTime.Now;
            user.EDITTIME = DateTime.Now;
            ExecuteResult excresult = _Callano_DbContext.Users.Insert(user);
            if (excresult.Success)
            {
                user.ID = excresult.ID;
                // Year plus ID is string concatenation, not addition. Year YYYY with ID 57 gives
                // "YYYY57".
                user.USERCODE = DateTime.Now.Year + user.ID.ToString();
                excresult = _Callano_DbContext.Users.Update(user);
                if (!excresult.Success)
                    result.ErrorString = "02";
                // The default dic rows are created once the insert has succeeded, even when the
                // USERCODE update failed.
                _DicBIZ.CreateDefaultDic(user);
            }
            else
            {
                result.ErrorString = "01";
            }
            // Success mirrors the last database call. When the update fails, the insert has still
            // happened, yet the result reports failure with "(02)".
            result.Success = excresult.Success;
            if (!excresult.Success)
            {
                result.ErrorString = "(" + result.ErrorString + ")注册失败！请联系服务商！";
            }
            return result;
        }

        /// <summary>
        /// Checks the registration fields in a fixed order and returns the message of the first
        /// failure. The login name must be 1 to 20 characters of letters, digits or underscore and
        /// not already used. The nickname must pass ValidateHelper.CheckStringChinese and have at
        /// most 4 characters. The password must be 6 to 10 characters from the same set and equal
        /// to pwd2. The email must have at most 20 characters, match the pattern, and not already
        /// be used.
        /// </summary>
        public Result RegisterTest(Users user, string pwd2)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(user.LOGINNAME))
            {
                result.ErrorString = "请输入用户名！";
                result.Success = false;
                return result;
            }
            if (user.LOGINNAME.Length > 20)
            {
                result.ErrorString = "用户名不得超过20个字符！";
                result.Success = false;
                return result;
            }
            // The same anchored pattern object is reused below for the password, so both fields
            // share one character set.
            Regex reg = new Regex("^[A-Za-z0-9_]+$");
            if (!reg.IsMatch(user.LOGINNAME))
            {
                result.ErrorString = "用户名必须是字母，数字和下划线！";
                result.Success = false;
                return result;
            }
            // The uniqueness query runs before the nickname and password checks, so a taken name
            // is reported even when the other fields are also wrong.
            if (_Callano_DbContext.Users.Fetch(new Users() { LOGINNAME = user.LOGINNAME }) != null)
            {
                result.ErrorString = "用户名已存在！";
                result.Success = false;
                return result;
            }

            if (string.IsNullOrEmpty(user.USERNAME))
            {
                result.ErrorString = "请输入昵称！";
                result.Success = false;
                return result;
            }

            if (!ValidateHelper.CheckStringChinese(user.USERNAME))
            {
                result.ErrorString = "昵称不是汉字！";
                result.Success = false;
                return result;
            }
            if (user.USERNAME.Length > 4)
            {
                result.ErrorString = "昵称不得超过4个汉字！";
                result.Success = false;
                return result;
            }
            if (string.IsNullOrEmpty(user.PASSWORD))
            {
                result.ErrorString = "请输入密码！";
                result.Success = false;
                return result;
            }
            // Length is checked before the character set, so "ab" reports the length message
            // rather than the charset one.
            if (user.PASSWORD.Length < 6 || user.PASSWORD.Length > 10)
            {
                result.ErrorString = "密码必须在6到10个字符之间！";
                result.Success = false;
                return result;
            }
            if (!reg.IsMatch(user.PASSWORD))
            {
                result.ErrorString = "密码必须是字母，数字和下划线！";
                result.Success = false;
                return result;
            }
            if (!user.PASSWORD.Equals(pwd2))
            {
                result.ErrorString = "两次密码输入不一致！";
                result.Success = false;
                return result;
            }
            if (string.IsNullOrEmpty(user.EMAIL))
            {
                result.ErrorString = "请输入邮箱！";
                result.Success = false;
                return result;
            }
            if (user.EMAIL.Length > 20)
            {
                result.ErrorString = "邮箱不得超过20个字符！";
                result.Success = false;
                return result;
            }
            reg = new Regex(@"\w{1,}@\w{1,}\.\w{1,}");
            if (!reg.IsMatch(user.EMAIL))
            {
                result.ErrorString = "邮箱格式不正确！";
                result.Success = false;
                return result;
            }
            if (_Callano_DbContext.Users.Fetch(new Users() { EMAIL = user.EMAIL }) != null)
            {
                result.ErrorString = "邮箱已存在！";
                result.Success = false;
                return result;
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Clears the session user, forms authentication and the ASP.NET session. It then makes the
        /// browser drop both portal cookies and redirects to the login page.
        /// </summary>
        public void LogoutHND(HttpContext context)
        {
            SessionBIZ.SessionUser = null;
            FormsAuthentication.SignOut();
            context.Session.Abandon();
            HttpContext.Current.Session.Clear();
            HttpContext.Current.Session.RemoveAll();
            // The cookies are first removed from the outgoing collection and then re-added with a
            // past expiry and a filler value. The browser receives only the expired versions,
            // which makes it delete its stored cookies.
            context.Response.Cookies.Remove("bralevan_cookie");
            context.Response.Cookies.Remove("bralevan_is_no_login_cookie");
            HttpCookie cookie = new HttpCookie("bralevan_cookie");
            cookie.Value = "$$$$$$$$$$$$$";
            cookie.Expires = DateTime.Now.AddDays(-1);
            context.Response.Cookies.Add(cookie);
            HttpCookie cookie2 = new HttpCookie("bralevan_is_no_login_cookie");
            cookie2.Value = "$$$$$$$$$$$$$";
            cookie2.Expires = DateTime.Now.AddDays(-1);
            context.Response.Cookies.Add(cookie2);
            // Response.Redirect with its default arguments ends the response, so no code placed
            // after this line would run.
            context.Response.Redirect("~/login.html");
        }

        /// <summary>
        /// Builds a Suggestion from the XM, EMAIL and CONTENT fields and writes back the validated
        /// insert result.
        /// </summary>
        public void FeedbackHND(HttpContext context)
        {
            Suggestion suggestion = new Suggestion();
            suggestion.USERNAME = context.Request["XM"];
            suggestion.EMAIL = context.Request["EMAIL"];
            suggestion.CONTENT = context.Request["CONTENT"];
            Result result = FeedbackHND(context, suggestion);
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));            
        }

        /// <summary>
        /// Validates the suggestion, stamps ADDTIME and inserts it. ErrorString is copied from the
        /// insert result even when the insert succeeds. CONTENT is not checked.
        /// </summary>
        public Result FeedbackHND(HttpContext context, Suggestion suggestion)
        {
            Result result = FeedbackTest(suggestion);
            if (!result.Success)
                return result;
            suggestion.ADDTIME = DateTime.Now;
            ExecuteResult excresult = _Callano_DbContext.Suggestion.Insert(suggestion);
            result.Success = excresult.Success;
            result.ErrorString = excresult.ResultString;
            return result;
        }

        /// <summary>
        /// Name and email are checked for presence first, then for a 20-character limit, then the
        /// email against the same unanchored pattern used at registration.
        /// </summary>
        public Result FeedbackTest(Suggestion suggestion)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(suggestion.USERNAME))
            {
                result.ErrorString = "请输入姓名！";
                result.Success = false;
                return result;
            }
            if (string.IsNullOrEmpty(suggestion.EMAIL))
            {
                result.ErrorString = "请输入邮箱！";
                result.Success = false;
                return result;
            }
            if (suggestion.USERNAME.Length > 20)
            {
                result.ErrorString = "姓名不得超过20个字符！";
                result.Success = false;
                return result;
            }
            if (suggestion.EMAIL.Length > 20)
            {
                result.ErrorString = "邮箱不得超过20个字符！";
                result.Success = false;
                return result;
            }
            Regex reg = new Regex(@"\w{1,}@\w{1,}\.\w{1,}");
            if (!reg.IsMatch(suggestion.EMAIL))
            {
                result.ErrorString = "邮箱格式不正确！";
                result.Success = false;
                return result;
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Entry point for sending a reset code to the email address in the EMAIL field.
        /// </summary>
        public void Send_Updatepwd_Checkemail(HttpContext context)
        {
            Users user = new Users();
            user.EMAIL = context.Request["EMAIL"];
            Result result = Send_Updatepwd_CheckemailHND(context, user);
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));            
        }
        /// <summary>
        /// ForgotPwdTest finds the account, sets user.ID on it and puts the login name in OBJ. A
        /// six-digit code and the send time are then written to that row before the mail settings
        /// are read, so a settings or mail failure still leaves a valid code stored.
        /// </summary>
        public Result Send_Updatepwd_CheckemailHND(HttpContext context, Users user)
        {
            Result result = ForgotPwdTest(user);
            if (!result.Success)
                return result;
            byte[] randombytes = new byte[4];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(randombytes);
            }
            string userloginname = result.OBJ;
            // A uint modulo 900000, plus 100000, lands in 100000 to 999999. For example, a random
            // value of 1234567 gives 1234567 % 900000 = 334567, so the code is 434567.
            int checkcode = 100000 + (int)(BitConverter.ToUInt32(randombytes, 0) % 900000);
            user.EMAILTESTCODE = checkcode.ToString();
            user.EMAILTESTTIME = DateTime.Now;
            user.EDITTIME = DateTime.Now;
            // The update is made from a Users object carrying only ID, EMAIL and the three fields
            // set above, which records the code that ChangePwdTest later compares.
            ExecuteResult excresult = _Callano_DbContext.Users.Update(user);
            result.Success = excresult.Success;
            result.ErrorString = excresult.ResultString;            
            if (!result.Success)
            {
                return result;
            }
            // The decrypted setting must split on '#' into exactly five parts: sender account,
            // password, port, from address and sender name. An empty setting decrypts to "", and
            // "".Split('#') gives one part, so it fails here.
            string[] mailset = Decrypt(SettingBIZ.EMTOKEN).Split('#');
            if (mailset.Length != 5) { result.Success = false; result.ErrorString = "请正确配置！"; return result; }
            string username = mailset[0];
            string email = user.EMAIL;
            string subject = "OKTODO-密码找回验证";
            string content = "";
            string password = mailset[1];
            string host = mailset[2];
            // The variable named host holds the third part, which must be an integer because it is
            // used as the port.
            if (!ValidateHelper.IsInt(host))
            {
                result.Success = false;
                result.ErrorString = "请正确配置端口号！";
                return result;
            }
            int port = Convert.ToInt32(host);
            string from = mailset[3];
            string sendername = mailset[4];
            content = "<html><body>欢迎使用OKTODO！你正在修改用户名【" + userloginname + "】的密码。验证码:" + checkcode + "&nbsp;(30分钟内有效)</body></html>";
            // MailHelper.Send's result becomes this method's result, so a send failure reports
            // that helper's message.
            result = MailHelper.Send(username, email, subject, content,password, port,from, sendername);
            if (!result.Success)
            {
                return result;
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Validates the email the same way as registration, but requires the address to exist. As
        /// a side effect it writes the found ID into user.ID and returns the login name in OBJ, and
        /// the sending method relies on both.
        /// </summary>
        public Result ForgotPwdTest(Users user)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(user.EMAIL))
            {
                result.ErrorString = "请输入邮箱！";
                result.Success = false;
                return result;
            }
            if (user.EMAIL.Length > 20)
            {
                result.ErrorString = "邮箱不得超过20个字符！";
                result.Success = false;
                return result;
            }
            Regex reg = new Regex(@"\w{1,}@\w{1,}\.\w{1,}");
            if (!reg.IsMatch(user.EMAIL))
            {
                result.ErrorString = "邮箱格式不正确！";
                result.Success = false;
                return result;
            }
            Users olduser = _Callano_DbContext.Users.Fetch(new Users() { EMAIL = user.EMAIL });
            if (olduser == null)
            {
                result.ErrorString = "邮箱不存在！";
                result.Success = false;
                return result;
            }
            user.ID = olduser.ID;
            result.Success = true;
            result.OBJ = olduser.LOGINNAME;
            return result;
        }

        /// <summary>
        /// Reads the EMAIL, PWD, CHECKCODE and PWD2 fields for the reset step that follows a sent
        /// code.
        /// </summary>
        public void ChangePwdHND(HttpContext context)
        {
            Users user = new Users();
            user.EMAIL = context.Request["EMAIL"];
            user.PASSWORD = context.Request["PWD"];
            user.EMAILTESTCODE = context.Request["CHECKCODE"];
            string pwd2 = context.Request["PWD2"];
            Result result = ChangePwdHND(context, user, pwd2);
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));           
        }

        /// <summary>
        /// After ChangePwdTest passes, and has filled user.ID, the new password is hashed and the
        /// stored code is cleared. Because ChangePwdTest rejects an empty stored code, the same
        /// code cannot be used twice. EMAILTESTTIME is reset to DateTime.MinValue in the same
        /// update.
        /// </summary>
        public Result ChangePwdHND(HttpContext context, Users user, string pwd2)
        {
            Result result = ChangePwdTest(user, pwd2);
            if (!result.Success)
                return result;
            user.PASSWORD = FormsAuthentication.HashPasswordForStoringInConfigFile(user.PASSWORD, "MD5");
            user.EMAILTESTCODE = "";
            user.EMAILTESTTIME = DateTime.MinValue;
            user.EDITTIME = DateTime.Now;
            ExecuteResult excresult = _Callano_DbContext.Users.Update(user);
            result.Success = excresult.Success;
            result.ErrorString = excresult.ResultString;

            return result;
        }

        /// <summary>
        /// Checks a reset in this order: a code was entered, the email belongs to an account, the
        /// code matches the stored one, the code is under 30 minutes old, and the new password
        /// follows the registration rules and equals pwd2. The check copies the account's ID into
        /// user.ID for the update that follows.
        /// </summary>
        public Result ChangePwdTest(Users user, string pwd2)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(user.EMAILTESTCODE))
            {
                result.ErrorString = "请输入验证码！";
                result.Success = false;
                return result;
            }
            Users olduser = _Callano_DbContext.Users.Fetch(new Users() { EMAIL = user.EMAIL });
            if (olduser == null)
            {
                result.ErrorString = "邮箱不存在！";
                result.Success = false;
                return result;
            }
            user.ID = olduser.ID;
            // An empty stored code always fails, so a code cleared by a reset or by too many wrong
            // guesses cannot match even an empty input.
            if (string.IsNullOrEmpty(olduser.EMAILTESTCODE) || olduser.EMAILTESTCODE != user.EMAILTESTCODE)
            {
                //验证码输错5次即作废，需重新发送
                if (!string.IsNullOrEmpty(olduser.EMAILTESTCODE) && _wrongCodeCount.AddOrUpdate(olduser.ID, 1, (k, n) => n + 1) >= 5)
                {
                    // AddOrUpdate returns the new count, so guesses 1 to 4 only count up. The
                    // fifth wrong guess clears the stored code and drops the counter. Later
                    // guesses then hit an empty stored code, fail without counting, and a new code
                    // must be sent.
                    _Callano_DbContext.Users.Update(new Users() { ID = olduser.ID, EMAILTESTCODE = "" });
                    int n0;
                    _wrongCodeCount.TryRemove(olduser.ID, out n0);
                }
                result.ErrorString = "验证码无效！";
                result.Success = false;
                return result;
            }
            // The time is read as Value on the assumption that a non-empty code was stored
            // together with its send time. A code sent at 10:00 is refused at 10:31, while exactly
            // 30 minutes still passes because the test is strictly greater.
            TimeSpan sendtime = DateTime.Now - olduser.EMAILTESTTIME.Value;
            if (sendtime.TotalMinutes > 30)
            {
                result.ErrorString = "验证码已经失效！";
                result.Success = false;
                return result;
            }

            if (string.IsNullOrEmpty(user.PASSWORD))
            {
                result.ErrorString = "请输入新密码！";
                result.Success = false;
                return result;
            }
            if (string.IsNullOrEmpty(pwd2))
            {
                result.ErrorString = "请输入确认密码！";
                result.Success = false;
                return result;
            }
            if (user.PASSWORD.Length < 6 || user.PASSWORD.Length > 10)
            {
                result.ErrorString = "密码必须在6到10个字符之间！";
                result.Success = false;
                return result;
            }
            Regex reg = new Regex("^[A-Za-z0-9_]+$");
            if (!reg.IsMatch(user.PASSWORD))
            {
                result.ErrorString = "密码必须是字母，数字和下划线！";
                result.Success = false;
                return result;
            }
            if (!user.PASSWORD.Equals(pwd2))
            {
                result.ErrorString = "两次密码输入不一致！";
                result.Success = false;
                return result;
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Counts Message rows with STATUS 0 whose receiver is the session user, and returns 0 when
        /// the query gives null or an empty value.
        /// </summary>
        public int FetchMsgCount()
        {
            string strsql = "select count(1) from Message where STATUS=0 and RECEIVER_ID=" + SessionBIZ.FetchCurrUser().ID.ToInt();
            object obj = _Callano_DbContext.Message.FetchDataObject(strsql);
            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
            {
                return Convert.ToInt32(obj);
            }
            return 0;
        }

        /// <summary>
        /// Lists top-level plans (pid 0) with PLANSTATUS 1 or 2 whose start day has begun, newest
        /// first, each wrapped in PlanEx. STR_TO_DATE(DATE_FORMAT(...)) cuts starttime to midnight.
        /// A plan starting at 18:00 today therefore compares as today 00:00 and is listed in the
        /// morning as well.
        /// </summary>
        public List<Model.PlanEx> FetchTodoPlan()
        {
            string strsql = "select * from plan where pid=0 and STR_TO_DATE(DATE_FORMAT(starttime, '%Y-%m-%d'), '%Y-%m-%d')<='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' and PLANSTATUS>-100 and (PLANSTATUS=1 or PLANSTATUS=2) ";
            strsql += " and userid=" + SessionBIZ.FetchCurrUser().ID;
            strsql += " order by starttime desc,id desc";
            List<Model.Plan> list = _Callano_DbContext.Plan.FetchList(strsql);
            List<Model.PlanEx> retlist = new List<Model.PlanEx>();
            foreach (Plan plan in list)
            {
                PlanEx planex = new PlanEx(plan);
                retlist.Add(planex);
            }
            return retlist;
        }

        /// <summary>
        /// Same selection as FetchTodoPlan, but for child rows (pid greater than 0) rather than
        /// top-level plans.
        /// </summary>
        public List<Model.PlanEx> FetchTodoTask()
        {
            string strsql = "select * from plan where pid>0 and STR_TO_DATE(DATE_FORMAT(starttime, '%Y-%m-%d'), '%Y-%m-%d')<='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' and PLANSTATUS>-100 and (PLANSTATUS=1 or PLANSTATUS=2) ";
            strsql += " and userid=" + SessionBIZ.FetchCurrUser().ID;
            strsql += " order by starttime desc,id desc";
            List<Model.Plan> list = _Callano_DbContext.Plan.FetchList(strsql);
            List<Model.PlanEx> retlist = new List<Model.PlanEx>();
            foreach (Plan plan in list)
            {
                PlanEx planex = new PlanEx(plan);
                retlist.Add(planex);
            }
            return retlist;
        }

        /// <summary>
        /// Starred plans of the session user, newest added first, leaving out rows with PLANSTATUS
        /// at or below -100, as the other plan queries here do.
        /// </summary>
        public List<Model.Plan> FetchStarPlan()
        {
            string strsql = "select * from Plan where star=1 and userid=" + SessionBIZ.FetchCurrUser().ID + " and PLANSTATUS>-100 order by addtime desc";
            return _Callano_DbContext.Plan.FetchList(strsql);
        }

        /// <summary>
        /// Starred events of the session user, newest added first, with no status filter.
        /// </summary>
        public List<Model.Events> FetchStarEvent()
        {
            string strsql = "select * from Events where star=1 and userid=" + SessionBIZ.FetchCurrUser().ID + " order by addtime desc";
            return _Callano_DbContext.Events.FetchList(strsql);
        }

        public List<Model.Account> FetchStarAccount()
        {
            string strsql = "select * from Account where star=1 and userid=" + SessionBIZ.FetchCurrUser().ID + " order by addtime desc";
            return _Callano_DbContext.Account.FetchList(strsql);
        }

        public List<Model.Doc> FetchStarDoc()
        {
            string strsql = "select * from Doc where star=1 and userid=" + SessionBIZ.FetchCurrUser().ID + " order by addtime desc";
            return _Callano_DbContext.Doc.FetchList(strsql);
        }

        public List<Model.Person> FetchStarPerson()
        {
            string strsql = "select * from Person where star=1 and userid=" + SessionBIZ.FetchCurrUser().ID + " order by addtime desc";
            return _Callano_DbContext.Person.FetchList(strsql);
        }

        /// <summary>
        /// Totals the characters of CONTENT2 over the user's diary rows. SUM over no rows yields
        /// SQL NULL, which may arrive as null or as DBNull, whose ToString is "", so both cases
        /// return 0.
        /// </summary>
        public int FetchDiaryCharNum()
        {
            string strsql = "select sum(char_length(CONTENT2)) as charcount from diary where userid=" + SessionBIZ.FetchCurrUser().ID;
            object obj = _Callano_DbContext.Diary.FetchDataObject(strsql);
            if (obj == null)
                return 0;
            if (string.IsNullOrEmpty(obj.ToString()))
            {
                return 0;
            }
            return Convert.ToInt32(obj.ToString());
        }

        /// <summary>
        /// Sums WORKTIME over the user's plans still above status -100 and turns it into hours with
        /// two decimals. A total of 135 gives 135 / 60 = 2.25 and returns "2.25"; no rows or a zero
        /// total returns "0".
        /// </summary>
        public string FetchPlanWorkTime()
        {
            string strsql = "select sum(WORKTIME) from plan where userid=" + SessionBIZ.FetchCurrUser().ID + " and PLANSTATUS>-100";
            object obj = _Callano_DbContext.Diary.FetchDataObject(strsql);
            if (obj == null)
                return "0";
            if (string.IsNullOrEmpty(obj.ToString()))
            {
                return "0";
            }
            decimal i = Convert.ToInt32(obj.ToString());
            if (i == 0)
            {
                return "0";
            }
            i = i / 60;
            return i.ToString("F2");
        }

        /// <summary>
        /// Returns an income or expense total, in currency units with two decimals, for the starred
        /// account book. Codes 1 and 2 cover today, 3 and 4 this month, 5 and 6 this year, 7 and 8
        /// all time; odd codes select bigtype 1 and even codes bigtype 2. With no starred ZBFL dic
        /// it returns a text message instead of a number. FetchPortalObj passes only 1 to 8.
        /// </summary>
        public string FetchSumMoney(int sum_type)
        {
            string strwhere2 = string.Empty;
            Dic bookdic = _DicBIZ.FetchDicByWhere("ZBFL", "ISSTAR=1");
            if (bookdic != null)
            {
                strwhere2 = " and BOOKCODE=" + bookdic.DICCODE;
            }
            else
            {
                return "未选择当前账本！";
            }
            string strsql = string.Empty;
            switch (sum_type)
            {
                case 1:
                    //今日收入
                    strsql = "select sum(money) from account where year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and bigtype=1 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
                case 2:
                    //今日支出
                    strsql = "select sum(money) from account where year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and bigtype=2 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
                case 3:
                    //本月收入
                    strsql = "select sum(money) from account where year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and bigtype=1 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
                case 4:
                    //本月支出
                    strsql = "select sum(money) from account where year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and bigtype=2 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
                case 5:
                    //本年收入
                    strsql = "select sum(money) from account where year(whentime)=" + DateTime.Now.Year + " and bigtype=1 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
                case 6:
                    //本年支出
                    strsql = "select sum(money) from account where year(whentime)=" + DateTime.Now.Year + " and bigtype=2 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
                case 7:
                    //累计收入
                    strsql = "select sum(money) from account where bigtype=1 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
                case 8:
                    //累计支出
                    strsql = "select sum(money) from account where bigtype=2 and userid=" + SessionBIZ.FetchCurrUser().ID + strwhere2;
                    break;
            }
            // Appended after the switch so that every case leaves out rows whose NOJRSZ is set to
            // anything other than 0.
            strsql += " and (nojrsz is null or NOJRSZ=0)";
            object obj = _Callano_DbContext.Diary.FetchDataObject(strsql);
            if (obj == null)
                return "0.00";
            if (string.IsNullOrEmpty(obj.ToString()))
            {
                return "0.00";
            }
            decimal i = Convert.ToDecimal(obj.ToString());
            if (i == 0)
            {
                return "0.00";
            }
            // Amounts are stored in hundredths. A sum of 123456 gives 1234.56 and returns
            // "1234.56".
            i = i / 100;
            return i.ToString("F2");
        }

        /// <summary>
        /// Same character total as FetchDiaryCharNum, taken over the user's doc rows.
        /// </summary>
        public int FetchDocCharNum()
        {
            string strsql = "select sum(char_length(CONTENT2)) as charcount from doc where userid=" + SessionBIZ.FetchCurrUser().ID;
            object obj = _Callano_DbContext.Diary.FetchDataObject(strsql);
            if (obj == null)
                return 0;
            if (string.IsNullOrEmpty(obj.ToString()))
            {
                return 0;
            }
            return Convert.ToInt32(obj.ToString());
        }

        /// <summary>
        /// Builds the "recently edited" list from the modules switched on in the user's DIYCODE:
        /// characters 0 to 5 stand for diary, plan, event, account, doc and person. Each module
        /// adds its rows from the last 10 days as TKey items with a label, the row ID, a view page
        /// and EDITTIME. The merged list is sorted newest first and cut to 11. A non-empty DIYCODE
        /// shorter than six characters throws here.
        /// </summary>
        public List<TKey> FetchLastest()
        {
            List<TKey> list = new List<TKey>();
            if (string.IsNullOrEmpty(SessionBIZ.FetchCurrUser().DIYCODE))
                return list;
            if (SessionBIZ.FetchCurrUser().DIYCODE[0] == '1')
            {
                List<Diary> diarylist = FetchLastestDiary();
                foreach (Diary item in diarylist)
                {
                    TKey obj = new TKey();
                    obj.name = "【日记】" + item.CONTENT2;
                    obj.value = item.ID.ToString();
                    obj.type = "diaryview.html";
                    obj.time = item.EDITTIME;
                    list.Add(obj);
                }
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[1] == '1')
            {
                List<Plan> planlist = FetchLastestPlan();
                foreach (Plan item in planlist)
                {
                    TKey obj = new TKey();
                    obj.name = "【计划】" + item.PLANNAME;
                    obj.value = item.ID.ToString();
                    obj.type = "planview.html";
                    obj.time = item.EDITTIME;
                    list.Add(obj);
                }
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[2] == '1')
            {
                List<Events> eventlist = FetchLastestEvents();
                foreach (Events item in eventlist)
                {
                    TKey obj = new TKey();
                    // An event with no text is labelled through two dic lookups: the top-level SJ
                    // entry under parent 0 for BIGTYPE, then its child for SMALLTYPE. If either
                    // lookup is missing, name stays unset while the item is still added.
                    if (string.IsNullOrEmpty(item.CONTENT2))
                    {
                        Dic pdic = _DicBIZ.FetchDic("SJ", 0, item.BIGTYPE.ToInt());
                        if (pdic != null)
                        {
                            Dic cdic = _DicBIZ.FetchDic("SJ", pdic.ID.ToInt(), item.SMALLTYPE.ToInt());
                            if (cdic != null)
                            {
                                obj.name = "【事件】" + cdic.DICNAME;
                            }
                        }
                    }
                    else
                    {
                        obj.name = "【事件】" + item.CONTENT2;
                    }
                    obj.value = item.ID.ToString();
                    obj.type = "eventview.html";
                    obj.time = item.EDITTIME;
                    list.Add(obj);
                }
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[3] == '1')
            {
                List<Account> accountlist = FetchLastestAccount();
                foreach (Account item in accountlist)
                {
                    TKey obj = new TKey();
                    // MONEY is in hundredths, so 2550 is shown as "25.50元 " followed by the entry
                    // text.
                    obj.name = "【记账】" + Convert.ToDouble(item.MONEY / 100d).ToString("F2") + "元 " + item.CONTENT2;
                    obj.value = item.ID.ToString();
                    obj.type = "accountview.html";
                    obj.time = item.EDITTIME;
                    list.Add(obj);
                }
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[4] == '1')
            {
                List<Doc> doclist = FetchLastestDoc();
                foreach (Doc item in doclist)
                {
                    TKey obj = new TKey();
                    obj.name = "【文档】" + item.TITLE;
                    obj.value = item.ID.ToString();
                    obj.type = "docview.html";
                    obj.time = item.EDITTIME;
                    list.Add(obj);
                }
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[5] == '1')
            {
                List<Person> personlist = FetchLastestPerson();
                foreach (Model.Person item in personlist)
                {
                    TKey obj = new TKey();
                    obj.name = "【人员】" + item.PERSONNAME;
                    obj.value = item.ID.ToString();
                    obj.type = "personview.html";
                    obj.time = item.EDITTIME;
                    list.Add(obj);
                }
            }
            //通过linq排序后取前十一条
            list = list.OrderByDescending(p =>p.time).ToList();
            // Take(11) alone would give the same result for shorter lists; the guard only avoids
            // building a copy.
            if (list.Count >= 11)
            {
                list = list.Take(11).ToList();
            }
            return list;
        }

        /// <summary>
        /// Diary rows of the session user edited in the last 10 days, counted back from the current
        /// time, newest edit first.
        /// </summary>
        public List<Diary> FetchLastestDiary()
        {
            string strsql = "select * from Diary where edittime>='" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + "' and userid=" + SessionBIZ.FetchCurrUser().ID + " order by edittime desc";
            return _Callano_DbContext.Diary.FetchList(strsql);
        }

        /// <summary>
        /// Same 10-day window for plans, leaving out PLANSTATUS at or below -100.
        /// </summary>
        public List<Plan> FetchLastestPlan()
        {
            string strsql = "select * from Plan where edittime>='" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + "' and userid=" + SessionBIZ.FetchCurrUser().ID + " and PLANSTATUS>-100 order by edittime desc";
            return _Callano_DbContext.Plan.FetchList(strsql);
        }

        /// <summary>
        /// Same 10-day window for events, leaving out BIGTYPE at or below -100.
        /// </summary>
        public List<Events> FetchLastestEvents()
        {
            string strsql = "select * from Events where edittime>='" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + "' and userid=" + SessionBIZ.FetchCurrUser().ID + " and BIGTYPE>-100 order by edittime desc";
            return _Callano_DbContext.Events.FetchList(strsql);
        }

        /// <summary>
        /// Same 10-day window for account rows, with no type or book filter, so all books are
        /// included.
        /// </summary>
        public List<Account> FetchLastestAccount()
        {
            string strsql = "select * from Account where edittime>='" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + "' and userid=" + SessionBIZ.FetchCurrUser().ID + " order by edittime desc";
            return _Callano_DbContext.Account.FetchList(strsql);
        }

        /// <summary>
        /// Same 10-day window for doc rows.
        /// </summary>
        public List<Doc> FetchLastestDoc()
        {
            string strsql = "select * from Doc where edittime>='" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + "' and userid=" + SessionBIZ.FetchCurrUser().ID + " order by edittime desc";
            return _Callano_DbContext.Doc.FetchList(strsql);
        }

        /// <summary>
        /// Same 10-day window for person rows.
        /// </summary>
        public List<Person> FetchLastestPerson()
        {
            string strsql = "select * from Person where edittime>='" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + "' and userid=" + SessionBIZ.FetchCurrUser().ID + " order by edittime desc";
            return _Callano_DbContext.Person.FetchList(strsql);
        }

        /// <summary>
        /// Legend built by ChartBIZ from the JHZT dic entries alone, with no query of the user's
        /// data.
        /// </summary>
        public string Fetch_jh_legend_JSON()
        { 
            return _ChartBIZ.Create_Legend_JSON("JHZT");
        }
        /// <summary>
        /// Counts plans per PLANSTATUS in the window chosen by _Count_Type: 0 is today, 1 this
        /// month, 2 this year, and 3 or any other value has no date limit. Each window string ends
        /// in " and " so it can lead the remaining conditions. FetchPortalObj splits the returned
        /// text on '#' and uses parts 1 and 2.
        /// </summary>
        public string Fetch_jh_series_data_JSON()
        {
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and day(addtime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            string strsql = "select PLANSTATUS as name,count(1) as value from plan p where " + whereex + " PLANSTATUS>-100 and userid=" + SessionBIZ.FetchCurrUser().ID + " group by PLANSTATUS";
            return _ChartBIZ.Create_Series_Data_JSON(strsql, "JHZT", string.Empty);
        }

        /// <summary>
        /// Counts events per BIGTYPE, using whentime for the window, and builds the chart from SJ
        /// dic entries restricted to "PID=0". FetchPortalObj uses all three '#'-separated parts.
        /// </summary>
        public string Fetch_sj_series_data_JSON()
        {
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            string strsql = "select BIGTYPE as name,count(1) as value from events where " + whereex + " bigtype>0 and userid=" + SessionBIZ.FetchCurrUser().ID + " group by BIGTYPE";
            return _ChartBIZ.Create_Series_Data_JSON(strsql, "SJ", "PID=0");
        }

        /// <summary>
        /// Sums expense amounts (bigtype 2) per SMALLTYPE for the current book, leaving out rows
        /// with NOJRSZ set to anything other than 0, and labels them from SZ dic entries restricted
        /// to "PID=15".
        /// </summary>
        public string Fetch_zc_series_data_JSON()
        {
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            // Unlike FetchSumMoney, this has no null check on the book. A missing book throws, and
            // FetchPortalObj's catch then fails the whole dashboard result.
            Dic bookdic = _AccountBIZ.FetchCurrBook();
            string strsql = "select SMALLTYPE as name,sum(money) as value from account where " + whereex + "bookcode=" + bookdic.DICCODE + " and bigtype=2 and userid=" + SessionBIZ.FetchCurrUser().ID + " and (nojrsz is null or NOJRSZ=0) group by SMALLTYPE";
            return _ChartBIZ.Create_Series_Data_JSON(strsql, "SZ", "PID=15");
        }

        /// <summary>
        /// Returns the x-axis labels of the enabled modules, in the same order that
        /// Fetch_sl_series_data_JSON appends its counts, so the two lists line up position by
        /// position.
        /// </summary>
        public string Fetch_sl_x_data_JSON()
        {
            if (string.IsNullOrEmpty(SessionBIZ.FetchCurrUser().DIYCODE))
                return string.Empty;
            List<string> keylist = new List<string>();
            if (SessionBIZ.FetchCurrUser().DIYCODE[0] == '1')
            {
                keylist.Add("日记");
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[1] == '1')
            {
                keylist.Add("计划");
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[2] == '1')
            {
                keylist.Add("事件");
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[3] == '1')
            {
                keylist.Add("记账");
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[4] == '1')
            {
                keylist.Add("文档");
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[5] == '1')
            {
                keylist.Add("人员");
            }
            return JsonHelper.SerializeObject(keylist);
        }

        /// <summary>
        /// Counts the user's rows in each enabled module within the _Count_Type window. The date
        /// column differs by table: date for diary, addtime for plan, doc and person, whentime for
        /// events and account. Values are appended in DIYCODE order to match the labels.
        /// </summary>
        public string Fetch_sl_series_data_JSON()
        {
            if (string.IsNullOrEmpty(SessionBIZ.FetchCurrUser().DIYCODE))
                return string.Empty;
            int count = 0;
            object obj = null;
            List<int> values = new List<int>();
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(date)=" + DateTime.Now.Year + " and month(date)=" + DateTime.Now.Month + " and day(date)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(date)=" + DateTime.Now.Year + " and month(date)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(date)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[0] == '1')
            {
                obj = _Callano_DbContext.Diary.FetchDataObject("select count(1) from diary where " + whereex + " userid=" + SessionBIZ.FetchCurrUser().ID);
                if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                {
                    count = Convert.ToInt32(obj.ToString());
                }
                values.Add(count);
            }
            // whereex is rebuilt before each group of tables. The account count reuses the
            // whentime window built for events, so moving these blocks breaks the column each
            // table is filtered on.
            whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and day(addtime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[1] == '1')
            {
                obj = _Callano_DbContext.Plan.FetchDataObject("select count(1) from plan where " + whereex + " pid=0 and userid=" + SessionBIZ.FetchCurrUser().ID + " and planstatus>-100");
                if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                {
                    count = Convert.ToInt32(obj.ToString());
                }
                values.Add(count);
            }
            whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[2] == '1')
            {
                obj = _Callano_DbContext.Diary.FetchDataObject("select count(1) from events where " + whereex + " bigtype>0 and userid=" + SessionBIZ.FetchCurrUser().ID);
                if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                {
                    count = Convert.ToInt32(obj.ToString());
                }
                values.Add(count);
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[3] == '1')
            {
                Dic bookdic = _AccountBIZ.FetchCurrBook();
                // Counts only the current book's account rows, and it uses the book object without
                // a null check.
                obj = _Callano_DbContext.Diary.FetchDataObject("select count(1) from account where " + whereex + " bookcode=" + bookdic.DICCODE + " and userid=" + SessionBIZ.FetchCurrUser().ID);
                if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                {
                    count = Convert.ToInt32(obj.ToString());
                }
                values.Add(count);
            }
            whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and day(addtime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[4] == '1')
            {
                obj = _Callano_DbContext.Diary.FetchDataObject("select count(1) from doc where " + whereex + " userid=" + SessionBIZ.FetchCurrUser().ID);
                if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                {
                    count = Convert.ToInt32(obj.ToString());
                }
                values.Add(count);
            }
            if (SessionBIZ.FetchCurrUser().DIYCODE[5] == '1')
            {
                obj = _Callano_DbContext.Diary.FetchDataObject("select count(1) from person where " + whereex + " userid=" + SessionBIZ.FetchCurrUser().ID);
                if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                {
                    count = Convert.ToInt32(obj.ToString());
                }
                values.Add(count);
            }
            // If every count is zero, the list is emptied and serialized as "[]". For example,
            // [0,0,0] becomes [], while [0,3,0] is kept as it is.
            if(values.Count(p=>p>0)==0)
            {
                values.Clear();
            }
            return JsonHelper.SerializeObject(values);
        }

        /// <summary>
        /// Groups events by BIGTYPE and SMALLTYPE within the window. The same query is passed to
        /// three ChartBIZ builders, here and in the next two methods, to produce codes, labels and
        /// series for one chart, all filtered with "ISSTAR=1".
        /// </summary>
        public string Fetch_sjxl_x_code_JSON()
        {
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            string strsql = "select BIGTYPE as pname,SMALLTYPE as name,count(1) as value from events where " + whereex + " bigtype>0 and userid=" + SessionBIZ.FetchCurrUser().ID + " group by BIGTYPE,SMALLTYPE";
            return _ChartBIZ.Create_Legend_TowCode_JSON(strsql, "SJ", "ISSTAR=1");
        }

        /// <summary>
        /// Same grouped query as Fetch_sjxl_x_code_JSON, passed to Create_Legend_JSON to produce
        /// the x-axis labels.
        /// </summary>
        public string Fetch_sjxl_x_data_JSON()
        {
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            string strsql = "select BIGTYPE as pname,SMALLTYPE as name,count(1) as value from events where " + whereex + " bigtype>0 and userid=" + SessionBIZ.FetchCurrUser().ID + " group by BIGTYPE,SMALLTYPE";
            return _ChartBIZ.Create_Legend_JSON(strsql, "SJ", "ISSTAR=1");
        }

        /// <summary>
        /// Same grouped query again, passed to Create_zSeries_Data_JSON to produce the series
        /// values.
        /// </summary>
        public string Fetch_sjxl_series_data_JSON()
        {
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and day(whentime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and month(whentime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(whentime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            string strsql = "select BIGTYPE as pname,SMALLTYPE as name,count(1) as value from events where " + whereex + " bigtype>0 and userid=" + SessionBIZ.FetchCurrUser().ID + " group by BIGTYPE,SMALLTYPE";
            return _ChartBIZ.Create_zSeries_Data_JSON(strsql, "SJ", "ISSTAR=1");
        }

        /// <summary>
        /// Labels built from the FJLX dic entries alone.
        /// </summary>
        public string Fetch_wd_x_data_JSON()
        {
            return _ChartBIZ.Create_Legend_JSON("FJLX");
        }

        /// <summary>
        /// Counts the user's affix rows per AFFIXTYPE within the addtime window. FetchPortalObj
        /// splits the result on '#' into code, x labels and series.
        /// </summary>
        public string Fetch_wd_series_data_JSON()
        {
            string whereex = string.Empty;
            switch (_Count_Type)
            {
                case 0:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and day(addtime)=" + DateTime.Now.Day + " and ";
                    break;
                case 1:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and month(addtime)=" + DateTime.Now.Month + " and ";
                    break;
                case 2:
                    whereex = "year(addtime)=" + DateTime.Now.Year + " and ";
                    break;
                case 3:
                    //全部
                    break;
            }
            string strsql = "select AFFIXTYPE as name,count(1) as value from affix where " + whereex + "userid=" + SessionBIZ.FetchCurrUser().ID + " group by AFFIXTYPE";
            return _ChartBIZ.Create_zSeries_Data_JSON(strsql, "FJLX");
        }
               
        /// <summary>
        /// Passes the KEYWORD, MODULETYPE and PAGEINDEX fields to the search overload and writes
        /// its result as JSON.
        /// </summary>
        public void SearchHND(HttpContext context)
        {
            string keyword = context.Request["KEYWORD"];
            string moduletype = context.Request["MODULETYPE"];
            string pageindex = context.Request["PAGEINDEX"];
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(SearchHND(keyword, moduletype, pageindex)));
        }

        /// <summary>
        /// Searches the session user's records in the module given by moduletype ("0" for all, "1"
        /// to "6" for one), merges the hits, sorts them newest first and returns one page of 20
        /// along with the total count. Patterns wrapped in % are set on the filter objects, and how
        /// FetchList combines several filled fields is left to it.
        /// </summary>
        public Result<SearchItem> SearchHND(string keyword, string moduletype, string pageindex)
        {
            // This parse sits outside the try, so a non-numeric page index throws out of the
            // method instead of coming back as a failed Result.
            int pindex = string.IsNullOrEmpty(pageindex) ? 1 : Convert.ToInt32(pageindex);
            int psize = 20;
            Result<SearchItem> result = new Result<SearchItem>();
            result.Data = new List<SearchItem>();
            try
            {
                // Spaces become wildcards, so "a b" yields the pattern "%a%b%", which finds a and
                // then b with anything between them. A null keyword throws here and is reported
                // through the catch.
                keyword = keyword.Replace(" ", "%");
                if (moduletype == "0" || moduletype == "1")
                {
                    Diary fdiary = new Diary();
                    fdiary.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    fdiary.CONTENT2 = "%" + keyword + "%";
                    List<Diary> diarylist = _Callano_DbContext.Diary.FetchList(fdiary);
                    foreach (Diary diary in diarylist)
                    {
                        SearchItem item = new SearchItem();
                        item.ID = diary.ID.ToInt();
                        item.Module = "日记";
                        item.Content = diary.CONTENT2;
                        item.AddTime = diary.ADDTIME.ToDateString("yyyy-MM-dd HH:mm:ss");
                        result.Data.Add(item);
                    }
                }
                if (moduletype == "0" || moduletype == "2")
                {
                    List<Plan> pplanlist = _Callano_DbContext.Plan.FetchList(new Plan() { USERID = SessionBIZ.FetchCurrUser().ID.ToInt(), PLANNAME = "%" + keyword + "%", CONTENT2 = "%" + keyword + "%" });
                    // Plans at or below status -100 are dropped in memory after the query rather
                    // than in the filter object.
                    foreach (Plan plan in pplanlist.Where(p => p.PLANSTATUS > -100).ToList())
                    {
                        SearchItem item = new SearchItem();
                        item.ID = plan.ID.ToInt();
                        item.Module = "计划";
                        item.Content = plan.CONTENT2;
                        if (string.IsNullOrEmpty(item.Content))
                        {
                            item.Content = plan.PLANNAME;
                        }
                        item.AddTime = plan.ADDTIME.ToDateString("yyyy-MM-dd HH:mm:ss");
                        result.Data.Add(item);
                    }
                }
                if (moduletype == "0" || moduletype == "3")
                {
                    Events fevent = new Events();
                    fevent.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    fevent.CONTENT2 = "%" + keyword + "%";
                    List<Events> eventlist = _Callano_DbContext.Events.FetchList(fevent);
                    foreach (Events ev in eventlist)
                    {
                        SearchItem item = new SearchItem();
                        item.ID = ev.ID.ToInt();
                        item.Module = "事件";
                        item.Content = ev.CONTENT2;
                        item.AddTime = ev.ADDTIME.ToDateString("yyyy-MM-dd HH:mm:ss");
                        result.Data.Add(item);
                    }
                }
                if (moduletype == "0" || moduletype == "4")
                {
                    List<Account> accountlist = _Callano_DbContext.Account.FetchList(new Account() { USERID = SessionBIZ.FetchCurrUser().ID.ToInt(), CONTENT2 = "%" + keyword + "%" });
                    int money = 0;
                    // A positive whole-number keyword also finds entries of exactly that amount,
                    // turned into hundredths. "25" matches MONEY 2500. The ID check keeps a row
                    // found by both queries from being listed twice.
                    if (ValidateHelper.IsNumber(keyword))
                    {
                        money = Convert.ToInt32(keyword);
                        if (money > 0)
                        {
                            money = money * 100;
                            foreach (Account item in _Callano_DbContext.Account.FetchList(new Account() { USERID = SessionBIZ.FetchCurrUser().ID.ToInt(), MONEY = money }))
                            {
                                if (!accountlist.Any(a => a.ID == item.ID)) accountlist.Add(item);
                            }
                        }
                    }
                    foreach (Account account in accountlist)
                    {
                        SearchItem item = new SearchItem();
                        item.ID = account.ID.ToInt();
                        item.Module = "记账";
                        item.Content = account.CONTENT2;
                        if (string.IsNullOrEmpty(item.Content))
                        {
                            item.Content = (account.MONEY.ToInt() / 100d).ToString("F2");
                        }
                        item.AddTime = account.ADDTIME.ToDateString("yyyy-MM-dd HH:mm:ss");
                        result.Data.Add(item);
                    }
                }
                if (moduletype == "0" || moduletype == "5")
                {
                    Doc fdoc = new Doc();
                    fdoc.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    fdoc.TITLE = "%" + keyword + "%";
                    fdoc.CONTENT2 = "%" + keyword + "%";
                    List<Doc> doclist = _Callano_DbContext.Doc.FetchList(fdoc);
                    foreach (Doc doc in doclist)
                    {
                        SearchItem item = new SearchItem();
                        item.ID = doc.ID.ToInt();
                        item.Module = "文档";
                        item.Content = doc.CONTENT2;
                        if (string.IsNullOrEmpty(item.Content))
                        {
                            item.Content = doc.TITLE;
                        }
                        item.AddTime = doc.ADDTIME.ToDateString("yyyy-MM-dd HH:mm:ss");
                        result.Data.Add(item);
                    }
                }
                if (moduletype == "0" || moduletype == "6")
                {
                    Person fperson = new Person();
                    fperson.USERID = SessionBIZ.FetchCurrUser().ID.ToInt();
                    fperson.INTRO = "%" + keyword + "%";
                    fperson.PERSONNAME = "%" + keyword + "%";
                    List<Person> personlist = _Callano_DbContext.Person.FetchList(fperson);
                    foreach (Person person in personlist)
                    {
                        SearchItem item = new SearchItem();
                        item.ID = person.ID.ToInt();
                        item.Module = "人员";
                        item.Content = person.PERSONNAME;
                        item.AddTime = person.ADDTIME.ToDateString("yyyy-MM-dd HH:mm:ss");
                        result.Data.Add(item);
                    }
                }
                // AddTime is a "yyyy-MM-dd HH:mm:ss" string, so ordering the strings gives
                // chronological order.
                result.Data = result.Data.OrderByDescending(p=>p.AddTime).ToList();//排序
                result.Success = true;
                result.PageSize = psize;
                // Total is taken before paging. Page 3 then skips 40 items and takes the next 20,
                // items 41 to 60.
                result.Total = result.Data.Count;
                result.Data = result.Data.Skip((pindex - 1) * psize).ToList();
                result.Data = result.Data.Take(psize).ToList();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Serializes the dashboard result with dates formatted as "yyyy-MM-dd HH:mm".
        /// </summary>
        public void FetchPortalObjHND(HttpContext context)
        {
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(FetchPortalObj(context), "yyyy-MM-dd HH:mm"));
        }
                
        /// <summary>
        /// Builds the whole dashboard in one object. COUNT_TYPE, when present, sets _Count_Type
        /// before any chart query runs; otherwise the instance's current value, 1 when new, stays
        /// in force. Any exception from any part fails the entire result with the exception text.
        /// Reserve carries DIYCODE so the client knows which modules are enabled.
        /// </summary>
        public Result<PortalOBJ> FetchPortalObj(HttpContext context)
        {
            string counttype = context.Request["COUNT_TYPE"];
            Result<PortalOBJ> result = new Result<PortalOBJ>();
            try
            {
                if(!string.IsNullOrEmpty(counttype))
                {
                    _Count_Type = Convert.ToInt32(counttype);
                }
                PortalOBJ obj = new PortalOBJ();
                obj.RegDays = SessionBIZ.FetchDaysFromRegDay();
                obj.BeforeLoginTime = ConvertHelper.getDbValueToShortDate(SessionBIZ.FetchCurrUser().BEFORELOGINTIME, "yyyy年MM月dd日 HH时mm分");
                obj.planlist = FetchTodoPlan();
                obj.tasklist = FetchTodoTask();
                obj.starplanlist = FetchStarPlan();
                obj.eventlist = FetchStarEvent();
                obj.accountlist = FetchStarAccount();
                obj.doclist = FetchStarDoc();
                obj.personlist = FetchStarPerson();
                obj.lastest_list = FetchLastest();

                // Each chart string is split on '#' and read by index, so it must have at least
                // three parts. Parts 0, 1 and 2 go to the code, legend and data fields.
                string[] jhdata = Fetch_jh_series_data_JSON().Split('#');
                obj.jh_legend_json = jhdata[1];
                obj.jh_series_data_json = jhdata[2];

                string[] sjdata = Fetch_sj_series_data_JSON().Split('#');
                obj.sj_legend_code_json = sjdata[0];
                obj.sj_legend_json = sjdata[1];
                obj.sj_series_data_json = sjdata[2];

                string[] zcdata = Fetch_zc_series_data_JSON().Split('#');
                obj.zc_legend_code_json = zcdata[0];
                obj.zc_legend_json = zcdata[1];
                obj.zc_series_data_json = zcdata[2];

                obj.sl_x_data_json = Fetch_sl_x_data_JSON();
                obj.sl_series_data_json = Fetch_sl_series_data_JSON();

                obj.sjxl_x_code_json = Fetch_sjxl_x_code_JSON();
                obj.sjxl_x_data_json = Fetch_sjxl_x_data_JSON();
                obj.sjxl_series_data_json = Fetch_sjxl_series_data_JSON();

                string[] wddata = Fetch_wd_series_data_JSON().Split('#');
                obj.wd_x_code_json = wddata[0];
                obj.wd_x_data_json = wddata[1];
                obj.wd_series_data_json = wddata[2];

                obj.DiaryCharNum = FetchDiaryCharNum();
                obj.PlanWorkTime = FetchPlanWorkTime();
                obj.TodayIn = FetchSumMoney(1);
                obj.TodayPay = FetchSumMoney(2);
                obj.ThisMonthIn = FetchSumMoney(3);
                obj.ThisMonthPay = FetchSumMoney(4);
                obj.ThisYearIn = FetchSumMoney(5);
                obj.ThisYearPay = FetchSumMoney(6);
                obj.TotalIn = FetchSumMoney(7);
                obj.TotalPay = FetchSumMoney(8);
                // CalcuBalance returns hundredths, so a balance of 98765 is shown as "987.65".
                obj.TotalBalance = (_AccountBIZ.CalcuBalance(SessionBIZ.FetchCurrUser().ID.ToInt()) / 100d).ToString("F2");

                obj.DocCharNum = FetchDocCharNum();
                obj.MsgCount = FetchMsgCount();
                result.Data = new List<PortalOBJ>();
                result.Data.Add(obj);
                result.Reserve = SessionBIZ.FetchCurrUser().DIYCODE;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Decrypts a Base64 DES ciphertext and reads the plain bytes as UTF-16. The UTF-16 bytes
        /// of SettingBIZ.EMKEY are used as both key and IV, so EMKEY must have exactly 4 characters
        /// to make DES's 8 bytes. Null or empty input returns an empty string.
        /// </summary>
        private string Decrypt(string str)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;
            System.Security.Cryptography.DESCryptoServiceProvider desc = new System.Security.Cryptography.DESCryptoServiceProvider();
            byte[] key = Encoding.Unicode.GetBytes(SettingBIZ.EMKEY);
            byte[] data = Convert.FromBase64String(str);
            MemoryStream MStream = new MemoryStream();
            System.Security.Cryptography.CryptoStream CStream = new System.Security.Cryptography.CryptoStream(MStream, desc.CreateDecryptor(key, key), System.Security.Cryptography.CryptoStreamMode.Write);
            CStream.Write(data, 0, data.Length);
            // FlushFinalBlock processes the last block and removes the padding. Without it,
            // MStream would be missing the tail of the plain text.
            CStream.FlushFinalBlock();//刷新,将数据压入流中
            return Encoding.Unicode.GetString(MStream.ToArray());
        }
        /// <summary>
        /// Every PortalBIZ instance opens its own context on the "fyydbconn" connection and creates
        /// its own helper BIZ objects, so no state is shared through these fields.
        /// </summary>
        public Callano_DbContext _Callano_DbContext = new Callano_DbContext("fyydbconn");
        public AccountBIZ _AccountBIZ = new AccountBIZ();
        public DicBIZ _DicBIZ = new DicBIZ();
        public ChartBIZ _ChartBIZ = new ChartBIZ();
        //统计类型0=当日，1当月，2当年
        public int _Count_Type = 1;

    }
}

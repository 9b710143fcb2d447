/*
 * Resolves the current user for a web request. It looks in the session first, then at a token
 * cookie that is checked against the database, and caches any result it finds back in the session.
 * A missing or unknown token redirects to the login page unless the caller passes fromLogHttp as
 * true. Init and Dispose are empty, so as an HTTP module it hooks no events.
 */
using System;
using System.Web;
using Model;
using Futil;
using Fdb;

namespace Business
{
    public class SessionBIZ : IHttpModule
    {

        /// <summary>Session的存储容器</summary>
        public static object SessionUser
        {
            // The getter yields null when the request has no session state, and the setter then
            // does nothing, so caching is skipped on such requests.
            get { return HttpContext.Current.Session == null ? null : HttpContext.Current.Session["User"]; }
            set { if (HttpContext.Current.Session != null) HttpContext.Current.Session["User"] = value; }
        } 

        public static Users FetchCurrUser( string tokenValue)
        {
            Callano_DbContext dbContext = new Callano_DbContext("fyydbconn");

            UserToken tok = dbContext.UserToken.Fetch(new UserToken{ TOKEN = tokenValue });//查询token
            // Failed lookups return an empty Users rather than null, so callers test ID > 0
            // instead of null.
            if (tok == null)
            {
                //Token有误,返回空
                return new Users();
            }

            Users users = dbContext.Users.Fetch(tok.USERID.ToInt());//查询此token对应的用户
            if (users == null)
            {
                //Token有误,返回空
                return new Users();
            }

            return users;
        }

        public static Users FetchCurrUser()
        {
            return FetchCurrUser(false);
        }

        /// <summary>
        /// 查询注册天数
        /// </summary>
        /// <returns></returns>
        public static int FetchDaysFromRegDay()
        {
            var regTime = FetchCurrUser().ADDTIME.ToDateTime();
            // The registration day counts as day one: registered today gives 1, yesterday gives 2.
            return (DateTime.Now.Date - regTime.Date).Days +1;
        }

        /// <summary>
        /// 返回当前用户
        /// </summary>
        /// <returns></returns>
        public static Users FetchCurrUser( bool fromLogHttp )
        {
            Users users = new Users();
            var cookieValue = HttpContext.Current.Request.Cookies["bralevan_cookie"];

            if (SessionUser != null)
            {
                users = (Users)SessionUser;

                // A cached user with ID 0 or less is ignored, and the cookie is tried instead.
                if (users.ID > 0) return users;
            }

            if (cookieValue != null)
            {
                users = FetchCurrUser(cookieValue.Value.Replace("'",""));
                if (users.ID <= 0 && !fromLogHttp)//Token不存在,并需要自动跳转
                {
                    HttpContext.Current.Response.Redirect("~/login.html",true);
                    return users;
                }
            }
            else if (!fromLogHttp)//Token不存在
            {
                HttpContext.Current.Response.Redirect("~/login.html", true);
                return users;
            }

            // With fromLogHttp set, an empty Users (ID 0) may be cached, which the ID check above
            // then ignores.
            SessionUser = users;//重新赋值Session
            return users;
        }    

        #region ---【接口实现】---
        public void Init(HttpApplication context)
        {
        }

        public void Dispose()
        {

        }
        #endregion
    }
}

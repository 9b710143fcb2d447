/*
 * Serves the external client endpoints for password login, token login, single sign-on and plan
 * add/list, and each ends by writing a JSON Result or a redirect and then calling CompleteRequest.
 * SetLoginCookie stores a token in an HttpOnly cookie only after SessionBIZ maps it to a user.
 * CheckLogin guards the plan endpoints, and when no user matches it replies itself through NO.
 * Plan work is passed to PlanBIZ.
 */
using System;
using System.Web;
using Model;
using Futil;

namespace Business
{
    /// <summary>
    /// 外部客户端接口（由 PathInterceptor 在 BeginRequest 中调用，此时没有 Session）：
    /// 用户以登录 cookie 中的令牌识别。每个方法写出结果并结束请求。
    /// </summary>
    public class ApiBIZ
    {
        /// <summary>登录，令牌写入登录 cookie</summary>
        public void LoginHND(HttpContext context)
        {
            // PortalBIZ writes the login response, so only the request has to be ended here.
            new PortalBIZ().LoginHND(context);
            EndRequest();
        }

        /// <summary>令牌登录</summary>
        public void LoginByTokenHND(HttpContext context)
        {
            Result result = new Result();
            // False for an empty token and for a token that SessionBIZ does not map to a user; the
            // cookie is written only when this is true.
            result.Success = SetLoginCookie(context, context.Request["TOKEN"]);
            if (!result.Success)
            {
                result.ErrorString = "令牌无效！";
            }
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
            EndRequest();
        }

        /// <summary>新增或修改计划</summary>
        public void AddPlanHND(HttpContext context)
        {
            // On failure CheckLogin has already written the rejection and ended the request, so
            // nothing else may be written here.
            if (CheckLogin())
            {
                HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(new PlanBIZ().AddPlan(context)));
                EndRequest();
            }
        }

        /// <summary>计划列表</summary>
        public void FetchPlanHND(HttpContext context)
        {
            if (CheckLogin())
            {
                new PlanBIZ().FetchPlanList(context);
                EndRequest();
            }
        }

        /// <summary>单点登录：令牌有效则写登录 cookie 并转到首页，否则转到登录页</summary>
        public void SSO(HttpContext context)
        {
            // endResponse false means the redirect does not abort the thread; EndRequest then
            // skips the rest of the pipeline.
            context.Response.Redirect(SetLoginCookie(context, context.Request["TOKEN"]) ? "~/" : "~/login.html", false);
            EndRequest();
        }

        /// <summary>拒绝请求</summary>
        public void NO(string msg)
        {
            Result result = new Result();
            result.Success = false;
            result.ErrorString = msg;
            HttpHelper.ResponseJsonWrite(JsonHelper.SerializeObject(result));
            EndRequest();
        }

        /// <summary>登录 cookie 的令牌属于一个用户，否则拒绝</summary>
        private bool CheckLogin()
        {
            if (SessionBIZ.FetchCurrUser(true).ID > 0)
            {
                return true;
            }
            NO("请先登录！");
            return false;
        }

        private bool SetLoginCookie(HttpContext context, string token)
        {
            // The empty check comes first, so an empty token never reaches the user lookup.
            if (string.IsNullOrEmpty(token) || SessionBIZ.FetchCurrUser(token).ID <= 0)
            {
                return false;
            }
            HttpCookie cookie = new HttpCookie("bralevan_cookie", token);
            cookie.HttpOnly = true;
            // Expires at midnight two days ahead: a cookie set at 23:00 lasts 25 hours, one set at
            // 00:01 lasts almost 48.
            cookie.Expires = DateTime.Today.AddDays(2);
            context.Response.AppendCookie(cookie);
            return true;
        }

        private static void EndRequest()
        {
            // Skips straight to the pipeline's EndRequest event and, unlike Response.End, throws
            // no ThreadAbortException.
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }
    }
}

/*
 * Turns an app-relative path of exactly two segments into a public void method on a Business class
 * that takes one HttpContext, and calls it on a new instance; any other path answers 404. The
 * handler has no fields, so reusing one instance shares no request state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Web;
using System.Web.SessionState;

namespace Business
{
    /// <summary>
    /// 请求分发：/{类名}/{方法名}.hnd 交给 Business.{类名} 的新实例，调用其 public void {方法名}(HttpContext)。
    /// </summary>
    public class RequestDispatcher : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Drops the leading "~/", so "~/Abc/List.hnd" gives {"Abc", "List.hnd"} and the method
            // looked up is List.
            string[] parts = context.Request.AppRelativeCurrentExecutionFilePath.Substring(2).Split('/');
            Type type = parts.Length == 2 ? Type.GetType("Business." + parts[0]) : null;
            MethodInfo method = type == null ? null : type.GetMethod(Path.GetFileNameWithoutExtension(parts[1]), new[] { typeof(HttpContext) });
            if (method == null || method.ReturnType != typeof(void))
            {
                context.Response.StatusCode = 404;
                return;
            }
            try
            {
                method.Invoke(Activator.CreateInstance(type), new object[] { context });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the called method's own exception with its stack trace, instead of the
                // reflection wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}

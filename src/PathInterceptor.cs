/*
 * Hooks every request's start, sends a few paths to ApiBIZ handlers and throttles each of them per
 * client address and API code. POST requests whose lower-cased path starts with /api/loginbytoken,
 * /api/login, /api/addorupdate or /api/fetchlist go to the matching handler, and non-POST paths
 * starting with /sso go to SSO. Before any handler runs, CheckRequest looks up the key
 * "address_code" in a static dictionary shared by all module instances. A repeat within 5 seconds
 * is refused through ApiBIZ.NO with a message. Once the dictionary grows past 10000 keys, stale
 * entries are pruned. Any other path is left to the rest of the pipeline.
 */
using Model;
using System;
using System.Collections.Concurrent;
using System.Web;
namespace Business
{
    public class PathInterceptor : IHttpModule
    {
        /// <summary>
        /// Each module instance creates its own ApiBIZ, and that instance serves every request the
        /// module handles.
        /// </summary>
        ApiBIZ _ApiBIZ = new ApiBIZ();
        
        public void Init(HttpApplication context)
        {
            context.BeginRequest += new EventHandler(OnBeginRequest);
        }

        private void OnBeginRequest(object sender, EventArgs e)
        {
            HttpApplication app = sender as HttpApplication;            
            // An empty path returns at once, so no status is set and no throttle entry is touched.
            if (string.IsNullOrEmpty(app.Context.Request.Path))
            {
                return;
            }

            // Lower-casing makes the prefix tests below case-insensitive, so /API/Login matches
            // too.
            string path = app.Context.Request.Path.ToLower();
            HttpContext context = HttpContext.Current;
            // The status is set to 200 for every request that gets here, even when no branch below
            // handles it.
            context.Response.StatusCode = 200;

            try {
                // Only entries last stamped 5 or more seconds ago are removed, and CheckRequest
                // would allow those keys anyway, so pruning never changes a throttle outcome.
                // ConcurrentDictionary allows removal while it is being enumerated.
                if (_visitTimeDictionary.Count > 10000)
                {
                    DateTime now = DateTime.Now;
                    foreach (var item in _visitTimeDictionary)
                    {
                        if (now.Subtract(item.Value).TotalSeconds >= 5)
                        {
                            DateTime removed;
                            _visitTimeDictionary.TryRemove(item.Key, out removed);
                        }
                    }
                }

                if (context.Request.RequestType == "POST")
                {
                    // This test must come before the /api/login test, because "/api/loginbytoken"
                    // also starts with "/api/login" and would otherwise reach LoginHND under code
                    // 2.
                    if (path.StartsWith("/api/loginbytoken"))
                    {
                        if (CheckRequest(1))//限制访问频率
                        {
                            _ApiBIZ.LoginByTokenHND(context);
                        }
                        else
                        {
                            _ApiBIZ.NO("自动登录过频！请稍后再试~~");
                        }
                    }
                    else if (path.StartsWith("/api/login"))
                    {
                        if (CheckRequest(2))//限制访问频率
                        {
                            _ApiBIZ.LoginHND(context);
                        }
                        else
                        {
                            _ApiBIZ.NO("登录过频！请稍后再试~~");
                        }
                    }
                    else if (path.StartsWith("/api/addorupdate"))
                    {
                        if (CheckRequest(3))//限制访问频率
                        {
                            _ApiBIZ.AddPlanHND(context);
                        }
                        else
                        {
                            _ApiBIZ.NO("同步过频！请稍后再试~~");
                        }
                    }
                    else if (path.StartsWith("/api/fetchlist"))
                    {
                        if (CheckRequest(4))//限制访问频率
                        {
                            _ApiBIZ.FetchPlanHND(context);
                        }
                        else
                        {
                            _ApiBIZ.NO("同步过频！请稍后再试~~");
                        }
                    }
                }
                else if (path.StartsWith("/sso"))
                {//单点登录
                    if (CheckRequest(5))
                    {
                        _ApiBIZ.SSO(context);
                    }
                    else
                    {
                        _ApiBIZ.NO("单点登录过频！请稍后再试~~");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
            /// <summary>
            /// 防止暴力请求
            /// </summary>
            /// <param name="apiCode">API编号，1:LoginByToken,2:Login,3,Add,4FetchList,5:SSO</param>
            /// <returns></returns>
            private bool CheckRequest(int apiCode)
        {
            string ip = HttpContext.Current.Request.UserHostAddress;
            DateTime preVisitTime = DateTime.MinValue;
            var limit = true;
            string key = ip + "_" + apiCode;
            // Check and update under one lock, so simultaneous calls cannot all see the old time.
            lock (_visitTimeDictionary)
            {
                if (_visitTimeDictionary.TryGetValue( key, out preVisitTime))
                {
                    TimeSpan ts = DateTime.Now.Subtract(preVisitTime);
                    if (ts.TotalSeconds < 5)
                    {
                        limit = false;
                    }                    
                }
                // Refused calls also restamp the key, so a client retrying every few seconds stays
                // blocked until it waits a full 5 seconds.
                _visitTimeDictionary.AddOrUpdate(key, DateTime.Now, (k, oldValue) => DateTime.Now);
            }
            return limit;
        }
        /// <summary>
        /// The X-Forwarded-For server variable is preferred, and UserHostAddress is used when that
        /// value is null or empty.
        /// </summary>
        public static string IPAddress
        {
            get
            {
                string ip = string.Empty;
                System.Web.HttpRequest request = System.Web.HttpContext.Current.Request;
                if (request.ServerVariables["HTTP_X_FORWARDED_FOR"] != "")
                    ip = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (ip == null || ip == "")
                    ip = request.UserHostAddress;
                return ip;
            }
        }
        /// <summary>
        /// 来源IP访问API频次控制
        /// </summary>
        static ConcurrentDictionary<string, DateTime> _visitTimeDictionary = new ConcurrentDictionary<string, DateTime>();
        public void Dispose()
        {
        }
    }
}

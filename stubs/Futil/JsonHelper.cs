// Stand-in for the maker's Futil library (not published): JSON through Newtonsoft.Json.
using Newtonsoft.Json;

namespace Futil
{
    public static class JsonHelper
    {
        /// <summary>JSON with property names as declared and dates as "yyyy-MM-dd HH:mm:ss".</summary>
        public static string SerializeObject(object o)
        {
            return SerializeObject(o, "yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>JSON with property names as declared and every date formatted with dateFormat.</summary>
        public static string SerializeObject(object o, string dateFormat)
        {
            var settings = new JsonSerializerSettings
            {
                DateFormatString = dateFormat,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            return JsonConvert.SerializeObject(o, settings);
        }
    }
}

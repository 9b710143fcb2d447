/*
 * Wraps an existing Accesslog record by copying its eight fields into a new derived instance,
 * which adds a page name that callers must fill in themselves.
 */
using Futil;
using Model;

namespace Business
{
    public class AccesslogEX : Accesslog
    {
        public AccesslogEX(Accesslog accesslog)
        {
            this.ID = accesslog.ID;
            this.USERID = accesslog.USERID;
            this.URL = accesslog.URL;
            this.MODULE = accesslog.MODULE;
            this.IP = accesslog.IP;
            this.ACCESSTIME = accesslog.ACCESSTIME;
            this.REFER_URL = accesslog.REFER_URL;
            this.FROMSS = accesslog.FROMSS;
        }
        /// <summary>页面名称</summary>
        public string PAGENAME { get; set; }
    }
}

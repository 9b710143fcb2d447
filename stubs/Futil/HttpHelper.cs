// Stand-in for the maker's Futil library (not published): writing JSON and files to the current response.
using System;
using System.IO;
using System.Text;
using System.Web;

namespace Futil
{
    public static class HttpHelper
    {
        /// <summary>Writes JSON text (UTF-8) to HttpContext.Current.Response; the response is not ended.</summary>
        public static void ResponseJsonWrite(string json)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.ContentType = "application/json";
            response.ContentEncoding = Encoding.UTF8;
            response.Charset = "utf-8";
            response.Write(json);
        }

        /// <summary>Sends a file as an attachment named downloadName; the response is not ended.</summary>
        public static void DownLoadFile(string downloadName, string physicalPath)
        {
            byte[] data = File.ReadAllBytes(physicalPath);
            WriteAttachment(downloadName, "application/octet-stream", data);
        }

        /// <summary>Replaces the current response with the bytes as an attachment (name UTF-8 URL-encoded).</summary>
        internal static void WriteAttachment(string downloadName, string contentType, byte[] data)
        {
            HttpResponse response = HttpContext.Current.Response;
            string name = Uri.EscapeDataString(downloadName);
            response.Clear();
            response.ContentType = contentType;
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + name + "\"; filename*=UTF-8''" + name);
            response.BinaryWrite(data);
        }
    }
}

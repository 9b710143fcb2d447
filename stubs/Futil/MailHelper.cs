// Stand-in for the maker's Futil library (not published): HTML mail through System.Net.Mail.
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Futil
{
    public static class MailHelper
    {
        /// <summary>Sends an HTML mail; the SMTP host comes from Web.config system.net/mailSettings.</summary>
        public static Result Send(string username, string toEmail, string subject, string htmlBody, string password, int port, string from, string senderName)
        {
            var result = new Result();
            try
            {
                using (var message = new MailMessage())
                using (var client = new SmtpClient())
                {
                    message.From = new MailAddress(from, senderName, Encoding.UTF8);
                    message.To.Add(toEmail);
                    message.Subject = subject;
                    message.SubjectEncoding = Encoding.UTF8;
                    message.Body = htmlBody;
                    message.BodyEncoding = Encoding.UTF8;
                    message.IsBodyHtml = true;
                    client.Port = port;
                    client.Credentials = new NetworkCredential(username, password);
                    client.Send(message);
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.Message;
            }
            return result;
        }
    }
}

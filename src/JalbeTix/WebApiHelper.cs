/*
 * Sends POST or GET requests with a 10-second timeout and UTF-8 text, returning the reply body.
 * Any failure, including a timeout or an error status that GetResponse throws as a WebException,
 * is logged and returned as "", so a caller cannot tell it from an empty reply. WebPost can also
 * send a cookie and, when asked, capture the ERP login cookie from the reply.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Bridedex.obroMex.Common;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// HTTP calls to the outside systems. A failed call returns "".
    /// </summary>
    public class WebApiHelper
    {
        /// <summary>
        /// Posts postData. A cookie is sent back as the Cookie header; with cookieFlag
        /// "GetCooKie" the reply's cookie is kept in ERPService.CooKie (the ERP login).
        /// </summary>
        public string WebPost(string url, string postData, string cookie = "", string cookieFlag = "", string contentType = "application/json")
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = contentType;
                request.Timeout = 10000;
                if (!string.IsNullOrEmpty(cookie))
                    request.Headers.Add(HttpRequestHeader.Cookie, cookie);
                byte[] body = Encoding.UTF8.GetBytes(postData ?? "");
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var response = request.GetResponse())
                {
                    // Only the exact flag "GetCooKie" captures; a reply without Set-Cookie sets
                    // CooKie to "", dropping any earlier login.
                    if (cookieFlag == "GetCooKie")
                        ERPService.CooKie = response.Headers[HttpResponseHeader.SetCookie] ?? "";
                    return Read(response);
                }
            }
            catch (Exception ex)
            {
                CMMLog.Error("WebPost " + url + ": " + ex.Message);
                return "";
            }
        }

        public string WebGet(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // No method is set, so the request is a GET.
                request.Timeout = 10000;
                using (var response = request.GetResponse())
                    return Read(response);
            }
            catch (Exception ex)
            {
                CMMLog.Error("WebGet " + url + ": " + ex.Message);
                return "";
            }
        }

        private static string Read(WebResponse response)
        {
            // Decoded as UTF-8 whatever charset the reply declares.
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}

/*
 * Fetches a web page with HttpWebRequest and returns its status code and trimmed body in a
 * WebReply. GetWebPage sets the optional headers and sends a POST body when one is given. It
 * retries only when no HTTP response came at all, since an error status from the server still
 * counts as an answer. Read copies the status and body from either a normal or an error response.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Common
{
    public class WebReply
    {
        /// <summary>
        /// HTTP status; stays 0 when every attempt failed without a response.
        /// </summary>
        public int ReturnCode = 0;
        public string Body = "";
    }

    public static class WebHelper
    {
        public static string TorProxy = "http://127.0.0.1:8118";

        /// <summary>
        /// A GET, or a POST when PostData is given, through the local Tor proxy when asked. The
        /// status is 0 when no answer came.
        /// </summary>
        public static WebReply GetWebPage(string Url, string Cookie, string Referer, string AcceptLanguage, string PostData, int Retries, bool UseTor, string UserAgent, string ContentType, int TimeoutSeconds, string AddHeader)
        {
            WebReply Reply = new WebReply();
            // Retries counts extra attempts, so 2 gives three tries.
            for (int Try = 0; Try <= Retries; Try++)
            {
                try
                {
                    HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(Url);
                    if (TimeoutSeconds > 0) Request.Timeout = TimeoutSeconds * 1000;
                    if (UseTor) Request.Proxy = new WebProxy(TorProxy);
                    // Every string argument must be non-null; an empty string leaves that header
                    // out.
                    if (Cookie.Length > 0) Request.Headers.Add("Cookie", Cookie);
                    if (Referer.Length > 0) Request.Referer = Referer;
                    if (AcceptLanguage.Length > 0) Request.Headers.Add("Accept-Language", AcceptLanguage);
                    if (UserAgent.Length > 0) Request.UserAgent = UserAgent;
                    // Added only when the text holds a colon; ChopOffAfter and ChopOffBefore split
                    // it into the header name and value.
                    if (AddHeader.IndexOf(":") > -1) Request.Headers.Add(AddHeader.ChopOffAfter(":"), AddHeader.ChopOffBefore(":"));
                    if (PostData.Length > 0)
                    {
                        byte[] Data = Encoding.UTF8.GetBytes(PostData);
                        Request.Method = "POST";
                        // An empty ContentType falls back to form encoding.
                        Request.ContentType = ContentType.Length > 0 ? ContentType : "application/x-www-form-urlencoded";
                        using (Stream S = Request.GetRequestStream()) S.Write(Data, 0, Data.Length);
                    }
                    using (HttpWebResponse Response = (HttpWebResponse)Request.GetResponse())
                        Read(Response, Reply);
                    return Reply;
                }
                catch (WebException Ex)
                {
                    // A server error status such as 404 still carries a response, which is read
                    // and returned without retrying.
                    HttpWebResponse Response = Ex.Response as HttpWebResponse;
                    if (Response != null)
                    {
                        Read(Response, Reply);
                        return Reply;
                    }
                }
                catch (Exception)
                {
                }
            }
            return Reply;
        }

        static void Read(HttpWebResponse Response, WebReply Reply)
        {
            Reply.ReturnCode = (int)Response.StatusCode;
            // Body is decoded with StreamReader's default, UTF-8 unless a byte order mark says
            // otherwise.
            using (StreamReader SR = new StreamReader(Response.GetResponseStream())) Reply.Body = SR.ReadToEnd().Trim();
        }
    }
}

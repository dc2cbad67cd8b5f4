using System;

namespace Common
{
    public class WebReply
    {
        public int ReturnCode = 0;
        public string Body = "";
    }

    public static class WebHelper
    {
        public static WebReply GetWebPage(string Url, string Cookie, string Referer, string AcceptLanguage, string PostData, int Retries, bool UseTor, string UserAgent, string ContentType, int TimeoutSeconds, string AddHeader)
        {
            throw new NotImplementedException("issue 5: WebHelper.GetWebPage");
        }
    }
}

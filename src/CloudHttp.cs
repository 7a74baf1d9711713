using System;
using System.IO;
using System.Net;
using System.Text;

namespace GarsaTor
{
    /// <summary>
    /// Plain GET for the client's versioned feeds. Paths carry their API version ("/v1/…") and
    /// are resolved against the API root of LicenseClient.ApiBase, so "/v1/news" lands on the
    /// same …/api/v1 the other calls use. The raw body is returned for LicenseClient.Ok.
    /// </summary>
    public static class CloudHttp
    {
        public static string Root { get { return LicenseClient.ApiBase.Substring(0, LicenseClient.ApiBase.LastIndexOf("/v", StringComparison.Ordinal)); } }
        public static string GetString(string path)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(Root + path);
            req.AllowAutoRedirect = false; req.Method = "GET"; req.Accept = "application/json"; req.UserAgent = "GarsaTor/" + LicenseClient.AppVersion; req.Timeout = 12000;
            if (LicenseClient.HasSession) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + LicenseClient.Token;
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                // An error status still carries the server's JSON, which Ok turns into its message.
                var failed = ex.Response as HttpWebResponse;
                if (failed == null) throw new NetworkUnavailableException("Сервер недоступен: " + ex.Message, ex);
                using (failed) using (var reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
            }
        }
    }
}

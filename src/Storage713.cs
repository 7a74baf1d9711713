using System;
using System.IO;
using System.Net;
using System.Text;

namespace GarsaTor
{
    /// <summary>
    /// Posts a JSON text to the account API with the session token and returns the raw answer. An
    /// error status returns the server's body too, which the caller shows when it is not JSON; no
    /// answer at all throws.
    /// </summary>
    public static class Storage713
    {
        public static byte[] Post(string path, string json)
        {
            var request = (HttpWebRequest)WebRequest.Create(LicenseClient.ApiBase + path);
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false; request.Timeout = 65000; request.UserAgent = "ElbeVio/" + LicenseClient.AppVersion;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + LicenseClient.Token;
            byte[] data = Encoding.UTF8.GetBytes(json);
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            WebResponse response;
            try { response = request.GetResponse(); }
            catch (WebException ex) { if (ex.Response == null) throw new InvalidOperationException("Нет связи с ElbeVio. Проверьте подключение и повторите."); response = ex.Response; }
            using (response) using (var body = new MemoryStream()) { response.GetResponseStream().CopyTo(body); return body.ToArray(); }
        }
    }
}

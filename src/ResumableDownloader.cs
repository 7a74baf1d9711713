/*
 * Downloads an HTTPS URL into a partial file, resuming from the file's current length with a Range
 * request, and reports bytes done, expected total and average speed after each chunk.
 */
using System; using System.Diagnostics; using System.IO; using System.Net;
namespace GarsaTor { public static class ResumableDownloader {
 public static void Download(string url, string partFile, Action<long,long,double> progress) {
   Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("HTTPS is required.");
   Directory.CreateDirectory(Path.GetDirectoryName(partFile)); long existing = File.Exists(partFile)?new FileInfo(partFile).Length:0;
   var r=(HttpWebRequest)WebRequest.Create(uri); if(uri.Host.Equals("downloads.example",StringComparison.OrdinalIgnoreCase))r.AllowAutoRedirect=false; r.UserAgent="ElbeVio/"+LicenseClient.AppVersion; r.Timeout=30000; r.ReadWriteTimeout=30000; if(existing>0)r.AddRange(existing);
   var sw=Stopwatch.StartNew();
   // Without a 206 reply the server sent the whole body, so the old partial file is dropped and
   // writing restarts; total is 0 when the length is unknown. Speed counts only this session's
   // bytes over at least 0.25 s, so 512 KB after 0.1 s reports 2 MB/s.
   using(var resp=(HttpWebResponse)r.GetResponse()){ var partial=existing>0&&resp.StatusCode==HttpStatusCode.PartialContent; if(existing>0&&!partial){File.Delete(partFile);existing=0;} var total=resp.ContentLength>0?existing+resp.ContentLength:0; using(var input=resp.GetResponseStream())using(var output=new FileStream(partFile,existing>0&&partial?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.Read)){var buffer=new byte[131072];int read;long done=existing;while((read=input.Read(buffer,0,buffer.Length))>0){output.Write(buffer,0,read);done+=read;double rate=(done-existing)/Math.Max(0.25,sw.Elapsed.TotalSeconds);if(progress!=null)progress(done,total,rate);}}}
 }
}}

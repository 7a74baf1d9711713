/*
 * Builds a diagnostic report as a dictionary of plain values and arrays, ready for JSON
 * serialization, from app identity, service state, a reboot state file, the update log tail and
 * the game analysis.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.ServiceProcess; using System.Text; using System.Web.Script.Serialization;
namespace GarsaTor {
public static class TechnicalReport710 {
 public static Dictionary<string,object> Collect(){
  return new Dictionary<string,object>{
   {"schema","elbevio-technical-report/7.11"},{"created_at",DateTime.UtcNow.ToString("o")},{"app_version",LicenseClient.AppVersion},{"device_hash",LicenseClient.DeviceHash()},{"locale",PulseLocalization.Current},
   {"offline_policy","blocked-requires-api"},{"command_delivery","leased-v2-with-legacy-fallback"},{"windows_service",ServiceStatus()},
   {"reboot",ReadJson(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","reboot-state.json"))},
   {"update_log_tail",Tail(UpdateLog.PathValue,80)},
   {"game_analysis",GameAdvisor.Analyze().Select(x=>new Dictionary<string,object>{{"name",x.Name},{"executable",x.Executable},{"facts",x.Facts},{"recommendations",x.Recommendations.ToArray()}}).ToArray()}};
 }
 /// <summary>
 /// Any failure, such as the service not being installed, becomes not_installed instead of an
 /// exception.
 /// </summary>
 private static string ServiceStatus(){try{using(var s=new ServiceController("ElbeVioService"))return s.Status.ToString();}catch{return"not_installed";}}
 private static object ReadJson(string path){try{return File.Exists(path)?new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)):null;}catch{return null;}}
 /// <summary>
 /// Reverse, take, reverse keeps the last lines in file order, and a 30-line file returns all 30. A
 /// missing or unreadable file gives an empty array.
 /// </summary>
 private static string[] Tail(string path,int lines){try{return File.Exists(path)?File.ReadLines(path, Encoding.UTF8).Reverse().Take(lines).Reverse().ToArray():new string[0];}catch{return new string[0];}}}
}

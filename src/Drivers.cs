/*
 * Collects the computer's present devices and their installed driver details, merges them into a
 * scan, and tracks server-issued permits around driver installation. DriverInventoryNative719.Read
 * enumerates devices through SetupAPI and reads driver fields from the registry; Enrich folds that
 * snapshot into a ScanResult, and DriverPostInstall719 reuses the same reader to compare snapshots
 * taken before and after an install. DriverPermits713 keeps reserved permits in one static
 * dictionary, so Reserve must run before Transition, and ReleaseUnstarted settles whatever remains
 * and empties it. DriverInventory716 supplies sorting, display and filtering helpers for the
 * records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GarsaTor {
    public static class DriverInventory716 {
        /// <summary>
        /// Sort key by device class, compared case-insensitively: "display" gives 0, "Net" gives 1,
        /// storage classes give 3, and an unlisted or null class gives 5, so those rows sort last.
        /// </summary>
        public static int Rank(DriverRecord row) { string c = (row.DeviceClass ?? "").ToUpperInvariant(); return c == "DISPLAY" ? 0 : c == "NET" ? 1 : c == "MEDIA" ? 2 : c == "HDC" || c == "SCSIADAPTER" || c == "DISKDRIVE" ? 3 : c == "SYSTEM" || c == "USB" ? 4 : 5; }
        /// <summary>
        /// Each blank field is replaced by its own placeholder, so the result always has four parts
        /// joined by " · "; a version gets a "v" prefix only when present, e.g. "10.1" becomes
        /// "v10.1".
        /// </summary>
        public static string Description(DriverRecord row) { string n = string.IsNullOrWhiteSpace(row.DeviceName) ? "Неизвестное устройство" : row.DeviceName, v = string.IsNullOrWhiteSpace(row.Version) ? "версия не указана" : "v" + row.Version, p = string.IsNullOrWhiteSpace(row.Provider) ? "производитель не указан" : row.Provider, c = string.IsNullOrWhiteSpace(row.DeviceClass) ? "устройство" : row.DeviceClass; return n + " · " + v + " · " + p + " · " + c; }
        /// <summary>
        /// A blank query matches every row; otherwise any of the five fields containing the query
        /// as a case-insensitive substring is enough, with null fields treated as empty.
        /// </summary>
        public static bool Matches(DriverRecord row, string query) { if(string.IsNullOrWhiteSpace(query)) return true; return new[] { row.DeviceName, row.Provider, row.DeviceClass, row.Version, row.DeviceId }.Any(x=>(x??"").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0); }
    }
    public static class DriverInventoryNative719 {
        [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern IntPtr SetupDiGetClassDevs(IntPtr cls,string enumerator,IntPtr parent,uint flags);
        [DllImport("setupapi.dll", SetLastError=true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr set,uint index,ref DeviceInfo data);
        [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set,ref DeviceInfo data,uint property,out uint type,byte[] buffer,uint size,out uint required);
        [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool SetupDiGetDeviceInstanceId(IntPtr set,ref DeviceInfo data,StringBuilder value,uint size,out uint required);
        [DllImport("setupapi.dll")]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("cfgmgr32.dll")]
        static extern uint CM_Get_DevNode_Status(out uint status,out uint problem,uint instance,uint flags);
        /// <summary>
        /// Size must be set to the marshalled size of this struct before each SetupDiEnumDeviceInfo
        /// call, which is why Read builds a fresh value per index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DeviceInfo { public uint Size; public Guid Class; public uint Instance; public IntPtr Reserved; }
        /// <summary>
        /// Reads one device property into a fixed 64 KiB buffer as UTF-16 and splits on NUL, so
        /// single strings and multi-string lists both come back as arrays; the byte count is
        /// clamped to the buffer and a failed call yields an empty array, letting callers fall back
        /// with FirstOrDefault and ??.
        /// </summary>
        static string[] Property(IntPtr set,ref DeviceInfo data,uint property) {
            var buffer = new byte[65536]; uint type,required;
            bool ok = SetupDiGetDeviceRegistryProperty(set,ref data,property,out type,buffer,(uint)buffer.Length,out required);
            if(!ok) return new string[0];
            return Encoding.Unicode.GetString(buffer,0,(int)Math.Min(required,(uint)buffer.Length)).Split(new[]{'\0'},StringSplitOptions.RemoveEmptyEntries);
        }
        public static List<DriverRecord> Read() {
            // DIGCF_ALLCLASSES | DIGCF_PRESENT.
            var rows = new List<DriverRecord>();
            // Flags value 6 is the combination named in the comment above; the handle returned
            // here is released in the finally block below.
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero,null,IntPtr.Zero,6);
            if(set == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try {
                uint i=0;
                for(;;i++) {
                    var d = new DeviceInfo { Size=(uint)Marshal.SizeOf(typeof(DeviceInfo)) };
                    // Enumeration walks indexes upward until the call fails; error 259 ends the
                    // loop normally, while any other error throws out of Read.
                    if(!SetupDiEnumDeviceInfo(set,i,ref d)) {
                        int error = Marshal.GetLastWin32Error();
                        if(error == 259) break; throw new System.ComponentModel.Win32Exception(error);
                    }
                    var id = new StringBuilder(2048);
                    uint required; DriverRecord row;
                    // A device whose instance id cannot be read is skipped and never added to
                    // rows.
                    if(SetupDiGetDeviceInstanceId(set,ref d,id,(uint)id.Capacity,out required)) {
                    // The name falls back from property 0x0C to property 0 to the instance id, so
                    // DeviceName is never null.
                    row = new DriverRecord {
                        DeviceId=id.ToString(), DeviceName=Property(set,ref d,0x0C).FirstOrDefault()??Property(set,ref d,0).FirstOrDefault()??id.ToString(),
                        Manufacturer=Property(set,ref d,0x0B).FirstOrDefault()??"", DeviceClass=Property(set,ref d,0x07).FirstOrDefault()??"",
                        HardwareIds=Property(set,ref d,1).ToList(), CompatibleIds=Property(set,ref d,2).ToList()
                    };
                    // Provider starts as the manufacturer and is replaced below only when the
                    // driver's registry key opens.
                    row.Provider=row.Manufacturer;
                    uint status,problem;
                    // Status fields are set only when the call returns 0; a zero problem code
                    // means "OK", any other means "Error", and a failed call leaves the record's
                    // defaults.
                    if(CM_Get_DevNode_Status(out status,out problem,d.Instance,0)==0) { row.ProblemCode=(int)problem; row.Status=problem==0?"OK":"Error"; }
                    string key=Property(set,ref d,0x09).FirstOrDefault();
                    // The key is appended to a registry path, so only values starting with "{" and
                    // without ".." are used, keeping the lookup under the Class key.
                    if(!string.IsNullOrWhiteSpace(key) && key.StartsWith("{",StringComparison.Ordinal) && !key.Contains(".."))
                    try { using(var baseKey=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\"+key))
                        if(baseKey!=null) {
                            row.Version=Convert.ToString(baseKey.GetValue("DriverVersion"));
                            row.Provider=Convert.ToString(baseKey.GetValue("ProviderName"));
                            row.Date=Convert.ToString(baseKey.GetValue("DriverDate"));
                            row.InfName=Convert.ToString(baseKey.GetValue("InfPath"));
                        } } catch(System.Security.SecurityException) { } catch(UnauthorizedAccessException) { }
                    // Pulls each distinct SUBSYS_ token with eight hex digits from the hardware
                    // ids, e.g. "PCI\VEN_10DE&DEV_1C82&SUBSYS_11BF10DE" contributes
                    // "SUBSYS_11BF10DE"; ids without one add nothing.
                    row.Subsys=string.Join(", ",row.HardwareIds.Select(hw=>Regex.Match(hw,"SUBSYS_[A-Fa-f0-9]{8}").Value).Where(hw=>hw.Length>0).Distinct());
                    rows.Add(row);
                    }
                }
                return rows;
            } finally { SetupDiDestroyDeviceInfoList(set); }
        }
        /// <summary>
        /// Merges a live device snapshot into the scan; any exception, including one thrown from
        /// Read, is stored under "device_inventory" rather than propagated, and the scan keeps
        /// whatever was merged before it.
        /// </summary>
        public static void Enrich(ScanResult scan) {
            try {
                var rows = Read();
                // Records for absent devices are pruned only when the snapshot is non-empty, so an
                // empty enumeration never wipes the existing list.
                if(rows.Count>0) {
                    var present = new HashSet<string>(rows.Select(d=>d.DeviceId),StringComparer.OrdinalIgnoreCase);
                    scan.DriverRecords.RemoveAll(d=>!present.Contains(d.DeviceId));
                }
                foreach(var d in rows) {
                    var c=scan.DriverRecords.FirstOrDefault(x=>string.Equals(x.DeviceId,d.DeviceId,StringComparison.OrdinalIgnoreCase));
                    if(c==null){scan.DriverRecords.Add(d);continue;}
                    // Driver fields overwrite existing ones only when the new value is non-blank,
                    // while hardware ids are unioned and the compatible ids, problem code, status
                    // and subsystem are replaced outright.
                    if(!string.IsNullOrWhiteSpace(d.Version))c.Version=d.Version; if(!string.IsNullOrWhiteSpace(d.Provider))c.Provider=d.Provider;
                    if(!string.IsNullOrWhiteSpace(d.Date))c.Date=d.Date; if(!string.IsNullOrWhiteSpace(d.InfName))c.InfName=d.InfName;
                    c.HardwareIds=c.HardwareIds.Concat(d.HardwareIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    c.CompatibleIds=d.CompatibleIds;c.ProblemCode=d.ProblemCode;c.Status=d.Status;c.Subsys=d.Subsys;
                }
                // Rebuilt from all records as a case-insensitive distinct list of hardware and
                // compatible ids, capped at the first 2500.
                scan.HardwareIds=scan.DriverRecords.SelectMany(d=>d.HardwareIds.Concat(d.CompatibleIds)).Distinct(StringComparer.OrdinalIgnoreCase).Take(2500).ToList();
                if(rows.Count==0) scan.SourceErrors["device_inventory"]="SetupAPI не вернул подключённых устройств.";
            } catch(Exception ex) { scan.SourceErrors["device_inventory"]=ex.Message; }
        }
    }
    /// <summary>Server-issued, single-use allocation.</summary>
    public static class DriverPermits713 {
        /// <summary>
        /// Keyed by "operation|driver public id"; each entry holds the server's permit id and the
        /// last state the server accepted.
        /// </summary>
        static readonly Dictionary<string,Permit> permits=new Dictionary<string,Permit>();
        sealed class Permit { public string Id,State; }
        public static void AuthorizeWorker(string operation,string mode,string[] identities) {
            // Both the restored license and the update lease must be valid before the server is
            // asked; a missing or false "allowed" in the reply also throws.
            if(!LicenseClient.TryRestoreAndValidate()||!UpdateTrust.LeaseValid) throw new InvalidOperationException("Системная установка требует действующей сессии владельца приложения.");
            var response=LicenseClient.ApiPost("/drivers/permits/worker",new Dictionary<string,object>{
                {"device_hash",LicenseClient.DeviceHash()},{"operation_id",operation},{"mode",mode},{"identities",identities}});
            if(!response.ContainsKey("allowed")||!LicenseClient.Bool(response["allowed"],false)) throw new InvalidOperationException("Сервер не разрешил системную установку.");
        }
        public static bool ForComputer(Finding f,ScanResult scan)=>
            DriverCandidates719.Match(f,scan,null,0).Installable;
        public static bool Confirmed(Finding f){
            // BIOS findings and the firmware category are never confirmed; otherwise a Windows
            // Update finding needs an identity and a verified package needs a SHA-256 written as
            // exactly 64 hex characters.
            return f.Kind!="BIOS"&&DriverSources715.Category(f)!="firmware"&&(
                (f.AutomationMode=="windows_update"&&!string.IsNullOrWhiteSpace(f.UpdateIdentity))||
                (f.AutomationMode=="verified_package"&&Regex.IsMatch(f.PackageSha256??"","^[a-fA-F0-9]{64}$")));
        }
        /// <summary>
        /// Any mode other than "windows_update" gets the PKG prefix; e.g. package hash "ab12"
        /// becomes "PKG:AB12".
        /// </summary>
        public static string Identity(Finding f)=>(f.AutomationMode=="windows_update"?"WU:"+f.UpdateIdentity:"PKG:"+f.PackageSha256).ToUpperInvariant();
        public static void Reserve(string operation,IEnumerable<Finding> findings){
            var selected=findings.ToList();
            // An empty selection makes no server call.
            if(selected.Count==0) return;
            var response=LicenseClient.ApiPost("/drivers/permits/reserve",new Dictionary<string,object>{
                {"device_hash",LicenseClient.DeviceHash()},{"operation_id",operation},{"driver_ids",selected.Select(x=>x.PublicId).ToArray()}});
            if(!response.ContainsKey("allowed")||!LicenseClient.Bool(response["allowed"],false))
                throw new InvalidOperationException(Convert.ToString(response.ContainsKey("message")?response["message"]:"Лимит тарифа исчерпан. Нужна лицензия или следующий расчётный период."));
            var list=response.ContainsKey("permits")?response["permits"] as System.Collections.IEnumerable:null;
            if(list==null) throw new InvalidOperationException("Сервер не выдал разрешения.");
            // Entries that are not dictionaries are ignored; a repeated key overwrites the earlier
            // permit.
            foreach(var item in list){var p=item as Dictionary<string,object>;if(p!=null)permits[operation+"|"+Convert.ToString(p["driver_public_id"])]=new Permit{Id=Convert.ToString(p["public_id"]),State=Convert.ToString(p["state"])};}
            // Checked against the whole dictionary, so permits stored by this call stay in place
            // even when it throws.
            if(selected.Any(x=>!permits.ContainsKey(operation+"|"+x.PublicId))) throw new InvalidOperationException("Сервер выдал неполный список разрешений.");
        }
        /// <summary>
        /// Only the two automated channels and the states installing, installed and failed are
        /// reported; everything else returns silently.
        /// </summary>
        public static void Transition(Finding finding,string operation,string state,string channel){
            if(channel!="windows_update"&&channel!="verified_package") return;
            string st=state=="installing"?"started":state=="installed"?"installed":state=="failed"?"failed":null;
            if(st==null) return;
            Permit p;
            // A missing permit blocks only the start of an install; later states without a permit
            // are ignored.
            if(!permits.TryGetValue(operation+"|"+finding.PublicId,out p)){if(st=="started") throw new InvalidOperationException("Нет разрешения сервера на этот драйвер."); return;}
            // A failure before starting leaves the permit reserved, so ReleaseUnstarted cancels it
            // instead of reporting it failed.
            if(st=="failed"&&p.State=="reserved") return;
            if(st=="started"&&p.State!="reserved") throw new InvalidOperationException("Эта установка уже была запущена.");
            // Local state advances only after the server accepts it; a rejected update is logged
            // and rethrown only for "started", which stops the install.
            try{LicenseClient.ApiPost("/drivers/permits/update",new Dictionary<string,object>{{"device_hash",LicenseClient.DeviceHash()},{"permit_id",p.Id},{"state",st}});p.State=st;}
            catch(Exception ex){UpdateLog.Write("permit713."+st,ex.Message);if(st=="started")throw;}
        }
        public static void ReleaseUnstarted(){
            // Permits left in "started" are reported to the server as failed and journaled as
            // interrupted; each error is logged so the remaining permits are still processed.
            foreach(var p in permits.Where(x=>x.Value.State=="started").ToArray()) try{LicenseClient.ApiPost("/drivers/permits/update",new Dictionary<string,object>{{"device_hash",LicenseClient.DeviceHash()},{"permit_id",p.Value.Id},{"state","failed"}});Journal714.Record("driver.interrupted","failed","Установка началась, но подтверждение завершения не получено",new Dictionary<string,object>{{"operation_driver",p.Key},{"permit_id",p.Value.Id}});}catch(Exception ex){UpdateLog.Write("permit713.unconfirmed",ex.Message);}
            var ids=permits.Values.Where(x=>x.State=="reserved").Select(x=>x.Id).ToArray();
            // All still-reserved permits are cancelled in one request, and the dictionary is
            // cleared even if that request fails.
            if(ids.Length>0) try{LicenseClient.ApiPost("/drivers/permits/cancel",new Dictionary<string,object>{{"device_hash",LicenseClient.DeviceHash()},{"permit_ids",ids}});}catch(Exception ex){UpdateLog.Write("permit713.cancel",ex.Message);}
            permits.Clear();
        }
    }
    public static class DriverPostInstall719 {
        /// <summary>
        /// Duplicate device ids, compared case-insensitively, keep only the first record read.
        /// </summary>
        public static Dictionary<string,DriverRecord> Read()=>DriverInventoryNative719.Read().GroupBy(d=>d.DeviceId,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.OrdinalIgnoreCase);
        public static bool SameVersion(string a,string b){
            Version x,y;
            return Version.TryParse(a,out x)&&Version.TryParse(b,out y)?x.Equals(y):string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
        }
        public static Dictionary<string,DriverRecord> WaitForChange(IEnumerable<string> ids,Dictionary<string,DriverRecord> before,string expected){
            var list=ids.ToArray(); var now=Read();
            // One read plus up to five retries 1.5 s apart, about 7.5 s at most; the last snapshot
            // is returned whether or not it confirms.
            for(int i=0;i<5&&!Confirmed(list,before,now,expected);i++){System.Threading.Thread.Sleep(1500);now=Read();}
            return now;
        }
        /// <summary>
        /// Every id must be present afterwards with problem code 0, status "OK" and, if given, the
        /// expected version; at least one id must also show a change, so an empty id list returns
        /// false.
        /// </summary>
        public static bool Confirmed(IEnumerable<string> ids,Dictionary<string,DriverRecord> before,Dictionary<string,DriverRecord> after,string expected){
            if(before==null||after==null) return false; bool changed=false;
            foreach(var id in ids){DriverRecord a,b;if(!after.TryGetValue(id,out b)||b.ProblemCode!=0||!string.Equals(b.Status,"OK",StringComparison.OrdinalIgnoreCase))return false;
                if(!string.IsNullOrWhiteSpace(expected)&&!SameVersion(b.Version,expected))return false;
                if(before.TryGetValue(id,out a)){
                    // A change is a newer version per DriverCandidates719.Newer, or a device that
                    // had problem code 28 and no version before and has one now; a new device
                    // counts once it reports a version.
                    if(!DriverCandidates719.Newer(a.Version,b.Version)&&!(a.ProblemCode==28&&string.IsNullOrWhiteSpace(a.Version)&&!string.IsNullOrWhiteSpace(b.Version))){continue;}changed=true;
                }else if(!string.IsNullOrWhiteSpace(b.Version)) changed=true;}
            return changed;
        }
        /// <summary>
        /// Ids missing from a snapshot are left out of that side, so the two arrays can differ in
        /// length.
        /// </summary>
        public static Dictionary<string,object> Report(IEnumerable<string> ids,Dictionary<string,DriverRecord> before,Dictionary<string,DriverRecord> after,bool reboot){
            return new Dictionary<string,object>{
                {"before",ids.Where(before.ContainsKey).Select(id=>before[id].ToDictionary()).ToArray()},
                {"after",ids.Where(after.ContainsKey).Select(id=>after[id].ToDictionary()).ToArray()},
                {"reboot_required",reboot}};
        }
    }
    /// <summary>
    /// Plain holder for a source's name, URL and reason, with no behaviour of its own.
    /// </summary>
    public sealed class DriverSource715 { public string Name,Url,Reason; }
}

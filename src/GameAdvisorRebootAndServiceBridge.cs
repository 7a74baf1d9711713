/*
 * Finds running games in the current session by matching process names against a built-in table
 * and stored Games715 profiles, then builds facts and advice for each from registry values and
 * video-controller data. Upload writes one result to the journal and posts it to the API.
 * RebootCoordinator shows a choice dialog, cancels any pending restart, schedules a new one with
 * shutdown.exe when a time is picked, and writes the decision to a JSON file in local app data.
 * ServiceBridge copies the embedded service executable into a versioned folder, enrolls it, writes
 * an encrypted config, runs the elevated installer against it and then deletes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace GarsaTor
{
    /// <summary>
    /// Result for one detected game: display title, executable file name with .exe appended, advice
    /// strings, and Facts, a loose map passed unchanged into both the journal entry and the
    /// uploaded report.
    /// </summary>
    public sealed class GameAdvice
    {
        public string Name=""; public string Executable="";
        public List<string> Recommendations=new List<string>();
        public Dictionary<string,object> Facts=new Dictionary<string,object>();
    }
    public static class GameAdvisor
    {
        /// <summary>
        /// Keys are process names without the .exe extension, as Process.ProcessName returns them,
        /// compared case-insensitively; values are the display titles used when no stored profile
        /// overrides them.
        /// </summary>
        public static readonly Dictionary<string,string> Known=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {"cs2","Counter-Strike 2"},{"valorant-win64-shipping","VALORANT"},{"fortniteclient-win64-shipping","Fortnite"},
            {"gta5","Grand Theft Auto V"},{"r5apex","Apex Legends"},{"overwatch","Overwatch"},{"eldenring","ELDEN RING"},
            {"cyberpunk2077","Cyberpunk 2077"},{"minecraft","Minecraft"},{"rocketleague","Rocket League"},{"league of legends","League of Legends"},
            {"dota2","Dota 2"},{"rainbowsix","Rainbow Six Siege"},{"rdr2","Red Dead Redemption 2"},{"starfield","Starfield"},
            {"bg3_dx11","Baldur’s Gate 3"},{"witcher3","The Witcher 3"},{"hogwartslegacy","Hogwarts Legacy"},{"helldivers2","Helldivers 2"},{"destiny2","Destiny 2"},
            {"warframe.x64","Warframe"},{"palworld-win64-shipping","Palworld"}
        };
        /// <summary>
        /// System-wide values are read once, then every process is checked; a process is kept if
        /// its name is in Known, or if a stored profile has the same file stem and the same full
        /// path. Per-process failures, such as access denied on a protected process, are swallowed
        /// by the inner catch so the scan goes on.
        /// </summary>
        public static List<GameAdvice> Analyze()
        {
            // A missing value counts as enabled (fallback 1), so only an explicit 0 produces the
            // game-mode advice below.
            bool gameMode=ReadDword(Registry.CurrentUser,@"Software\Microsoft\GameBar","AutoGameModeEnabled",1)!=0;
            // Raw HwSchMode value, 0 when absent; it is only recorded as a fact, and no advice
            // depends on it.
            int hags=ReadDword(Registry.LocalMachine,@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers","HwSchMode",0);
            int refresh=0; string gpu="unknown";
            try{
                // With several controllers the first name is kept and the highest current refresh
                // rate wins, e.g. 60 and 144 give 144; a WMI failure leaves 0 and "unknown", and a
                // rate of 0 suppresses the FPS-cap advice.
                using(var cs=new System.Management.ManagementObjectSearcher("SELECT Name,CurrentRefreshRate FROM Win32_VideoController"))
                foreach(System.Management.ManagementObject v in cs.Get()){
                    if(gpu=="unknown")gpu=Convert.ToString(v["Name"]);
                    int hz;if(int.TryParse(Convert.ToString(v["CurrentRefreshRate"]),out hz))refresh=Math.Max(refresh,hz);
                }
            }catch{}
            // Loaded once and reused for every process in the loop.
            var profiles=Games715.Load();
            var all=new List<GameAdvice>();
            foreach(var process in Process.GetProcesses())
            {
                using(process)try{
                    // Restricts the scan to the caller's session, so processes of other logged-on
                    // users are skipped.
                    if(process.SessionId!=Process.GetCurrentProcess().SessionId)continue;
                    string name=process.ProcessName,title;
                    bool known=Known.TryGetValue(name,out title);
                    // A name check against profile file stems runs first, so the path lookup,
                    // which has to query the process, happens only for candidates.
                    bool remembered=profiles.Any(x=>string.Equals(Path.GetFileNameWithoutExtension(x.Path),name,StringComparison.OrdinalIgnoreCase));
                    if(!known&&!remembered)continue;
                    string path=Games715.ProcessPath(process);
                    // A profile matches only on the exact full path, and an empty path never
                    // matches. A profile-only process whose name matches but whose path differs is
                    // dropped on the next line, while a Known one keeps its built-in title.
                    var profile=profiles.FirstOrDefault(x=>path.Length>0&&string.Equals(x.Path,path,StringComparison.OrdinalIgnoreCase));
                    if(!known&&profile==null)continue;
                    if(profile!=null)title=profile.Name;
                    var advice=new GameAdvice{Name=title,Executable=name+".exe"};
                    advice.Facts["pid"]=process.Id;advice.Facts["executable_path"]=Games715.ProcessPath(process);
                    // StartTime can throw for processes the caller cannot inspect; the fact is
                    // then left out instead of dropping the game.
                    try{advice.Facts["process_started_utc"]=process.StartTime.ToUniversalTime().ToString("o");}catch{}
                    advice.Facts["observed_at"]=DateTime.UtcNow.ToString("o");
                    // Working set in MiB to one decimal, e.g. 3,221,225,472 bytes gives 3072.0.
                    advice.Facts["working_set_mb"]=Math.Round(process.WorkingSet64/1048576.0,1);
                    advice.Facts["game_mode_enabled"]=gameMode;advice.Facts["hags_state"]=hags;advice.Facts["display_refresh_hz"]=refresh;
                    advice.Facts["gpu"]=gpu;
                    if(!gameMode)advice.Recommendations.Add(PulseLocalization.Text("Включите игровой режим Windows в Параметрах → Игры.","Enable Windows Game Mode in Settings → Gaming."));
                    // The cap hint embeds the detected rate, e.g. "slightly below 144 Hz".
                    if(refresh>0)advice.Recommendations.Add(PulseLocalization.Text("Ограничьте FPS немного ниже "+refresh+" Гц для более ровного frame time, если игра поддерживает лимит.","For steadier frame time, consider an FPS cap slightly below "+refresh+" Hz when the game supports it."));
                    advice.Recommendations.Add(PulseLocalization.Text("Проверьте, что игра использует дискретную видеокарту и актуальный драйвер из Windows Update/OEM/NVIDIA/AMD/Intel.","Verify that the game uses the discrete GPU and a current driver from Windows Update/OEM/NVIDIA/AMD/Intel."));
                    advice.Recommendations.Add(PulseLocalization.Text("Изменения файлов игры не выполняются автоматически. Применяйте настройки только после проверки и явного подтверждения.","Game files are never changed automatically. Apply settings only after review and explicit confirmation."));
                    all.Add(advice);
                }catch{}
            }
            // Several processes with the same executable name collapse to the first one found,
            // compared case-insensitively.
            return all.GroupBy(x=>x.Executable,StringComparer.OrdinalIgnoreCase).Select(x=>x.First()).ToList();
        }
        /// <summary>
        /// The journal entry is written first, so it exists even if the network call fails. Returns
        /// the server's report_id, or an empty string when the response lacks one or the post
        /// throws; in that case the exception message goes to UpdateLog.
        /// </summary>
        public static string Upload(GameAdvice advice)
        {
            Journal714.Record("game.analysis","completed","Анализ игры: "+advice.Name,new Dictionary<string,object>{{"game_name",advice.Name},{"executable",advice.Executable},{"executable_path",advice.Facts.ContainsKey("executable_path")?advice.Facts["executable_path"]:""},{"facts",advice.Facts},{"recommendations",advice.Recommendations.ToArray()}});
            try{
                // The payload states that the game was running and that no file changes were
                // approved, matching the read-only policy label inside the report.
                var report=LicenseClient.ApiPost("/game-analysis",new Dictionary<string,object>{
                    {"device_hash",LicenseClient.DeviceHash()},{"game_name",advice.Name},{"executable_name",advice.Executable},{"was_running",true},{"file_changes_approved",false},
                    {"report",new Dictionary<string,object>{{"facts",advice.Facts},{"recommendations",advice.Recommendations.ToArray()},{"policy","read_only_no_game_file_changes"}}}});
                return Convert.ToString(report.ContainsKey("report_id")?report["report_id"]:"");
            }catch(Exception x){UpdateLog.Write("game.report_failed",x.Message);return "";}
        }
        private static int ReadDword(RegistryKey root,string path,string name,int fallback)
        {
            // Opens the key read-only; a missing key or value returns fallback, and so does any
            // exception, including a value Convert.ToInt32 cannot convert.
            try{using(var key=root.OpenSubKey(path,false)){object v=key==null?null:key.GetValue(name);return v==null?fallback:Convert.ToInt32(v);}}catch{return fallback;}
        }
    }
    /// <summary>
    /// Lets the user pick when to restart after an install; the choice is saved with the operation
    /// id and reported through ClientTelemetry.
    /// </summary>
    public static class RebootCoordinator
    {
        /// <summary>
        /// The folder is created on every read, so the later write cannot fail on a missing
        /// directory.
        /// </summary>
        private static string StatePath
        {
            get
            {
                string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor");
                Directory.CreateDirectory(directory);
                return Path.Combine(directory,"reboot-state.json");
            }
        }

        /// <summary>
        /// Blocks until the dialog closes. Each button saves and schedules its choice before
        /// closing; closing from the title bar saves and schedules nothing.
        /// </summary>
        public static void Prompt(Window owner,string operationId)
        {
            var window=new Window{
                Title=PulseLocalization.Text("ElbeVio — требуется перезагрузка","ElbeVio — restart required"),
                Width=650,Height=450,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,
                Owner=owner,Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#14131A")),
                Foreground=Brushes.White,FontFamily=new System.Windows.Media.FontFamily("Segoe UI")};
            var panel=new StackPanel{Margin=new Thickness(36)};window.Content=panel;
            panel.Children.Add(new TextBlock{Text=PulseLocalization.Text("Завершите установку тогда, когда удобно","Finish installation when convenient"),FontSize=26,FontWeight=FontWeights.SemiBold});
            panel.Children.Add(new TextBlock{Text=PulseLocalization.Text("Состояние reboot_required сохранено в истории операции. Несохранённые документы следует закрыть перед перезагрузкой.","The reboot_required state is stored with the operation. Save open documents before restarting."),TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightGray,Margin=new Thickness(0,10,0,20)});
            // Each tuple pairs a localized label with the internal code that SaveAndSchedule
            // switches on.
            var choices=new[]{Tuple.Create(PulseLocalization.Text("Сейчас","Now"),"now"),Tuple.Create(PulseLocalization.Text("Через 10 минут","In 10 minutes"),"10m"),
                Tuple.Create(PulseLocalization.Text("Ночью (03:00)","Tonight (03:00)"),"night"),Tuple.Create(PulseLocalization.Text("Позже","Later"),"later"),Tuple.Create(PulseLocalization.Text("Не перезагружать","Do not restart"),"declined")};
            foreach(var item in choices)
            {
                var button=new Button{Content=item.Item1,Height=42,Margin=new Thickness(0,0,0,8),Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.Item2=="now"?"#9D7CE0":"#27242F")),Foreground=Brushes.White,BorderThickness=new Thickness(0)};
                // Since C# 5 the foreach variable is fresh per iteration, so each handler captures
                // its own choice code.
                button.Click+=delegate{SaveAndSchedule(operationId,item.Item2);window.Close();};panel.Children.Add(button);
            }
            window.ShowDialog();
        }

        /// <summary>
        /// Any pending restart is cancelled first with shutdown /a, so a new choice replaces an
        /// earlier schedule, and "later" or "declined" leave no restart pending; the outcome of the
        /// abort is not checked.
        /// </summary>
        private static void SaveAndSchedule(string operationId,string choice)
        {
            DateTime? scheduled=null;
            try{using(var abort=Process.Start(new ProcessStartInfo{FileName="shutdown.exe",Arguments="/a",UseShellExecute=false,CreateNoWindow=true}))abort.WaitForExit(3000);}catch{}
            // "now" means 15 seconds from now and "10m" ten minutes; "later" and "declined" leave
            // scheduled null.
            if(choice=="now")scheduled=DateTime.Now.AddSeconds(15);else if(choice=="10m")scheduled=DateTime.Now.AddMinutes(10);
            else if(choice=="night"){scheduled=DateTime.Today.AddHours(3);if(scheduled<=DateTime.Now)scheduled=scheduled.Value.AddDays(1);}
            if(scheduled!=null)
            {
                // Delay in whole seconds, never below 15; e.g. at 14:00 for 03:00 the next day it
                // is 46800.
                int delay=Math.Max(15,(int)(scheduled.Value-DateTime.Now).TotalSeconds);
                Process.Start(new ProcessStartInfo{FileName="shutdown.exe",Arguments="/r /t "+delay+" /c \"ElbeVio: restart required to finish installation\"",UseShellExecute=false,CreateNoWindow=true})?.Dispose();
            }
            // state is "scheduled" for timed choices and otherwise the raw code ("later" or
            // "declined"); reboot_required is false only for "declined", and scheduled_at is UTC
            // ISO 8601 or empty.
            var state=new Dictionary<string,object>{{"operation_id",operationId},{"reboot_required",choice!="declined"},{"state",scheduled!=null?"scheduled":choice},{"scheduled_at",scheduled!=null?scheduled.Value.ToUniversalTime().ToString("o"):""},{"updated_at",DateTime.UtcNow.ToString("o")}};
            // A single file is overwritten, so only the latest decision survives, whatever the
            // operation.
            File.WriteAllText(StatePath,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state),System.Text.Encoding.UTF8);
            ClientTelemetry.Action("system.reboot","Reboot decision","completed",100,choice,0,state);
        }
    }

    /// <summary>
    /// The order matters: the executable must be in place and the config written before the
    /// elevated install is run against them.
    /// </summary>
    public static class ServiceBridge
    {
        public static string ConfigureAndInstall()
        {
            // One folder per app version, so each version's service binary is kept separately.
            string root=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","Service",LicenseClient.AppVersion);
            System.IO.Directory.CreateDirectory(root);
            string exe=System.IO.Path.Combine(root,"ElbeVio.Service.exe");
            byte[] payload;
            using(var resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ElbeVio.Service.exe"))
            {
                // A missing resource aborts before anything is written or enrolled.
                if(resource==null)throw new System.IO.InvalidDataException(PulseLocalization.Text("В сборке отсутствует встроенная служба.","The embedded service payload is missing."));
                using(var memory=new System.IO.MemoryStream()){resource.CopyTo(memory);payload=memory.ToArray();}
            }
            // A running service holds its EXE open, so a reinstall (a new enrollment) leaves an
            // identical copy in place instead of failing to overwrite it.
            if(!System.IO.File.Exists(exe)||!System.IO.File.ReadAllBytes(exe).SequenceEqual(payload))
                using(var output=new System.IO.FileStream(exe,System.IO.FileMode.Create,System.IO.FileAccess.Write,System.IO.FileShare.None))
                    output.Write(payload,0,payload.Length);
            // Enrollment is requested on every call, and the token and id it returns go into the
            // config below.
            var enrolled=LicenseClient.ApiPost("/service/enroll",new System.Collections.Generic.Dictionary<string,object>{{"device_hash",LicenseClient.DeviceHash()},{"service_version",LicenseClient.AppVersion},{"allow_background_diagnostics",true},{"capabilities",new[]{"command_receipt","report","scan"}}});
            string token=Convert.ToString(enrolled["service_token"]), serviceId=Convert.ToString(enrolled["service_id"]);
            // Uses the server's capabilities when the response includes them, otherwise the same
            // three that were requested.
            var config=new System.Collections.Generic.Dictionary<string,object>{{"api_base","https://license-service.example/api/v1"},{"service_token",token},{"service_id",serviceId},{"device_hash",LicenseClient.DeviceHash()},{"version",LicenseClient.AppVersion},{"capabilities",enrolled.ContainsKey("capabilities")?enrolled["capabilities"]:new[]{"command_receipt","report","scan"}}};
            byte[] plain=System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(config));
            // DPAPI at machine scope lets any account on this machine decrypt the file, including
            // a service running under a different account, but not another machine.
            byte[] protectedData=System.Security.Cryptography.ProtectedData.Protect(plain,null,System.Security.Cryptography.DataProtectionScope.LocalMachine);
            string dataDir=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor");
            System.IO.Directory.CreateDirectory(dataDir);
            string configPath=System.IO.Path.Combine(dataDir,"service-enrollment.bin");
            System.IO.File.WriteAllBytes(configPath,protectedData);
            // The finally removes the config whether elevation succeeds, is refused or throws, so
            // the file exists only for the duration of the Elevate call. Only the service id is
            // returned to the caller.
            try{ServiceManager.Elevate(exe,"--install \""+configPath+"\"");}
            finally{try{System.IO.File.Delete(configPath);}catch{}}
            return serviceId;
        }
    }
}

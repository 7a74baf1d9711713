/*
 * Decides which running processes count as games and keeps the user's game profiles in a JSON
 * file. Detect goes through the processes of the current session and filters them with NeverGame
 * and IsGame. IsGame draws on saved profiles from Load and on install roots from LibraryRoots,
 * which are cached for five minutes. Save and Remove rewrite the whole profile list under the Gate
 * lock through a temporary file, then journal the change through Journal714.Record. Preset, Advice
 * and Details turn a process name or a detected process into a preset name, an advice text or a
 * journal details dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarsaTor
{
    /// <summary>
    /// One saved game profile, serialized together with the others as a single list; Save and
    /// Remove treat Path as its key and compare it ignoring case.
    /// </summary>
    public sealed class GameProfile715
    {
        /// <summary>
        /// Full path of the game EXE; Save accepts it only when it is rooted and ends in .exe.
        /// </summary>
        public string Path = "";
        public string Name = "";
        public string Preset = "balanced";
        public string BoostProfile = "safe";
        public bool Priority = true;
        public bool AutoStop = true;
        /// <summary>
        /// Starts as an empty array, so a profile with no apps to close still serializes as an
        /// empty list.
        /// </summary>
        public string[] CloseApps = new string[0];
        public bool Power, Auto;
        /// <summary>
        /// Shows the name and the EXE file name, e.g. a profile named Witcher for
        /// C:\Games\witcher3.exe shows as Witcher · witcher3.exe.
        /// </summary>
        public override string ToString() { return Name + " · " + System.IO.Path.GetFileName(Path); }
    }
    public static class Games715
    {
        /// <summary>
        /// Serializes reads and writes of the profile file; Save calls Load while holding it, which
        /// works because C# locks are reentrant on the same thread.
        /// </summary>
        static readonly object Gate = new object();
        public static string TestFolder;
        /// <summary>
        /// TestFolder, when set, replaces the per-user LocalApplicationData\GarsaTor folder; the
        /// file name inside stays the same.
        /// </summary>
        static string FileName { get { return System.IO.Path.Combine(TestFolder ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor"), "game-profiles715.json"); } }
        /// <summary>
        /// Case-insensitive blocklist: exact process names first, then substrings, so mygameupdater
        /// and game_setup are rejected through updater and setup. A null name becomes empty and
        /// matches neither list.
        /// </summary>
        public static bool NeverGame(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            string[] apps = new[] { "explorer", "chrome", "msedge", "firefox", "opera", "discord", "steam", "steamwebhelper", "epicgameslauncher", "epicwebhelper", "gamingservices", "xbox", "msmpeng", "lsass", "winlogon", "svchost", "dwm", "csrss", "services", "system", "taskmgr", "elbevio" };
            if (apps.Contains(n)) return true;
            string[] bad = new[] { "launcher", "anticheat", "battleye", "crashreport", "crashpad", "unins", "setup", "installer", "updater", "vgc", "vgtray" };
            return bad.Any(n.Contains);
        }
        /// <summary>
        /// Checks run in order: a blocklisted name or blank path, a path that cannot be resolved, a
        /// path under the Windows folder, and then a saved profile with the same full path, which
        /// counts even without a window. Otherwise the process needs a main window plus a name in
        /// GameAdvisor.Known or a location under a library root.
        /// </summary>
        public static bool IsGame(string name, string path, bool hasWindow, IEnumerable<GameProfile715> profiles, IEnumerable<string> libraries)
        {
            if (NeverGame(name) || string.IsNullOrWhiteSpace(path)) return false;
            string full;
            try { full = System.IO.Path.GetFullPath(path); } catch { return false; }
            if (full.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            if (profiles.Any(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase))) return true;
            // Adding a backslash to the trimmed root stops C:\Games2\x.exe from matching the root
            // C:\Games, while C:\Games\x.exe still matches.
            return hasWindow && (GameAdvisor.Known.ContainsKey(name) || libraries.Any(r => full.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)));
        }
        static readonly object LibraryGate = new object();
        /// <summary>
        /// Result of the last scan; callers get this same list instance until the cache expires.
        /// </summary>
        static List<string> roots = new List<string>();
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call always scans.
        /// </summary>
        static DateTime librariesAt;
        static List<string> LibraryRoots()
        {
            lock (LibraryGate)
            {
                if (DateTime.UtcNow - librariesAt < TimeSpan.FromMinutes(5)) return roots;
                var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Keeps only existing directories, stored as full paths; the HashSet ignores case,
                // so a folder found twice is kept once, and an error on one path is swallowed.
                Action<string> add = value => { try { if (!string.IsNullOrWhiteSpace(value) && System.IO.Directory.Exists(value)) found.Add(System.IO.Path.GetFullPath(value)); } catch { } };
                // Steam: steamapps\common under SteamPath, plus each path entry in
                // libraryfolders.vdf, whose doubled backslashes are unescaped before
                // steamapps\common is appended.
                try { using (var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) { string path = Convert.ToString(steam == null ? null : steam.GetValue("SteamPath")); if (!string.IsNullOrEmpty(path)) { add(System.IO.Path.Combine(path, "steamapps", "common")); string vdf = System.IO.Path.Combine(path, "steamapps", "libraryfolders.vdf"); if (System.IO.File.Exists(vdf)) foreach (Match m in Regex.Matches(System.IO.File.ReadAllText(vdf), "\"path\"\\s*\"([^\"]+)\"")) add(System.IO.Path.Combine(m.Groups[1].Value.Replace("\\\\", "\\"), "steamapps", "common")); } } } catch { }
                // Epic: each .item manifest is parsed as JSON and its InstallLocation is added; a
                // manifest that cannot be read is skipped and the rest are still read.
                try { string epic = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests"); if (System.IO.Directory.Exists(epic)) foreach (string item in System.IO.Directory.GetFiles(epic, "*.item")) try { var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(item)); if (data.ContainsKey("InstallLocation")) add(Convert.ToString(data["InstallLocation"])); } catch { } } catch { }
                // Xbox: on each fixed drive that is ready, every subfolder of XboxGames adds its
                // Content folder.
                foreach (DriveInfo drive in DriveInfo.GetDrives()) try { if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue; string x = System.IO.Path.Combine(drive.RootDirectory.FullName, "XboxGames"); if (System.IO.Directory.Exists(x)) foreach (string directory in System.IO.Directory.GetDirectories(x)) add(System.IO.Path.Combine(directory, "Content")); } catch { }
                roots = found.ToList(); librariesAt = DateTime.UtcNow; return roots;
            }
        }
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Returns candidate games from the current user's session, with the process that owns the
        /// foreground window first and the rest sorted by name.
        /// </summary>
        public static List<BoostProcess713> Detect()
        {
            var items = new List<BoostProcess713>();
            var profiles = Load(); var libraries = LibraryRoots();
            uint foreground; GetWindowThreadProcessId(GetForegroundWindow(), out foreground);
            foreach (Process p in Process.GetProcesses()) using (p)
            {
                try
                {
                    // Skips other sessions and blocklisted names; an error while reading any
                    // property of a process drops only that process, through the catch below.
                    if (p.SessionId != Process.GetCurrentProcess().SessionId || NeverGame(p.ProcessName)) continue;
                    bool hasWindow = p.MainWindowHandle != IntPtr.Zero;
                    // A process without a window is kept only if some profile's EXE file name,
                    // without extension, equals the process name, so profiled games running
                    // without a window are still found.
                    if (!hasWindow && !profiles.Any(x => string.Equals(Path.GetFileNameWithoutExtension(x.Path), p.ProcessName, StringComparison.OrdinalIgnoreCase))) continue;
                    string path = ProcessPath(p);
                    if (!IsGame(p.ProcessName, path, hasWindow, profiles, libraries)) continue;
                    // Zero stands for a priority class that could not be read.
                    int priority = 0; try { priority = (int)p.PriorityClass; } catch { }
                    // WorkingSet64 / 1048576 gives whole MB, e.g. 3,221,225,472 bytes → 3072.
                    // Kind follows the order IsGame checks: a saved profile, then a known name, then a library root.
                    string kind = profiles.Any(x => string.Equals(x.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) ? "Профиль" : GameAdvisor.Known.ContainsKey(p.ProcessName) ? "Известная игра" : "Библиотека игр";
                    items.Add(new BoostProcess713 { Id = p.Id, Started = p.StartTime.ToUniversalTime().Ticks, Name = p.ProcessName, Path = path, Priority = priority, MemoryMb = p.WorkingSet64 / 1048576, Kind = kind });
                }
                catch { }
            }
            // OrderByDescending on a bool puts true first, so the foreground process comes first.
            return items.OrderByDescending(x => x.Id == foreground).ThenBy(x => x.Name).ToList();
        }
        /// <summary>
        /// Only reads the Game Bar setting: a non-zero AutoGameModeEnabled means enabled and zero
        /// means disabled, while a missing key, missing value or read error gives Unknown.
        /// </summary>
        public static string GameModeStatus()
        {
            try { using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar")) { object v = key == null ? null : key.GetValue("AutoGameModeEnabled"); if (v != null) return Convert.ToInt32(v) != 0 ? "Enabled (настройка Windows)" : "Disabled (включите в параметрах Windows)"; } } catch { }
            return "Unknown · автоматическое управление не поддерживается";
        }
        public static List<GameProfile715> Load()
        {
            // A missing file gives an empty list; a file that fails to parse is logged and also
            // gives an empty list, which the next Save then writes over.
            lock (Gate) try { return File.Exists(FileName) ? new JavaScriptSerializer().Deserialize<List<GameProfile715>>(File.ReadAllText(FileName)) : new List<GameProfile715>(); } catch (Exception ex) { UpdateLog.Write("game.profiles.read", ex.Message); return new List<GameProfile715>(); }
        }
        public static void Save(GameProfile715 profile)
        {
            // Checks the file name without extension against the blocklist before anything is
            // written, so launchers and helper programs are refused.
            if (NeverGame(System.IO.Path.GetFileNameWithoutExtension(profile.Path))) throw new InvalidOperationException("Выбран лаунчер, системный процесс или вспомогательное приложение. Выберите EXE самой игры.");
            if (!System.IO.Path.IsPathRooted(profile.Path) || !string.Equals(System.IO.Path.GetExtension(profile.Path), ".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Выберите исполняемый файл игры EXE.");
            lock (Gate)
            {
                // Dropping any profile with the same path first keeps one profile per EXE, so
                // saving again replaces it.
                var profiles = Load(); profiles.RemoveAll(x => string.Equals(x.Path, profile.Path, StringComparison.OrdinalIgnoreCase)); profiles.Add(profile);
                // The count is taken after the replacement, so editing one of 100 profiles works,
                // while a 101st throws before the file is touched.
                if (profiles.Count > 100) throw new InvalidOperationException("Доступно до 100 игровых профилей.");
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FileName));
                // Writes the full list to a .tmp file; File.Replace or Move then puts it in place,
                // so the profile file is not left half-written.
                string temp = FileName + ".tmp"; System.IO.File.WriteAllText(temp, new JavaScriptSerializer().Serialize(profiles));
                if (System.IO.File.Exists(FileName)) System.IO.File.Replace(temp, FileName, null); else System.IO.File.Move(temp, FileName);
            }
            // Journaled outside the lock, and only once the write has succeeded.
            Journal714.Record("game.profile", "completed", "Сохранён профиль: " + profile.Name, new Dictionary<string,object>{{"game_name",profile.Name},{"executable_path",profile.Path},{"preset",profile.Preset},{"automatic",profile.Auto},{"power",profile.Power},{"priority",profile.Priority},{"close_apps",profile.CloseApps}});
        }
        public static void Remove(string path)
        {
            lock (Gate)
            {
                // A path with no profile still rewrites the file unchanged and still journals the
                // removal.
                var profiles = Load(); profiles.RemoveAll(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
                string temp = FileName + ".tmp"; File.WriteAllText(temp, new JavaScriptSerializer().Serialize(profiles));
                if (System.IO.File.Exists(FileName)) System.IO.File.Replace(temp, FileName, null); else System.IO.File.Move(temp, FileName);
            }
            Journal714.Record("game.profile_removed", "completed", "Удалён игровой профиль", new Dictionary<string,object>{{"executable_path",path}});
        }
        /// <summary>
        /// Queries the image name with limited-information access (0x1000) and closes that handle
        /// in every case, then falls back to MainModule; returns an empty string when both fail.
        /// </summary>
        public static string ProcessPath(Process p)
        {
            IntPtr h = OpenProcess(0x1000, false, p.Id);
            // n is the buffer size in characters going in and the length written coming out.
            try { if (h != IntPtr.Zero) { int n = 32768; var sb = new StringBuilder(n); if (QueryFullProcessImageName(h, 0, sb, ref n)) return sb.ToString(); } }
            finally { if (h != IntPtr.Zero) CloseHandle(h); }
            try { return p.MainModule.FileName; } catch { return ""; }
        }
        /// <summary>
        /// Exact lowercase match on the process name: listed competitive titles give competitive,
        /// listed heavy titles give quality, and anything else gives balanced.
        /// </summary>
        public static string Preset(string process)
        {
            string p = (process ?? "").ToLowerInvariant();
            string[] comp = { "cs2", "valorant-win64-shipping", "r5apex", "dota2", "rocketleague", "overwatch", "rainbowsix", "league of legends" };
            if (comp.Contains(p)) return "competitive";
            string[] quality = { "cyberpunk2077", "eldenring", "gta5", "rdr2", "starfield", "hogwartslegacy", "baldursgate3", "bg3_dx11", "witcher3" };
            return quality.Contains(p) ? "quality" : "balanced";
        }
        /// <summary>
        /// Any preset other than competitive or quality, null included, gets the balanced text.
        /// </summary>
        public static string Advice(string preset)
        {
            if (preset == "competitive") return "Соревновательная игра: приоритет выше обычного при разрешении Windows. Проверьте максимальную частоту экрана; низкую задержку и лимит кадров выбирайте в самой игре. Голосовой чат не закрывайте, если он нужен команде.";
            if (preset == "quality") return "Тяжёлая графика: проверьте выбор производительного GPU. Если нагрузка на GPU высокая, сравните качество теней, трассировку лучей и доступное масштабирование в игре. ElbeVio не меняет файлы и настройки качества без вас.";
            return "Универсальный профиль: сохраняет питание по умолчанию, повышает приоритет выбранного процесса до High. Закройте только выбранные приложения; сравните плавность в одинаковой сцене.";
        }
        /// <summary>
        /// Any line status other than Online, unknown included, counts as battery.
        /// </summary>
        public static bool OnBattery() { return SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online; }
        /// <summary>
        /// session_id joins the pid and the start ticks, e.g. 4120-123456, so a later process that
        /// reuses the pid gets a different id.
        /// </summary>
        public static Dictionary<string, object> Details(BoostProcess713 game, string name)
        {
            return new Dictionary<string, object> { { "game_name", name }, { "executable", game.Name + ".exe" }, { "executable_path", game.Path }, { "pid", game.Id }, { "process_started_utc", new DateTime(game.Started, DateTimeKind.Utc).ToString("o") }, { "observed_at", DateTime.UtcNow.ToString("o") }, { "session_id", game.Id + "-" + game.Started }, { "source", "local_windows_process" } };
        }
    }
}

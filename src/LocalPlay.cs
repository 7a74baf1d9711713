using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarsaTor
{
    /// <summary>
    /// Playtime of one catalogue game, kept on this computer per game slug. Executable is the
    /// process the game runs as; its sessions, as the game journal sees them end, add to HoursPlayed.
    /// </summary>
    public sealed class LocalPlayProfile
    {
        public double HoursPlayed;
        public string Executable = "", LastPlayedUtc = "";
        static readonly object Gate = new object();
        static string FileName { get { return Path.Combine(LocalPlayStore.Folder, "play-profiles.json"); } }
        public static Dictionary<string, LocalPlayProfile> Load()
        {
            lock (Gate) try { return File.Exists(FileName) ? new JavaScriptSerializer().Deserialize<Dictionary<string, LocalPlayProfile>>(File.ReadAllText(FileName)) ?? new Dictionary<string, LocalPlayProfile>() : new Dictionary<string, LocalPlayProfile>(); } catch (Exception ex) { UpdateLog.Write("games.playtime.read", ex.Message); return new Dictionary<string, LocalPlayProfile>(); }
        }
        /// <summary>
        /// Called when a game is started from the «Игры» page; an empty executable keeps the one
        /// known before.
        /// </summary>
        public static void Link(string slug, string executable)
        {
            lock (Gate) { var all = Load(); LocalPlayProfile profile; if (!all.TryGetValue(slug, out profile)) all[slug] = profile = new LocalPlayProfile(); if (!string.IsNullOrWhiteSpace(executable)) profile.Executable = Path.GetFileNameWithoutExtension(executable.Trim()); Save(all); }
        }
        /// <summary>
        /// Adds a finished session of the named process to every game linked to it.
        /// </summary>
        public static void Add(string executable, double hours)
        {
            lock (Gate)
            {
                var all = Load(); bool changed = false;
                foreach (var profile in all.Values) if (profile.Executable.Length > 0 && string.Equals(profile.Executable, executable, StringComparison.OrdinalIgnoreCase)) { profile.HoursPlayed += hours; profile.LastPlayedUtc = DateTime.UtcNow.ToString("o"); changed = true; }
                if (changed) Save(all);
            }
        }
        static void Save(Dictionary<string, LocalPlayProfile> all)
        {
            // Written to a temp file and swapped in, as Games715 saves its profiles.
            Directory.CreateDirectory(LocalPlayStore.Folder); string temp = FileName + ".tmp"; File.WriteAllText(temp, new JavaScriptSerializer().Serialize(all));
            if (File.Exists(FileName)) File.Replace(temp, FileName, null); else File.Move(temp, FileName);
        }
    }

    /// <summary>
    /// Screenshots of the catalogue games, kept on this computer under Screenshots\&lt;slug&gt;.
    /// </summary>
    public static class LocalPlayStore
    {
        public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Play"); } }
        /// <summary>
        /// Only a PNG or JPEG file, recognised by its first bytes, is copied.
        /// </summary>
        public static ApiResult SaveScreenshot(string slug, string file)
        {
            try
            {
                var head = new byte[4]; int read; using (var stream = File.OpenRead(file)) read = stream.Read(head, 0, 4);
                string extension = read == 4 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47 ? ".png" : read >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF ? ".jpg" : null;
                if (extension == null) return new ApiResult { Message = "Файл не является изображением PNG или JPEG." };
                // The slug comes from the server, so only safe characters name the folder.
                string folder = Path.Combine(Folder, "Screenshots", Regex.Replace(slug ?? "", "[^A-Za-z0-9_-]", "_"));
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + extension);
                File.Copy(file, target);
                return new ApiResult { Success = true, Message = target };
            }
            catch (Exception ex) { return new ApiResult { Message = ex.Message }; }
        }
    }
}

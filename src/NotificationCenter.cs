/*
 * Shows server announcements as tray balloon notifications once per account, remembering which ids
 * were already seen. ShowNew skips seen ids, shows each new announcement, acknowledges it to the
 * server and saves the updated set. MarkSeen adds a single id. Both hold Gate around the
 * read-modify-write of the per-account file, so threads in this process cannot lose each other's
 * ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace GarsaTor
{
    public static class NotificationCenter
    {
        static readonly object Gate = new object();
        public static List<Dictionary<string, object>> ShowNew(IEnumerable<Dictionary<string, object>> announcements)
        {
            var newly = new List<Dictionary<string, object>>();
            lock (Gate)
            {
                var seen = new HashSet<int>(ReadSeen());
                foreach (var item in announcements ?? Enumerable.Empty<Dictionary<string, object>>())
                {
                    int id;
                    // Entries with a missing, non-numeric, zero or negative id are skipped.
                    // Because seen grows inside the loop, a repeated id in the same batch is also
                    // skipped.
                    if (!int.TryParse(Convert.ToString(item.ContainsKey("id") ? item["id"] : "0"), out id) || id <= 0 || seen.Contains(id)) continue;
                    // With no desktop_toast key a toast is shown. Otherwise LicenseClient.Bool
                    // decides, defaulting to true. An announcement without a toast still counts as
                    // new and is acknowledged.
                    bool toast = !item.ContainsKey("desktop_toast") || LicenseClient.Bool(item["desktop_toast"], true);
                    if (toast) Show(Convert.ToString(item.ContainsKey("title") ? item["title"] : "ElbeVio"), Convert.ToString(item.ContainsKey("body") ? item["body"] : ""));
                    newly.Add(item); seen.Add(id);
                    // A failed acknowledgement is ignored, and the id is still saved locally, so
                    // it is not sent again.
                    try { LicenseClient.ApiPost("/news/ack", new Dictionary<string, object> { { "announcement_id", id }, { "device_hash", LicenseClient.DeviceHash() } }); } catch { }
                }
                WriteSeen(seen);
            }
            return newly;
        }
        public static void Show(string title, string message)
        {
            try
            {
                // Text longer than 240 characters is cut and ends in "…". A null message throws
                // here and falls through to the message box below.
                var icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Information, Visible = true, BalloonTipTitle = string.IsNullOrWhiteSpace(title) ? "ElbeVio" : title, BalloonTipText = message.Length > 240 ? message.Substring(0, 240) + "…" : message, BalloonTipIcon = ToolTipIcon.Info };
                icon.ShowBalloonTip(7000);
                // The 9-second timer outlasts the 7-second balloon, then hides and disposes the
                // icon so it does not stay in the tray.
                var timer = new System.Windows.Forms.Timer { Interval = 9000 };
                timer.Tick += delegate { timer.Stop(); icon.Visible = false; icon.Dispose(); timer.Dispose(); };
                timer.Start();
            }
            catch { System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information); }
        }
        public static void MarkSeen(int id) { lock (Gate) { var seen = new HashSet<int>(ReadSeen()); seen.Add(id); WriteSeen(seen); } }
        /// <summary>
        /// A non-positive AccountId uses "anonymous", so each account keeps its own seen list.
        /// </summary>
        static string SeenPath() { var account = LicenseClient.AccountId > 0 ? LicenseClient.AccountId.ToString() : "anonymous"; return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "news-seen-" + account + ".txt"); }
        static IEnumerable<int> ReadSeen()
        {
            // Unparseable lines become 0 and are dropped, and at most 2000 ids are read. Any read
            // error counts as nothing seen.
            try { var path = SeenPath(); if (!File.Exists(path)) return new int[0]; return File.ReadAllLines(path).Select(x => { int v; return int.TryParse(x, out v) ? v : 0; }).Where(x => x > 0).Take(2000).ToArray(); }
            catch { return new int[0]; }
        }
        static void WriteSeen(IEnumerable<int> values)
        {
            // The ids are written highest first and capped at 2000, so the lowest ids drop off
            // once the cap is passed.
            try { var path = SeenPath(); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllLines(path, values.OrderByDescending(x => x).Take(2000).Select(x => x.ToString()), System.Text.Encoding.UTF8); }
            catch { }
        }
    }
}

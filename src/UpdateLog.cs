/*
 * Appends timestamped stage entries to update.log under LocalApplicationData, GarsaTor, Logs.
 */
using System;
using System.IO;
using System.Text;

namespace GarsaTor
{
    public static class UpdateLog
    {
        public static string PathValue
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Logs", "update.log"); }
        }
        public static void Write(string stage, object details)
        {
            try
            {
                string path = PathValue;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each line reads as an ISO 8601 UTC timestamp, the stage and the details,
                // separated by " | ". Write errors are swallowed, so logging never stops an
                // update.
                File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " | " + stage + " | " + Convert.ToString(details) + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}

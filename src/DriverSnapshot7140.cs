/*
 * Keeps a JSON copy of the last seen driver list in the local application data folder and turns
 * the difference from a new list into readable lines in Changes. Capture loads the stored list and
 * sets Changes, either to a first-snapshot note or to the result of Compare. It then writes the
 * new list through a temporary file. Any exception is passed to UpdateLog.Write instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace GarsaTor
{
    public static class DriverSnapshot7140
    {
        static readonly string FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "driver-snapshot-7140.json");
        public static List<string> Changes = new List<string>();

        public static List<string> Compare(IEnumerable<DriverRecord> previous, IEnumerable<DriverRecord> current)
        {
            // Old records are keyed by DeviceId, ignoring case. For repeated ids the first record
            // is kept, so ToDictionary cannot throw on duplicates.
            var old = previous.GroupBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var d in current)
            {
                DriverRecord p;
                // A device missing from the old list is reported as found and skips the version
                // and problem-code checks. Devices that disappeared are not reported.
                if (!old.TryGetValue(d.DeviceId, out p)) { result.Add("Обнаружено: " + d.DeviceName + " · " + d.Version); continue; }
                if (!DriverPostInstall719.SameVersion(p.Version, d.Version)) result.Add(d.DeviceName + ": " + p.Version + " → " + d.Version);
                if (p.ProblemCode != d.ProblemCode) result.Add(d.DeviceName + ": код устройства " + p.ProblemCode + " → " + d.ProblemCode);
            }
            return result;
        }
        public static void Capture(IEnumerable<DriverRecord> source)
        {
            try
            {
                var current = source.ToList();
                // An empty source returns before any file access, so neither Changes nor the
                // stored snapshot is replaced by an empty list.
                if (current.Count == 0) return;
                var js = new JavaScriptSerializer { MaxJsonLength = 16777216 };
                List<DriverRecord> old = File.Exists(FileName) ? js.Deserialize<List<DriverRecord>>(File.ReadAllText(FileName)) : null;
                Changes = old == null ? new List<string> { "Первый снимок сохранён. Сравнение появится после следующей проверки." } : Compare(old, current);
                // The new list is written to a .tmp file first and then swapped in with
                // File.Replace or File.Move, so an exception during the write leaves the previous
                // snapshot file untouched.
                string temp = FileName + ".tmp"; Directory.CreateDirectory(Path.GetDirectoryName(FileName)); File.WriteAllText(temp, js.Serialize(current));
                if (File.Exists(FileName)) File.Replace(temp, FileName, null); else File.Move(temp, FileName);
            }
            catch (Exception ex) { UpdateLog.Write("drivers.snapshot", ex.Message); }
        }
    }
}

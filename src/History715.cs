/*
 * Maps a result string to a history state, ignoring case and treating null as empty; "Installed"
 * becomes completed, "Error: disk" failed, and anything unknown partial.
 */
using System;

namespace GarsaTor
{
    public static class History715
    {
        public static string State(string result)
        {
            string r = (result ?? "").ToLowerInvariant();
            if (r == "failed" || r.StartsWith("error")) return "failed";
            if (r == "completed" || r == "installed" || r == "restored") return r == "restored" ? r : "completed";
            if (r == "cancelled" || r == "denied") return r;
            return "partial";
        }
    }
}

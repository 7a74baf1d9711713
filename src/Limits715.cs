/*
 * Reads values from deserialized JSON dictionaries and formats a license quota summary as six
 * lines of text. Missing or null values print as "без лимита". Dict returns an empty dictionary
 * instead of null when the key is missing or holds another type, so lookups can be chained.
 */
using System;
using System.Collections.Generic;

namespace GarsaTor
{
    public static class Limits715
    {
        public static Dictionary<string, object> Dict(Dictionary<string, object> data, string key)
        { object v; return data.TryGetValue(key, out v) && v is Dictionary<string, object> ? (Dictionary<string, object>)v : new Dictionary<string, object>(); }
        public static string Value(Dictionary<string, object> data, string key) { object v; return !data.TryGetValue(key, out v) || v == null ? "без лимита" : Convert.ToString(v); }
        public static string QuotaText(Dictionary<string, object> q)
        {
            // When "allowed" is present and false, the first line shows 0 with the message instead
            // of the remaining count. A "kind" of "trial" switches the period wording, and a
            // missing or null "resets_at" prints the trial note instead of a date.
            return "Можно установить сейчас: " + (q.ContainsKey("allowed") && !LicenseClient.Bool(q["allowed"], false) ? "0 · " + Value(q,"message") : Value(q,"remaining")) + "\n" +
                "За " + (Value(q,"kind") == "trial" ? "весь пробный период" : "период лицензии") + ": использовано " + Value(q,"used") + " · лимит " + Value(q,"period_limit") + " · осталось " + Value(q,"period_remaining") + "\n" +
                "Сегодня: использовано " + Value(q,"daily_used") + " · лимит " + Value(q,"day_limit") + " · осталось " + Value(q,"daily_remaining") + "\n" +
                "Сброс дневного счётчика: " + Value(q,"daily_resets_at") + " UTC\n" +
                "Новый период: " + (q.ContainsKey("resets_at") && q["resets_at"] != null ? Value(q,"resets_at") + " UTC" : "не предусмотрен для пробного доступа") + "\n" +
                "Учитываются зарезервированные и начатые попытки установки, включая завершившиеся ошибкой.";
        }
    }
}

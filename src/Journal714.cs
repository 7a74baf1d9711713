/*
 * Queues journal events per account as encrypted files on disk and delivers them to the server in
 * batches. Record cleans up and bounds an event, encrypts it for the current Windows user, writes
 * it as a .bin file and starts a Flush. Flush also runs from the timer set up by Start and from
 * FlushAsync, and an interlocked flag lets only one run at a time. It reads the oldest files,
 * posts them and deletes only those the server accepts. SetPolicy changes the batch and size
 * limits that later calls use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GarsaTor
{
    public static class Journal714
    {
        static readonly object Gate = new object();
        /// <summary>
        /// 1 while a Flush runs and 0 otherwise; it is swapped through Interlocked, so a second
        /// caller returns at once instead of sending the same files again.
        /// </summary>
        static int flushing;
        static Timer timer;
        /// <summary>
        /// Last readable outcome of a save or delivery, overwritten by Record and Flush.
        /// </summary>
        public static string LastStatus = "Журнал ещё не синхронизирован";
        // Limits of the delivered quota policy; until one arrives the built-in values apply.
        static int batchEvents = 5, batchRounds = 5, queueLimit = 3000, eventBytes = 60000;
        /// <summary>
        /// Takes the journal limits from the public part of the server's quota policy. Missing,
        /// non-numeric or non-positive values keep the current limit.
        /// </summary>
        public static void SetPolicy(Dictionary<string, object> policy)
        {
            // E.g. a value of "10" replaces the limit, while "0", "-3" or "abc" leave it as it is;
            // a null policy changes nothing.
            Func<string, int, int> read = (key, current) => { int v; return policy != null && policy.ContainsKey(key) && int.TryParse(Convert.ToString(policy[key]), out v) && v > 0 ? v : current; };
            batchEvents = read("journal_batch_events", batchEvents); batchRounds = read("journal_batches_per_flush", batchRounds);
            queueLimit = read("journal_queue_limit", queueLimit); eventBytes = read("journal_event_bytes", eventBytes);
        }
        public static Task FlushAsync() { return Task.Run(() => Flush()); }
        /// <summary>
        /// Flushes now; true when nothing of this account is left waiting on this PC.
        /// </summary>
        public static async Task<bool> RetryAsync()
        {
            await FlushAsync();
            // Only *.bin files count, so records set aside as corrupt do not make this false; no
            // account or an I/O error gives false.
            try { string folder = Folder; return LicenseClient.AccountId > 0 && (!Directory.Exists(folder) || Directory.GetFiles(folder, "*.bin").Length == 0); } catch { return false; }
        }

        static Dictionary<string, object> Send(Dictionary<string, object> payload, string token)
        {
            return LicenseClient.ApiPostForSession("/client/journal", payload, token);
        }
        /// <summary>
        /// One subfolder per account id keeps each account's queue separate.
        /// </summary>
        static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Journal714", LicenseClient.AccountId.ToString()); } }
        public static void Start()
        {
            // The timer is created once and fires after one second, then every 30 seconds; each
            // call still records an app.start event.
            if (timer == null) timer = new Timer(x => Flush(), null, 1000, 30000);
            Record("app.start", "completed", "Приложение запущено", null);
        }
        /// <summary>
        /// Bounds details before serialization: nesting deeper than six levels becomes null, and
        /// strings over 2000 characters keep their first 2000 plus a marker. Dictionaries keep 80
        /// entries and gain truncated = true, while other sequences keep 80 items without a flag
        /// and become arrays. Strings are tested before IEnumerable because a string is also a
        /// sequence of characters.
        /// </summary>
        static object Bound(object value, int depth)
        {
            if (value == null || depth > 6) return null;
            string s = value as string;
            if (s != null) return s.Length <= 2000 ? s : s.Substring(0, 2000) + " [сокращено]";
            var d = value as IDictionary;
            if (d != null)
            {
                var x = new Dictionary<string, object>(); int n = 0;
                foreach (DictionaryEntry e in d) { if (n++ >= 80) { x["truncated"] = true; break; } x[Convert.ToString(e.Key)] = Bound(e.Value, depth + 1); }
                return x;
            }
            var en = value as IEnumerable;
            if (en != null)
            {
                var list = new List<object>();
                foreach (object it in en) { if (list.Count >= 80) { break; } list.Add(Bound(it, depth + 1)); }
                return list.ToArray();
            }
            return value;
        }
        public static void Record(string type, string state, string summary, Dictionary<string, object> details = null)
        {
            long user = LicenseClient.AccountId;
            // Nothing is stored without a signed-in account and a token.
            if (user <= 0 || string.IsNullOrWhiteSpace(LicenseClient.Token)) return;
            try
            {
                string folder = Folder; string id = Guid.NewGuid().ToString("N");
                // For a dictionary at depth 0, Bound returns a new Dictionary, so the cast holds
                // and the caller's dictionary is left unchanged.
                var safe = (Dictionary<string, object>)Bound(details ?? new Dictionary<string, object>(), 0);
                // created and rolled_back become started and restored; any other unlisted state
                // becomes partial and keeps the old value, e.g. skipped turns into partial with
                // original_status skipped.
                state = state == "created" ? "started" : state == "rolled_back" ? "restored" : state;
                if (!new[] { "started", "running", "completed", "partial", "failed", "cancelled", "denied", "active", "restored" }.Contains(state)) { safe["original_status"] = state; state = "partial"; }
                // Lowercases the type and turns each character outside a-z, 0-9, _, . and - into
                // _, e.g. Game Profile becomes game_profile.
                type = Regex.Replace((type ?? "app.event").ToLowerInvariant(), "[^a-z0-9_.-]", "_");
                // A type that does not start with a letter gets app. in front, e.g. 7zip becomes
                // app.7zip, and the result is cut to 81 characters.
                if (type.Length == 0 || type[0] < 'a' || type[0] > 'z') type = "app." + type; if (type.Length > 81) type = type.Substring(0, 81);
                var payload = new Dictionary<string, object> { { "event_id", id }, { "event_type", type }, { "status", state }, { "summary", Bound(summary, 0) }, { "occurred_at", DateTime.UtcNow.ToString("o") }, { "details", safe } };
                var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 }; string json = serializer.Serialize(payload);
                // Events over the policy's size (60,000 UTF-8 bytes by default) keep only an
                // 8000-character preview of details.
                if (Encoding.UTF8.GetByteCount(json) > eventBytes) { payload["details"] = new Dictionary<string, object> { { "truncated", true }, { "reason", "Большой отчёт сокращён для доставки. Основной полный отчёт доступен отдельно." }, { "preview", serializer.Serialize(safe).Substring(0, Math.Min(8000, serializer.Serialize(safe).Length)) } }; json = serializer.Serialize(payload); }
                // Encrypted for the current Windows user, so Flush can read it back only under
                // that user.
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                lock (Gate)
                {
                    // If the account changed while the event was being prepared, the event is
                    // dropped instead of being written to the earlier account's folder.
                    if (user != LicenseClient.AccountId) return;
                    Directory.CreateDirectory(folder);
                    // At the queue limit (3000 files by default) new events are discarded, not queued.
                    if (Directory.GetFiles(folder, "*.bin").Length >= queueLimit) { LastStatus = "Очередь журнала заполнена. Проверьте связь с сервером."; UpdateLog.Write("journal.full", type); return; }
                    // Names start with UTC ticks, so sorting them in Flush yields the oldest
                    // events first; the GUID keeps each name unique.
                    string final = Path.Combine(folder, DateTime.UtcNow.Ticks + "-" + id + ".bin");
                    // Written as .tmp and then renamed, so Flush, which lists only *.bin, never
                    // reads a half-written file.
                    File.WriteAllBytes(final + ".tmp", protectedBytes); File.Move(final + ".tmp", final); LastStatus = "Событие сохранено. Ожидает отправки.";
                }
                // Starts delivery at once; if a flush is already running, the flushing flag makes
                // this call return immediately.
                Task.Run(() => Flush());
            }
            catch (Exception ex) { LastStatus = "Не удалось сохранить журнал: " + ex.Message; UpdateLog.Write("journal.save", ex.Message); }
        }
        public static void Flush()
        {
            // Nothing is sent while GameBoost713.Active is true; queued files wait for a later
            // call.
            if (GameBoost713.Active) return;
            if (Interlocked.Exchange(ref flushing, 1) != 0) return;
            try
            {
                long user = LicenseClient.AccountId; string token = LicenseClient.Token;
                if (user <= 0 || string.IsNullOrWhiteSpace(token)) return; string folder = Folder;
                if (!Directory.Exists(folder)) return;
                // At most batchRounds rounds of batchEvents events per call (5 of 5 by default, so
                // no more than 25 events).
                for (int round = 0; round < batchRounds; round++)
                {
                    // Sorting the full paths orders them by their tick prefix, oldest first.
                    var files = Directory.GetFiles(folder, "*.bin").OrderBy(x => x).Take(batchEvents).ToArray();
                    if (files.Length == 0) { LastStatus = Directory.GetFiles(folder, "*.corrupt-*").Length > 0 ? "События доставлены; есть повреждённые записи журнала. Обратитесь в поддержку." : "Все сохранённые события доставлены"; return; }
                    var loaded = new List<Dictionary<string, object>>();
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
                    var names = new List<string>();
                    foreach (string file in files)
                    {
                        // A file that cannot be decrypted or parsed gets a .corrupt- suffix, which
                        // takes it out of the *.bin pattern, so it is not tried again.
                        try { loaded.Add(serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)))); names.Add(file); }
                        catch (Exception ex) { File.Move(file, file + ".corrupt-" + Guid.NewGuid().ToString("N")); UpdateLog.Write("journal.corrupt", ex.Message); }
                    }
                    // Keeps only the names that loaded, in the same order as loaded, so index i
                    // below pairs each file with its event.
                    files = names.ToArray();
                    // If every file in a round was corrupt, the next round takes the following
                    // files.
                    if (loaded.Count == 0) continue;
                    // Stops if the account or token changed during the round, so events are not
                    // sent under another session.
                    if (user != LicenseClient.AccountId || token != LicenseClient.Token) return;
                    Dictionary<string, object> response = Send(new Dictionary<string, object> {
                        { "device_hash", LicenseClient.DeviceHash() }, { "app_version", LicenseClient.AppVersion }, { "events", loaded.ToArray() }
                    }, token);
                    var accepted = response.ContainsKey("accepted") ? response["accepted"] as IEnumerable : null;
                    // A reply without accepted throws, so the catch below records the delay and
                    // all files stay queued for the next try.
                    if (accepted == null) throw new IOException("Сервер не подтвердил сохранение.");
                    string[] accepted_ids = accepted.Cast<object>().Select(Convert.ToString).ToArray();
                    // Deletes only files whose event id was accepted; rejected events stay queued.
                    for (int i = 0; i < files.Length; i++) if (accepted_ids.Contains(Convert.ToString(loaded[i]["event_id"]))) File.Delete(files[i]);
                    LastStatus = "Доставлено серверу: " + DateTime.Now.ToString("HH:mm:ss");
                    // With nothing accepted, the remaining rounds would resend the same oldest
                    // files, so the flush stops here.
                    if (accepted_ids.Length == 0) return;
                }
            }
            catch (Exception ex) { LastStatus = "Отправка отложена: " + ex.Message; UpdateLog.Write("journal.retry", ex.Message); }
            finally { Interlocked.Exchange(ref flushing, 0); }
        }
    }
    public sealed class NetworkUnavailableException : Exception
    {
        /// <summary>
        /// Keeps the underlying exception as InnerException.
        /// </summary>
        public NetworkUnavailableException(string message, Exception inner) : base(message, inner) { }
    }
    public sealed class TwoFactorNeededException : Exception
    {
        public TwoFactorNeededException() : base() { }
    }
    public sealed class EmailVerificationNeededException : Exception
    {
        public EmailVerificationNeededException() : base("Подтвердите email шестизначным кодом из письма.") { }
    }
    public sealed class ServerRejectedException : Exception
    {
        public ServerRejectedException(string message) : base(message) { }
    }
}

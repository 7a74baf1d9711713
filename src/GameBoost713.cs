using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace GarsaTor {
/// <summary>
/// The one Game Boost session of this user: a BoostEngine713 over WindowsBoost713 whose snapshot
/// lives in %LOCALAPPDATA%\GarsaTor, plus the licence gate that every paid action passes.
/// </summary>
public static class GameBoost713 {
    static readonly object Gate = new object();
    static BoostEngine713 engine;
    static WindowsBoost713 system;
    static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor"); } }
    static string SnapshotFile { get { return Path.Combine(Folder, "game-boost713.json"); } }
    public static string ReportFile { get { return Path.Combine(Folder, "game-boost-report713.txt"); } }
    /// <summary>
    /// Made on first use; the constructor reads a snapshot left by an earlier run and throws if it
    /// cannot be read, which Recover shows at startup.
    /// </summary>
    public static BoostEngine713 Engine { get { lock (Gate) { if (engine == null) { var backend = new WindowsBoost713(); engine = new BoostEngine713(backend, SnapshotFile); system = backend; } return engine; } } }
    /// <summary>
    /// Read from timer threads (Journal714.Flush), so it never throws: an unreadable snapshot still
    /// counts as a session while its file exists.
    /// </summary>
    public static bool Active { get { try { return Engine.Active; } catch { return File.Exists(SnapshotFile); } } }
    /// <summary>
    /// Throws a readable reason unless the server granted the feature to an active licence with a
    /// valid lease (LicenseClient.FeatureAvailable).
    /// </summary>
    public static void RequireFeature(string key) {
        if (LicenseClient.FeatureAvailable(key)) return;
        if (!LicenseClient.Active) throw new InvalidOperationException("Лицензия ElbeVio не активна. Войдите в аккаунт или продлите подписку." + (string.IsNullOrEmpty(LicenseClient.LicenseReason) ? "" : " Причина: " + LicenseClient.LicenseReason));
        if (!UpdateTrust.LeaseValid) throw new InvalidOperationException("Лицензию нужно подтвердить на сервере. Подключитесь к интернету и обновите статус аккаунта.");
        throw new InvalidOperationException("Функция «" + key + "» не входит в текущий тариф.");
    }
    /// <summary>
    /// Writes the local report file and records the same event in the journal with the session
    /// metrics.
    /// </summary>
    public static void Report(string type, string state, string text) {
        var details = new Dictionary<string, object>(Engine.Metrics);
        lock (Gate) { Directory.CreateDirectory(Folder); File.WriteAllText(ReportFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · " + type + " · " + state + "\r\n" + text + "\r\n\r\n" + new JavaScriptSerializer().Serialize(details) + "\r\n", Encoding.UTF8); }
        Journal714.Record(type, state, text, details);
    }
    /// <summary>
    /// Restores a session left by a crash, a closed window or the maintenance screen. A partial
    /// restore keeps the snapshot and throws with the engine log.
    /// </summary>
    public static void Recover() {
        var boost = Engine; if (!boost.Active) return;
        bool restored = boost.Restore(); Report("boost_restore", restored ? "restored" : "partial", "Восстановление прерванного сеанса Game Boost\n" + string.Join("\n", boost.Log));
        if (!restored) throw new InvalidOperationException(string.Join(" ", boost.Log));
    }
    /// <summary>
    /// The page's enable path: licence gate, no power switch on battery, then the engine and its
    /// report. priority is the text of the priority choice; only "Normal"/"Обычный" leaves the
    /// game's priority alone.
    /// </summary>
    public static void Enable(bool power, BoostProcess713 game, BoostProcess713[] apps, string priority, string profile) {
        RequireFeature("game_boost");
        bool raise = !new[] { "normal", "обычный", "без изменений" }.Contains((priority ?? "").Trim().ToLowerInvariant());
        Engine.Enable(power && !Games715.OnBattery(), game, apps, raise, profile);
        Engine.Metrics["game_mode"] = Games715.GameModeStatus();
        Report("game_boost", "active", string.Join("\n", Engine.Log));
    }
    /// <summary>
    /// Same parameter list as Enable so the page can pick either; the arguments are not needed
    /// because the snapshot holds what to restore. A partial restore stays active and is logged.
    /// </summary>
    public static void Disable(bool power, BoostProcess713 game, BoostProcess713[] apps, string priority, string profile) {
        bool restored = Engine.Restore();
        Report("boost_restore", restored ? "restored" : "partial", string.Join("\n", Engine.Log));
    }
    /// <summary>
    /// Runs shortly after Enable: reads the saved snapshot back and checks that what it records
    /// is still in force, so the log shows changes made outside ElbeVio before the game runs long.
    /// </summary>
    public static void CheckIntegrity() {
        var boost = Engine; if (!boost.Active) return;
        var snapshot = new JavaScriptSerializer().Deserialize<BoostSnapshot713>(File.ReadAllText(SnapshotFile)); var found = new List<string>();
        try { if (snapshot.PriorityChanged && system.Priority(snapshot.Game) != snapshot.PriorityTarget) found.Add("приоритет игры изменён вне ElbeVio"); } catch (ArgumentException) { found.Add("игра уже завершилась"); }
        try { if (snapshot.PowerChanged && !string.Equals(system.ActivePower(), snapshot.PowerTarget, StringComparison.OrdinalIgnoreCase)) found.Add("схема питания изменена вне ElbeVio"); } catch (Exception e) { found.Add("питание: " + e.Message); }
        foreach (var app in snapshot.Background) try { if (system.Priority(app) != app.TargetPriority) found.Add(app.Name + ": приоритет изменён вне ElbeVio"); } catch (ArgumentException) { }
        boost.Log.Add(found.Count == 0 ? "Проверка сеанса: изменения на месте, снимок для восстановления сохранён." : "Проверка сеанса: " + string.Join("; ", found) + ". Восстановление вернёт только значения, которые установил ElbeVio.");
        Report("game_boost", "active", string.Join("\n", boost.Log));
    }
}
}

/*
 * Raises a running game's process priority, can switch to a high-performance power scheme and, for
 * any profile other than "safe", lowers Normal-priority background processes to BelowNormal, then
 * undoes these changes later. Each change is recorded in a snapshot that is written to disk before
 * the change is applied. A snapshot file found at construction therefore makes the engine Active,
 * and Restore can undo a session left over from an earlier run. MeasureAfter only refreshes memory
 * metrics while a snapshot exists. Restore clears each flag or list entry as it is undone and
 * deletes the file only when nothing is left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Collections.Concurrent;
using ElbeVioCore;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;
using System.ServiceProcess;

namespace GarsaTor {
public sealed class BoostEngine713 {
    readonly IBoostSystem713 system;
    readonly string file;
    BoostSnapshot713 snapshot;
    /// <summary>
    /// Active depends only on the snapshot, so it stays true from Enable until a fully successful
    /// Restore, even across restarts while the file exists.
    /// </summary>
    public bool Active { get { return snapshot != null; } }
    public readonly List<string> Log = new List<string>();
    public readonly Dictionary<string, object> Metrics = new Dictionary<string, object>();
    /// <summary>
    /// A leftover snapshot is loaded with JavaScriptSerializer, and a read or parse error
    /// propagates to the caller.
    /// </summary>
    public BoostEngine713(IBoostSystem713 backend, string snapshotFile) { system = backend; file = snapshotFile; if (File.Exists(file)) snapshot = new JavaScriptSerializer().Deserialize<BoostSnapshot713>(File.ReadAllText(file)); }
    /// <summary>
    /// Writes a ".new" file first and then swaps it in with File.Replace, or Move when no file
    /// exists yet, so the snapshot on disk is the old or the new content rather than a partial
    /// write.
    /// </summary>
    void Save() { Directory.CreateDirectory(Path.GetDirectoryName(file)); string temp = file + ".new"; File.WriteAllText(temp, new JavaScriptSerializer().Serialize(snapshot)); if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); }
    public void Enable(bool power, BoostProcess713 game, IEnumerable<BoostProcess713> apps, bool priority = true, string profile = "safe") {
        if (game == null) throw new InvalidOperationException("Игра не обнаружена. Запустите игру или добавьте её EXE в профиль и включите Auto Boost.");
        if (Active) throw new InvalidOperationException("Сначала восстановите предыдущую сессию Game Boost.");
        Log.Clear(); Metrics.Clear();
        // The snapshot is created and saved before any system change, holding the free memory at
        // start and High as the priority target.
        snapshot = new BoostSnapshot713 { StartedUtc = DateTime.UtcNow.ToString("o"), MemoryBefore = system.FreeMemory(), Game = game, Profile = profile, PriorityTarget = (int)ProcessPriorityClass.High };
        // CPU load is sampled only when the backend is the concrete Windows implementation; other
        // backends give null.
        Save(); GameBoostActivity.Set(true); double? cpuBefore = system is WindowsBoost713 ? WindowsBoost713.CpuLoad() : null;
        if (power) {
            try {
                // The current scheme, the target and whether the target was newly created are
                // saved before switching, so an interrupted switch still leaves enough to restore
                // and delete the temporary scheme.
                snapshot.Power = system.ActivePower(); string target = system.PerformancePower(); snapshot.PowerTarget = target; snapshot.PowerCreated = system.PowerWasCreated(target); Save();
                // PowerChanged is persisted before SetPower, and the switch is checked by reading
                // back the active scheme; a mismatch ends up as a log entry through the catch and
                // does not abort Enable.
                if (!string.Equals(target, snapshot.Power, StringComparison.OrdinalIgnoreCase)) { snapshot.PowerChanged = true; Save(); system.SetPower(target); if (!string.Equals(system.ActivePower(), target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Windows не подтвердила смену схемы."); Metrics["power_verified"] = true; Log.Add("Питание: высокая производительность включена и подтверждена Windows." + (snapshot.PowerCreated ? " Временная схема создана для сеанса." : "")); }
                else Log.Add("Питание: производительная схема уже активна.");
            } catch (Exception e) { Log.Add("Питание: " + e.Message); }
        }
        if (game != null) { Metrics["game_name"] = game.Name; Metrics["executable_path"] = game.Path; Metrics["pid"] = game.Id; }
        if (game != null && priority) {
            try {
                // The game's original priority is kept on the game object that the snapshot
                // references, and Restore returns the game to this value.
                game.Priority = system.Priority(game);
                snapshot.Game=game;
                // Only Idle, BelowNormal, Normal and AboveNormal are raised; a game already at
                // High or RealTime is left alone and only logged.
                if (game.Priority == (int)ProcessPriorityClass.Normal || game.Priority == (int)ProcessPriorityClass.AboveNormal || game.Priority == (int)ProcessPriorityClass.BelowNormal || game.Priority == (int)ProcessPriorityClass.Idle) { snapshot.PriorityChanged = true; Save(); system.SetPriority(game, snapshot.PriorityTarget); if (system.Priority(game) != snapshot.PriorityTarget) throw new InvalidOperationException("Windows не подтвердила приоритет игры."); Metrics["priority_verified"] = true; Metrics["priority_before"] = game.Priority; Metrics["priority_after"] = snapshot.PriorityTarget; Log.Add("Игра: " + (ProcessPriorityClass)game.Priority + " → High, подтверждено Windows."); }
                else Log.Add("Приоритет игры уже повышен.");
            } catch (Exception e) { Log.Add("Приоритет: " + e.Message); }
        }
        int count = 0;
        // Background processes are changed only when the profile is not "safe".
        if (profile != "safe") foreach (var app in apps) { try {
            // Skips processes that Closable rejects and the game's own PID.
            if (!WindowsBoost713.Closable(app.Name) || app.Id == game.Id) continue;
            app.Priority = system.Priority(app); app.TargetPriority = (int)ProcessPriorityClass.BelowNormal;
            // Only processes at Normal are lowered and recorded; others are neither changed nor
            // restored.
            if (app.Priority != (int)ProcessPriorityClass.Normal) continue;
            // The app is added to the snapshot and saved before its priority changes, so Restore
            // can still find it if the change fails halfway; a failed check is logged, but the
            // entry stays in Background.
            snapshot.Background.Add(app); Save(); system.SetPriority(app, app.TargetPriority);
            if (system.Priority(app) != app.TargetPriority) throw new InvalidOperationException("Приоритет не подтверждён."); count++; Log.Add("Фоновый приоритет: " + app.Name + " · Normal → BelowNormal.");
        } catch (Exception e) { Log.Add(app.Name + ": " + e.Message); } }
        Log.Add("Фоновых процессов с подтверждённым снижением приоритета: " + count + ". Приложения продолжают работу; состояние будет восстановлено.");
        Log.Add("Проверки ElbeVio приостановлены до выключения Game Boost.");
        // Values are in megabytes; changed is after minus before, so 6000 before and 6150 after
        // gives +150.
        long after = system.FreeMemory(); long changed = after - snapshot.MemoryBefore; double? cpuAfter = system is WindowsBoost713 ? WindowsBoost713.CpuLoad() : null;
        Metrics["system_cpu_before_percent"] = cpuBefore; Metrics["system_cpu_after_percent"] = cpuAfter; Log.Add("CPU системы: " + (cpuBefore.HasValue ? cpuBefore.Value.ToString("0.0") + "%" : "нет данных") + " → " + (cpuAfter.HasValue ? cpuAfter.Value.ToString("0.0") + "%" : "нет данных") + ". Короткие замеры, не доказательство прироста FPS.");
        Metrics["memory_before_mb"] = snapshot.MemoryBefore; Metrics["memory_after_mb"] = after; Metrics["memory_change_mb"] = changed; Metrics["processes_optimized"] = count; Metrics["profile"] = profile; Metrics["close_requests"] = 0; Metrics["power_changed"] = snapshot.PowerChanged; Metrics["priority_changed"] = snapshot.PriorityChanged; Metrics["fps_gain_percent"] = null;
        if (system is WindowsBoost713) {
            long totalMemory = ((WindowsBoost713)system).TotalMemory();
            // Used RAM is total minus free, so a total of 16384 with 6000 free gives 10384.
            Metrics["ram_used_before_mb"] = totalMemory - snapshot.MemoryBefore; Metrics["ram_used_after_mb"] = totalMemory - after;
            Log.Add("RAM занято: " + (totalMemory - snapshot.MemoryBefore) + " → " + (totalMemory - after) + " МБ.");
        }
        Log.Add("RAM до: " + snapshot.MemoryBefore + " МБ; после: " + after + " МБ; изменение: " + (changed >= 0 ? "+" : "") + changed + " МБ. Это изменение доступной памяти всей системы, а не гарантированный эффект Game Boost.");
        // This hint is logged only when at least 8192 MB were free at the start and no background
        // process was lowered.
        if (snapshot.MemoryBefore>=8192 && count==0) Log.Add("RAM: свободно не менее 8 ГБ; принудительная очистка не нужна и может ухудшить плавность игры.");
        Log.Add("Прирост производительности: не измерен. Для процента FPS нужны сопоставимые замеры в одной игре до и после.");
    }
    public void MeasureAfter(IEnumerable<BoostProcess713> selected) {
        if (snapshot == null) return;
        long after = system.FreeMemory(); long changed = after - snapshot.MemoryBefore; Metrics["memory_after_mb"] = after; Metrics["memory_change_mb"] = changed;
        // Counts the selected processes for which MainWindow.SameGame returns false and stores
        // that count as confirmed_closed.
        int closed = 0; foreach (var process in selected) if (!MainWindow.SameGame(process)) closed++; Metrics["confirmed_closed"] = closed;
        Log.Add("Повторное измерение: доступно " + after + " МБ, изменение " + (changed>=0? "+":"") + changed + " МБ. Завершение подтверждено для " + closed + " выбранных приложений. Изменение RAM не равно приросту FPS.");
    }
    public bool Restore() {
        // With no snapshot there is nothing to undo, so it returns true; otherwise the log is
        // cleared so that it holds only this restore's results.
        if (snapshot == null) return true; Log.Clear();
        // An ArgumentException is taken to mean the game has exited and clears the flag, while any
        // other failure keeps PriorityChanged set so a later Restore tries again.
        if (snapshot.PriorityChanged) {
            try {
                // The original priority is put back only if the game still runs at the High
                // target; if its priority was changed elsewhere, the current value is kept and the
                // flag is still cleared.
                if (system.Priority(snapshot.Game) == snapshot.PriorityTarget) { system.SetPriority(snapshot.Game, snapshot.Game.Priority); if (system.Priority(snapshot.Game) != snapshot.Game.Priority) throw new InvalidOperationException("Восстановление приоритета не подтверждено Windows."); }
                else Log.Add("Приоритет изменён вне ElbeVio; оставлено текущее значение.");
                snapshot.PriorityChanged=false; Save(); Log.Add("Проверка восстановления приоритета завершена.");
            } catch(ArgumentException) { snapshot.PriorityChanged=false; Save(); Log.Add("Игра уже завершилась."); }
            catch(Exception e){Log.Add("Приоритет: "+e.Message);}
        }
        // Loops over a copy because entries are removed during the loop; an entry is dropped once
        // restored, found changed elsewhere, or gone, and any other error leaves it for a retry.
        foreach (var process in snapshot.Background.ToArray()) {
            try { if (system.Priority(process) == process.TargetPriority) {system.SetPriority(process, process.Priority); if (system.Priority(process) != process.Priority) throw new InvalidOperationException("Windows не подтвердила восстановление приоритета.");} snapshot.Background.Remove(process); Save(); Log.Add("Фоновый приоритет восстановлен: " + process.Name); }
            catch (ArgumentException) { snapshot.Background.Remove(process); Save(); Log.Add("Фоновый процесс завершён: " + process.Name); }
            catch (Exception e) { Log.Add("Восстановление " + process.Name + ": " + e.Message); }
        }
        if (snapshot.PowerChanged) {
            try {
                // If the active scheme is no longer the one Enable set, the user's current scheme
                // is kept and the flag is cleared without switching back.
                if (!string.IsNullOrEmpty(snapshot.PowerTarget) && !string.Equals(system.ActivePower(), snapshot.PowerTarget, StringComparison.OrdinalIgnoreCase)) { snapshot.PowerChanged=false; Save(); Log.Add("Питание изменено вне ElbeVio; оставлена текущая схема пользователя."); }
                else { system.SetPower(snapshot.Power); if (!string.Equals(system.ActivePower(), snapshot.Power, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Схема не подтверждена."); snapshot.PowerChanged = false; Save(); Log.Add("Прежняя схема питания восстановлена."); }
            } catch (Exception e) { Log.Add("Питание: " + e.Message); }
        }
        // The temporary scheme is deleted only after the power flag is cleared, and never while it
        // is still the active scheme.
        if (!snapshot.PowerChanged && snapshot.PowerCreated) {
            try {
                if (string.Equals(system.ActivePower(), snapshot.PowerTarget, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Временная схема всё ещё активна.");
                system.DeletePower(snapshot.PowerTarget); snapshot.PowerCreated=false; Save(); Log.Add("Временная схема питания удалена.");
            } catch (Exception e) { Log.Add("Временная схема: " + e.Message); }
        }
        // If any flag is still set or any background entry remains, the snapshot file is kept and
        // false is returned so the caller can retry.
        if (snapshot.PowerChanged || snapshot.PowerCreated || snapshot.PriorityChanged || snapshot.Background.Count>0) { Log.Add("Не всё восстановлено. Повторите восстановление; снимок сохранён."); return false; }
        // Deleting the file and clearing the snapshot makes Active false, and GameBoostActivity is
        // reset only after a full restore.
        File.Delete(file); snapshot = null; GameBoostActivity.Set(false); Log.Add("Game Boost выключен. Временные приоритеты и питание восстановлены, задачи ElbeVio снова разрешены.");
        return true;
    }
}
}

/*
 * Handles the Game Boost page's on/off button, a Pulse AI explanation of the computer's health,
 * and a timer-driven monitor of running games. ToggleBoost reads the page controls and runs
 * GameBoost713 on a worker thread. It then calls WatchGame or StopGameWatcher and rebuilds the
 * page. GamesTimerTick drives PollGames, which detects games and journals when each session starts
 * and ends. It also auto-boosts games whose saved profile asks for it and adds finished sessions
 * to local playtime. gameWatchBusy, scanBusy and driverInstallRunning are shared flags that keep a
 * boost, a computer check and a driver install from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Threading;

namespace GarsaTor {
    public sealed partial class MainWindow : Window {
        // The Game Boost page's controls, set each time ShowGameBoost builds the page and read by
        // its toggle and power-profile handlers below.
        CheckBox power, autoStop; ComboBox boostProfile, game; List<Tuple<CheckBox, BoostProcess713>> checks; Expander configure; Button toggle; TextBlock report;

        /// <summary>
        /// Both buttons are disabled for the whole run so a second click cannot start an
        /// overlapping toggle. The direction comes from active, read once here: if a boost was
        /// running the click disables it, otherwise it enables one.
        /// </summary>
        async void ToggleBoost(object sender, RoutedEventArgs arguments) {
            toggle.IsEnabled = false;
            configure.IsEnabled = false;
            bool active = GameBoost713.Active;
            var selected = checks.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2).ToList();
            var selectedGame = game.SelectedItem as BoostProcess713;
            // Index 2 gives "maximum", index 1 gives "balanced", and anything else, including -1
            // when nothing is selected, falls back to "safe".
            string boostPreset = boostProfile.SelectedIndex == 2 ? "maximum" : boostProfile.SelectedIndex == 1 ? "balanced" : "safe";
            // The maximum preset forces the power option on whatever the checkbox says.
            bool usePower = boostPreset == "maximum" ? true : power.IsChecked == true;
            var autoStopMode = autoStop.IsChecked == true;
            // The game's priority is raised unless its saved profile turns that off ("Normal" tells
            // GameBoost713.Enable to leave it).
            var savedProfile = selectedGame == null ? null : Games715.Load().FirstOrDefault(x => selectedGame.Path.Length > 0 && string.Equals(x.Path, selectedGame.Path, StringComparison.OrdinalIgnoreCase));
            bool raisePriority = savedProfile == null || savedProfile.Priority;
            bool ownsBusy = false;
            try {
                // A pending restore blocks both directions, while a running check or driver
                // install only blocks turning the boost on.
                if (gameWatchBusy) throw new InvalidOperationException("Дождитесь восстановления предыдущего сеанса.");
                if (!active && scanBusy) throw new InvalidOperationException("Дождитесь завершения проверки компьютера.");
                if (!active && driverInstallRunning) throw new InvalidOperationException("Дождитесь окончания установки драйверов.");
                if (!active && selected.Count > 0 && MessageBox.Show("Приоритет отмеченных приложений временно снизится. Они продолжат работу. Продолжить?", "Game Boost", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                // Set only after every check passes; the finally block clears it only when this
                // click set it, and always re-enables the buttons, including on the early return
                // when the user declines.
                gameWatchBusy = ownsBusy = true;
                // The conditional picks either Disable or a lambda wrapping Enable as the same
                // five-argument delegate, which is then invoked with the page's values on the
                // thread pool.
                await Task.Run(() => (active ? GameBoost713.Disable : (Action<bool, BoostProcess713, BoostProcess713[], string, string>)((power, game, apps, priority, profile) => GameBoost713.Enable(power, game, apps, priority, profile)))(usePower, selectedGame, selected.ToArray(), raisePriority ? "High" : "Normal", boostPreset));
                // After a fresh enable, the code waits two seconds and then runs CheckIntegrity
                // off the UI thread.
                if (GameBoost713.Active && !active) { await Task.Delay(2000); await Task.Run(() => GameBoost713.CheckIntegrity()); }
                // The watcher starts only when this click turned the boost on; it stops when the
                // boost is now off; if the boost was on and is still on, neither call runs.
                if (GameBoost713.Active && !active) WatchGame(selectedGame, autoStopMode); else if (!GameBoost713.Active) StopGameWatcher();
                ShowGameBoost();
            } catch (Exception exception) {
                report.Text = exception.Message;
                // Failures are journaled as "boost_restore" when disabling and "game_boost" when
                // enabling.
                Journal714.Record(active ? "boost_restore" : "game_boost", "failed", exception.Message);
            } finally { if (ownsBusy) gameWatchBusy = false; toggle.IsEnabled = true; configure.IsEnabled = true; }
        }

        void PowerChoice(string choice) {
            // The checkbox is ticked only for that exact choice string; any other choice clears
            // it.
            power.IsChecked = choice == "Производительный";
        }

        void OpenUrl(string url) {
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        /// <summary>
        /// The button stays disabled until the reply or error is shown. The request is one fixed
        /// user message plus the freshly refreshed health data, and the reply's heading depends on
        /// whether PulseAi.LastMode is "ai".
        /// </summary>
        async void AskPulseAi(Button button, TextBlock answer) {
            button.IsEnabled = false; answer.Text = "Pulse AI изучает показатели…";
            try {
                answer.Text = "Обновляем диагностику перед разбором…";
                await Task.Run(() => ComputerContext714.RefreshForAi());
                var health = ComputerContext714.Health();
                var messages = new List<Dictionary<string,string>>();
                messages.Add(new Dictionary<string,string>{{"role","user"},{"content","Объясни состояние моего компьютера по приложенным показателям. Что известно, каких данных не хватает и какие 2–3 действия важнее всего? Не придумывай неисправности. Ответь кратко."}});
                var reply = await PulseAi.Ask(messages, health);
                answer.Text = (PulseAi.LastMode=="ai" ? "Pulse AI\n" : "Справка ElbeVio\n") + reply;
            } catch (Exception exc) { answer.Text = exc.Message; } finally { button.IsEnabled = true; }
        }

        /// <summary>
        /// Reentrancy guard: a timer tick that arrives while an earlier poll is still awaiting
        /// returns at once.
        /// </summary>
        bool gamesPoll;
        /// <summary>
        /// Sessions are keyed by process id and start value joined by "-", so a restarted game with
        /// a reused id still gets a new key.
        /// </summary>
        readonly Dictionary<string, BoostProcess713> gameSessions = new Dictionary<string, BoostProcess713>();
        readonly Dictionary<string, string> gameNames = new Dictionary<string, string>();
        readonly HashSet<string> attemptedBoost = new HashSet<string>();
        readonly long gamesStartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// The account whose sessions the dictionaries hold; a different account clears sessions
        /// and names on the next poll.
        /// </summary>
        long gamesOwner;

        async Task PollGames() {
            if (gamesPoll || LicenseClient.AccountId <= 0) return; gamesPoll = true;
            try {
                var owner = LicenseClient.AccountId; if (owner != gamesOwner) { gameSessions.Clear(); gameNames.Clear(); gamesOwner = owner; }
                var profiles = Games715.Load();
                // Detection runs off the UI thread; each game is paired with its saved profile's
                // name when the paths match, or else its detected name.
                var detected = await Task.Run(() => Games715.Detect().Select(g => Tuple.Create(g, profiles.Where(x => string.Equals(x.Path, g.Path, StringComparison.OrdinalIgnoreCase)).Select(x => x.Name).FirstOrDefault() ?? g.Name)).ToList());
                // Results are dropped if the account changed during detection.
                if (owner != LicenseClient.AccountId) return;
                foreach (var item in detected) {
                    // firstObservation is computed before the entry is overwritten, so the start
                    // is journaled only once per key.
                    var currentGame = item.Item1; var key = currentGame.Id + "-" + currentGame.Started; bool firstObservation = !gameSessions.ContainsKey(key); gameSessions[key] = currentGame; gameNames[key] = item.Item2;
                    var details = Games715.Details(currentGame, item.Item2);
                    // Example: a process that started 5 s ago is logged as "game.started"; one
                    // found 30 s after starting is "game.detected" with
                    // already_running_on_detection true.
                    bool startupAge = DateTime.UtcNow - new DateTime(currentGame.Started, DateTimeKind.Utc) < TimeSpan.FromSeconds(12);
                    details["already_running_on_detection"] = !startupAge;
                    if (firstObservation) {
                        Journal714.Record(startupAge ? "game.started" : "game.detected", "started", (startupAge ? "Запущена игра: " : "Обнаружена работающая игра: ") + item.Item2, details);
                    }
                    // A game with an empty path never matches a profile.
                    var profile = profiles.FirstOrDefault(x => currentGame.Path.Length > 0 && string.Equals(x.Path, currentGame.Path, StringComparison.OrdinalIgnoreCase));
                    // Auto-boost runs at most once per session key, and only when nothing else
                    // holds the shared busy flags; a failed attempt stays in attemptedBoost, so
                    // it is not retried until the session ends.
                    if (profile != null && profile.Auto && !attemptedBoost.Contains(key) && !GameBoost713.Active && !gameWatchBusy && !scanBusy && !driverInstallRunning) {
                        // The busy flag is set before the first await so ToggleBoost refuses to
                        // run during the auto-boost.
                        gameWatchBusy = true; attemptedBoost.Add(key);
                        try { await Task.Run(() => {
                            GameBoost713.RequireFeature("game_boost");
                            // Power is used when the profile asks for it or uses the maximum
                            // preset, but never while on battery.
                            bool powerOn = (profile.Power || profile.BoostProfile == "maximum") && !Games715.OnBattery();
                            // A null CloseApps list selects no processes; names match without
                            // regard to case and must also pass Closable.
                            var selected = WindowsBoost713.Processes().Where(x => (profile.CloseApps ?? new string[0]).Contains(x.Name, StringComparer.OrdinalIgnoreCase) && WindowsBoost713.Closable(x.Name)).ToArray();
                            GameBoost713.Engine.Enable(powerOn, currentGame, selected, profile.Priority, profile.BoostProfile);
                            GameBoost713.Engine.Metrics["profile"] = profile.Preset;
                            GameBoost713.Report("game_boost", "active", "Автопрофиль " + profile.Name + "\n" + string.Join("\n", GameBoost713.Engine.Log));
                        }); WatchGame(currentGame, profile.AutoStop); if (currentPage == "Game Boost") ShowGameBoost(); }
                        catch (Exception exc) { Journal714.Record("game.boost_auto", "failed", exc.Message, details); }
                        finally { gameWatchBusy = false; }
                    }
                }
                // Iterates over a copy of the keys because ended sessions are removed inside the
                // loop.
                foreach (var old in gameSessions.Keys.ToArray()) { var game = gameSessions[old]; if (!SameGame(game)) {
                    var details = Games715.Details(game, gameNames[old]);
                    details["ended_observed_at"] = DateTime.UtcNow.ToString("o");
                    // Clamped at zero so a start time later than now cannot give a negative
                    // duration. For example, 5400 s becomes 1.5 hours of playtime below.
                    details["duration_seconds"] = Math.Max(0d, (DateTime.UtcNow - new DateTime(game.Started, DateTimeKind.Utc)).TotalSeconds);
                    Journal714.Record("game.ended", "completed", "Игра завершилась: " + gameNames[old], details);
                    // The session also counts as local playtime of the catalogue game started as this process.
                    LocalPlayProfile.Add(game.Name, (double)details["duration_seconds"] / 3600);
                    // Removing the key from attemptedBoost means the key can be auto-boosted again
                    // if it reappears.
                    gameSessions.Remove(old); attemptedBoost.Remove(old); gameNames.Remove(old);
                } }
            } catch (Exception exc) { UpdateLog.Write("game.monitor", exc.Message); } finally { gamesPoll = false; }
        }

        /// <summary>
        /// PollGames catches its own exceptions, so this async void handler only needs to await it.
        /// </summary>
        async void GamesTimerTick(object sender, EventArgs arguments) {
            await PollGames();
        }
    }
}

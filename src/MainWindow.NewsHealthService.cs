/*
 * Drives the window's background status features: a throttled news-feed poll that raises a tray
 * balloon and an in-app toast for unseen posts, a news page listing the fetched posts, a periodic
 * service status refresh, and a one-off health check. The news state lives in shared fields
 * (newsPosts, newsChecked, newsBusy), so the news page reuses whatever the last successful poll
 * stored. Service text is kept in serviceState and serviceContact and pushed into whichever text
 * blocks ServiceControls last created. The busy flags stop overlapping runs, and
 * GameBoost713.Active slows or skips background work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ElbeVioCore;
namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task PollNews(bool force = false)
        {
            // Without force, polls are spaced at least 55 s apart, or 300 s while GameBoost713 is
            // active. A forced call is still skipped while another poll is in flight.
            if (newsBusy || (!force && DateTime.UtcNow - newsChecked < TimeSpan.FromSeconds(GameBoost713.Active ? 300 : 55))) return;
            newsBusy = true;
            // The account is captured before the request. If it has changed by the time the
            // response arrives, the response is dropped, and the finally block still clears
            // newsBusy.
            var account = LicenseClient.AccountId;
            try
            {
                Dictionary<string, object> response;
                try
                {
                    response = await System.Threading.Tasks.Task.Run(() => LicenseClient.Ok(CloudHttp.GetString("/v1/news?limit=20")));
                    if (account != LicenseClient.AccountId) return;
                    var posts = response.ContainsKey("posts") ? response["posts"] as System.Collections.IEnumerable : null;
                    if (posts == null) throw new InvalidOperationException("Сервер не вернул ленту новостей.");
                    // Only dictionary entries that have both slug and title are kept. Later code
                    // indexes those two keys without checking them.
                    newsPosts = posts.Cast<object>().OfType<Dictionary<string, object>>().Where(x => x.ContainsKey("slug") && x.ContainsKey("title")).ToList();
                    // Set only after a successful parse. That is why the news page can treat
                    // DateTime.MinValue as "never reached".
                    newsChecked = DateTime.UtcNow;
                    var state = NewsState712.Load();
                    var unread = newsPosts.Where(x => state.ShouldNotify(NewsState712.Key(x))).ToList();
                    if (unread.Count > 0)
                    {
                        // OrderByDescending is stable, so this picks the first critical post in
                        // feed order, or the first unread post if none is critical.
                        var note = unread.OrderByDescending(x => Convert.ToString(x.ContainsKey("severity") ? x["severity"] : "") == "critical" ? 1 : 0).First();
                        // The tray icon is created once and reused. Its click handler reads the
                        // newsClickUrl and newsClickId fields, so a click always opens the most
                        // recently announced post.
                        if (newsIcon == null)
                        {
                            newsIcon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Information, Visible = true };
                            newsIcon.BalloonTipClicked += (_, __) => OpenNews(newsClickUrl, newsClickId);
                            Closed += (_, __) => { try { newsIcon.Visible = false; newsIcon.Dispose(); } catch { } };
                        }
                        newsClickUrl = Convert.ToString(note["slug"]);
                        newsClickId = NewsState712.Key(note);
                        newsIcon.BalloonTipTitle = "ElbeVio · " + Convert.ToString(note["title"]);
                        var body = Convert.ToString(note.ContainsKey("summary") ? note["summary"] : "");
                        // With three unread posts and a 250-character summary, the text is the
                        // first 200 characters followed by " · ещё новых: 2".
                        newsIcon.BalloonTipText = (body.Length > 200 ? body.Substring(0, 200) : body) + (unread.Count > 1 ? " · ещё новых: " + (unread.Count - 1) : "");
                        newsIcon.BalloonTipIcon = Convert.ToString(note.ContainsKey("severity") ? note["severity"] : "") == "critical" ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info;
                        newsIcon.ShowBalloonTip(8000);
                        ShowInAppNewsToast(Convert.ToString(note["title"]), body, "Читать новость", () => OpenNews(Convert.ToString(note["slug"]), NewsState712.Key(note)));
                        // Every unread post is marked notified, not only the one shown, so each
                        // post is announced at most once.
                        foreach (var item in unread) state.MarkNotified(NewsState712.Key(item));
                    }
                    UpdateNewsBadge();
                }
                catch (Exception ex) { UpdateLog.Write("news.feed", ex.Message); }
            }
            finally { newsBusy = false; }
        }
        private async void AddPublicNews(StackPanel body)
        {
            var box = new StackPanel(); body.Children.Add(box);
            box.Children.Add(T("Pulse Journal", 25, Text, FontWeights.SemiBold));
            var status = Copy("Загружаем публикации…", 13); box.Children.Add(status);
            // Forcing bypasses the time throttle so the page shows fresh data. If a poll is
            // already running, the list reflects the previous fetch.
            await PollNews(true);
            var state = NewsState712.Load();
            foreach (var item in newsPosts)
            {
                var row = new StackPanel(); var slug = Convert.ToString(item["slug"]); var id = NewsState712.Key(item);
                // The dot prefix marks posts whose key is not in the Read set. This is separate
                // from the notified state used by the poll.
                row.Children.Add(T((state.Read.Contains(id) ? "" : "● ") + Convert.ToString(item["title"]), 19, Text, FontWeights.SemiBold));
                row.Children.Add(Copy(Convert.ToString(item.ContainsKey("summary") ? item["summary"] : ""), 12));
                row.Children.Add(Copy(Convert.ToString(item.ContainsKey("published_at") ? item["published_at"] : "") + " UTC · " + Convert.ToString(item.ContainsKey("severity") ? item["severity"] : "normal"), 10));
                var read = SecondaryButton("Читать статью", Accent); read.Click += (_, __) => OpenNews(slug, id); row.Children.Add(read);
                box.Children.Add(PremiumCard(row, "#1C1C25"));
            }
            // newsChecked stays at DateTime.MinValue until the first successful fetch, so that
            // value marks the feed as unreachable rather than empty.
            status.Text = newsPosts.Count > 0 ? "Непрочитано: " + newsPosts.Count(x => !state.Read.Contains(NewsState712.Key(x))) : (newsChecked == DateTime.MinValue ? "Сервис новостей недоступен. Повторите позже." : "Опубликованных новостей пока нет.");
        }

        private async System.Threading.Tasks.Task RefreshHonestHealth()
        {
            // Skipped entirely while GameBoost713 is active, not just delayed.
            if (healthBusy || GameBoost713.Active) return;
            healthBusy = true;
            try
            {
                honestHealth = await System.Threading.Tasks.Task.Run(() => HonestHealth.Run(false));
                // The overview is redrawn only if it is on screen, so it picks up the new result.
                if (currentPage == "Центр ПК") ShowOverview();
                // Upload failures are logged under their own tag and do not discard the local
                // honestHealth result already shown.
                try { await System.Threading.Tasks.Task.Run(() => TurnkeyClient.ReportHealth(honestHealth, new string[0])); }
                catch (Exception ex) { UpdateLog.Write("health.sync", ex.Message); }
            }
            finally { healthBusy = false; }
        }

        private async void StartPremiumStatus()
        {
            serviceTimer.Interval = TimeSpan.FromSeconds(5);
            serviceTimer.Tick += async (_, __) =>
            {
                // Ticks arrive every 5 s but do nothing while GameBoost713 is active.
                if (!GameBoost713.Active) await RefreshServiceStatus();
            };
            serviceTimer.Start();
            // Runs one refresh immediately instead of waiting for the first tick, then one health
            // check.
            await RefreshServiceStatus();
            await RefreshHonestHealth();
        }

        private async System.Threading.Tasks.Task RefreshServiceStatus()
        {
            // The results are kept in fields so controls built later by ServiceControls start with
            // the last known text.
            var view = await System.Threading.Tasks.Task.Run(() => ServiceManager.Read()); serviceState = view.Label; serviceContact = "Последняя связь: " + view.LastContact + (string.IsNullOrEmpty(view.Error) ? "" : "\n" + view.Error);
            // These are null until ServiceControls has built the panel.
            if (serviceLine != null) serviceLine.Text = serviceState;
            if (serviceLast != null) serviceLast.Text = serviceContact;
        }

        private Grid ServiceControls(double width)
        {
            // The star widths 1, 1, 1 and 1.35 share the width. For width 870 that gives 200, 200,
            // 200 and 270. Column 2 holds nothing and acts as a gap.
            var grid = new Grid{ Width = width, Margin = new Thickness(0,12,0,0) }; foreach (var widthPart in new[]{1.0,1.0,1.0,1.35}) grid.ColumnDefinitions.Add(new ColumnDefinition{ Width = new GridLength(widthPart, GridUnitType.Star) });
            var buttons = new WrapPanel();
            foreach (var item in new[]{ Tuple.Create("Установить и запустить","install"), Tuple.Create("Запустить","start"), Tuple.Create("Перезапустить","restart"), Tuple.Create("Остановить","stop") })
            {
                var command = item.Item2; var button = SecondaryButton(item.Item1, Accent); button.Width = command == "install" ? 194 : 126;
                button.Click += async (_, __) =>
                {
                    // The whole button panel is disabled during an action, so only one command
                    // runs at a time from this panel.
                    buttons.IsEnabled = false;
                    try
                    {
                        Journal714.Record("service.action", "started", command + " службу", null);
                        await System.Threading.Tasks.Task.Run(() => ServiceManager.Execute(command));
                        // Status is re-read before the completed entry is journaled, so the entry
                        // records the state after the command.
                        await RefreshServiceStatus();
                        Journal714.Record("service.action", "completed", command + " · " + serviceState, new Dictionary<string, object>{{"service_status", serviceState}});
                    }
                    catch (Exception ex) { Journal714.Record("service.action", "failed", command + ": " + ex.Message, null); Toast("Действие не выполнено", ex.Message); }
                    finally { buttons.IsEnabled = true; }
                };
                buttons.Children.Add(button);
            }
            // Assigning serviceLine and serviceLast here makes RefreshServiceStatus update this
            // newest panel.
            foreach (var widget in new FrameworkElement[]{buttons, serviceLine = T(serviceState,21,Text,FontWeights.SemiBold), serviceLast = Copy(serviceContact,12)}) grid.Children.Add(widget);
            Grid.SetColumn(buttons,0); Grid.SetColumn(serviceLine,1); Grid.SetColumn(serviceLast,3);
            return grid;
        }
    }
}

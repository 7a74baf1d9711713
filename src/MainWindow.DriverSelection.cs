/*
 * Searches, lists and installs driver updates for the main window's Drivers page. SearchAndInstall
 * runs a Windows Update search on a background task for one device and keeps packages whose
 * hardware id is one of the device's ids. It merges them with the matching driver findings of the
 * scan snapshot and writes them back into that snapshot, then opens the Drivers page and installs
 * them. RunDriverSelection installs a given list of packages. Both install paths refuse to start
 * while scanBusy or driverInstallRunning is set, and both clear their flags in finally.
 * DriverUpdatesView holds the filter controls and the paging count, and rebuilds the cards built
 * by DriverRow whenever a filter changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace GarsaTor {
    public sealed partial class MainWindow : Window {
        /// <summary>
        /// Refusals return before any flag is set, so the caller's button and state stay untouched;
        /// after that, every exit, including an empty result or an exception, passes through the
        /// finally block that restores the button text and clears both flags.
        /// </summary>
        private async Task SearchAndInstall(DriverRecord device, ScanResult snapshot, Button button) {
            if (scanBusy || driverInstallRunning) { Toast("Операция выполняется", "Дождитесь поиска или установки."); return; }
            if (GameBoost713.Active) { Toast("Идёт игровой сеанс", "Выключите Game Boost перед поиском и установкой."); return; }
            // Both flags are set before the first await, so a second click during the search is
            // turned away by the check above.
            scanBusy = true; driverInstallRunning = true; button.IsEnabled = false; button.Content = "Поиск в Windows Update…";
            try {
                // The comparer ignores case, so ids that differ only in letter case still match
                // the update's hardware id.
                var ids = new HashSet<string>(device.HardwareIds, StringComparer.OrdinalIgnoreCase);
                Journal714.Record("drivers.device_search", "started", device.DeviceName, new Dictionary<string,object>{{"hardware_ids", ids.ToArray()}});
                // Search is synchronous, so Task.Run keeps the UI thread responsive while Windows
                // Update is queried.
                var updates = await Task.Run(() => WindowsUpdateAgent.Search());
                // An update's hardware id is trimmed, and null becomes empty, before the exact
                // lookup in ids; updates that fail Confirmed are dropped, and updates sharing one
                // Identity collapse to the first one.
                var matches = updates.Where(u => ids.Contains((u.HardwareId ?? "").Trim()))
                    .Select(FindingFromWindowsUpdate)
                    .Where(DriverPermits713.Confirmed)
                    .GroupBy(DriverPermits713.Identity).Select(g => g.First()).ToList();
                // Existing driver findings for the same ids are appended without the Confirmed
                // filter or grouping, so matches can hold both snapshot and Windows Update rows.
                matches.AddRange(snapshot.Findings.Where(finding => finding.Kind=="Driver" && ids.Contains((finding.HardwareId??"").Trim())));
                // The status is "partial" whenever LastSearchError is set, even if some packages
                // were found.
                Journal714.Record("drivers.device_search", string.IsNullOrEmpty(WindowsUpdateAgent.LastSearchError)?"completed":"partial", device.DeviceName+" · готовых пакетов: "+matches.Count, new Dictionary<string,object>{{"hardware_ids", ids.ToArray()},{"matched", matches.Count},{"error", WindowsUpdateAgent.LastSearchError}});
                if (matches.Count == 0) {
                    Toast("Готовый пакет не найден", string.IsNullOrEmpty(WindowsUpdateAgent.LastSearchError)?"Windows Update не предложил обновление для этого устройства. Можно открыть каталог Microsoft или источник производителя ниже. Установка не начата, лимит не расходуется.":WindowsUpdateAgent.LastSearchError);
                    return;
                }
                // result is compared by reference; if a scan replaced it during the await, the
                // snapshot is stale and the throw lands in the catch below, which logs and shows
                // the message.
                if (!object.ReferenceEquals(result, snapshot)) throw new InvalidOperationException("Данные ПК изменились. Повторите выбор устройства.");
                snapshot.Findings.RemoveAll(finding => finding.Kind=="Driver" && ids.Contains((finding.HardwareId??"").Trim()));
                // Only rows that match on both hardware family and Identity are skipped, so the same
                // package coming from the snapshot and from Windows Update is added only once.
                foreach (var match in matches) if (!snapshot.Findings.Any(finding => HardwareMatches(finding.HardwareId, match.HardwareId) && DriverPermits713.Identity(finding)==DriverPermits713.Identity(match))) snapshot.Findings.Add(match);
                // Windows Update matches arrive without a DRV-ID, which DriverSafetyPolicy requires.
                DriverIdentity.Prepare(snapshot);
                // Cleared before navigating because InstallSelectedCore runs while this method
                // still holds the flag; driverInstallRunning stays set until the finally block.
                scanBusy = false;
                currentPage="Драйверы"; Navigate(currentPage);
                var selected = new HashSet<string>(matches.Select(DriverPermits713.Identity));
                // Rows whose package Identity is among the matches are checked and all others
                // unchecked; for rows built by DriverRow this also sets Package.Selected through
                // their handlers.
                foreach (var entry in findingChecks) entry.Item1.IsChecked = selected.Contains(DriverPermits713.Identity(entry.Item2));
                // The matches are handed over as the selection, since the Drivers page keeps no
                // checkbox rows.
                await InstallSelectedCore(button,new RoutedEventArgs(),matches);
            } catch (Exception ex) {
                // The failure is logged with no detail dictionary, and the exception text is shown
                // to the user.
                Journal714.Record("drivers.device_search", "failed", device.DeviceName+" · "+ex.Message, null); Toast("Поиск или установка не завершены", ex.Message);
            }
            finally { scanBusy = false; driverInstallRunning=false; button.IsEnabled=true; button.Content="Найти и установить для устройства"; }
        }
        /// <summary>
        /// Clearing DriverResolutionCache first makes the scan resolve drivers afresh instead of
        /// reusing earlier results.
        /// </summary>
        private async void Rescan() {
            DriverResolutionCache.Clear(); await ScanAsync(true, false);
        }
        /// <summary>
        /// Same user scan as Rescan, but earlier driver resolutions are kept.
        /// </summary>
        private async void RunScan(object sender, RoutedEventArgs e) { await ScanAsync(true, false); }
        /// <summary>
        /// The scan buttons of the Drivers page: a user scan (busy scan screen, Drivers page,
        /// progress window); fresh also forgets earlier driver resolutions first.
        /// </summary>
        private void StartScan(Action715 action, bool fresh) { if (fresh) Rescan(); else RunScan(this, null); }
        /// <summary>
        /// Only driverInstallRunning is set here, so a scan started meanwhile is refused by the
        /// scanBusy check of the other entry points.
        /// </summary>
        private async Task RunDriverSelection(Button button, List<Finding> selected) {
            if (driverInstallRunning || scanBusy) { Toast("Дождитесь завершения операции", "Проверка или установка уже выполняется."); return; }
            driverInstallRunning = true; button.IsEnabled = false;
            try {
                await InstallSelectedCore(button, new RoutedEventArgs(), selected);
            } catch (Exception ex) {
                Journal714.Record("drivers.install", "failed", ex.Message, null); Toast("Установка не завершена", ex.Message);
            }
            finally { driverInstallRunning = false; button.IsEnabled = true; }
        }
        /// <summary>
        /// One update card. Its checkbox is registered in findingChecks, so "select", the
        /// per-device search and the install buttons act on the rows of the current page. The
        /// card shows the first device of the candidate, which has at least one.
        /// </summary>
        private UIElement DriverRow(DriverCandidate719 candidate) {
            DriverRecord dr=candidate.Devices.First(); var row=new StackPanel();
            var check=new CheckBox{Content=dr.DeviceName,IsChecked=candidate.Package.Selected,Foreground=B(Text),FontSize=19,FontWeight=FontWeights.SemiBold,VerticalContentAlignment=VerticalAlignment.Center};
            // The checkbox and Package.Selected are kept in step only through these handlers, so a
            // checkbox changed in code also updates the package.
            check.Checked+=delegate{candidate.Package.Selected=true;}; check.Unchecked+=delegate{candidate.Package.Selected=false;};
            findingChecks.Add(Tuple.Create(check,candidate.Package)); row.Children.Add(check);
            // Recommended or Optional is judged against the current result, the same test
            // InstallRecommended uses.
            row.Children.Add(Copy(DriverCandidates719.Category(candidate)+" · "+(DriverDisplay718.Recommended(candidate.Package, result)?"Recommended":"Optional"),12));
            row.Children.Add(Copy("Версия: "+DisplayValue(dr.Version)+" → "+DisplayValue(candidate.Package.Version)+"\nДата: "+DisplayDate(dr.Date)+" → "+DisplayDate(candidate.Package.AvailableDate)+"\nИздатель: "+DisplayValue(candidate.Package.DriverProvider)+" · Источник: "+candidate.Package.Source+"\n"+candidate.Package.HardwareId,13));
            Button install = PrimaryButton("Обновить");
            install.HorizontalAlignment = HorizontalAlignment.Left; install.Margin = new Thickness(0,10,0,0);
            // The per-card button installs only this package, and RunDriverSelection disables this
            // same button while it runs.
            install.Click += async delegate { await RunDriverSelection(install, new List<Finding>{candidate.Package}); };
            row.Children.Add(install);
            return PremiumCard(row,"#1C1C25");
        }
        /// <summary>
        /// All fields are public and filled in by the creator; render is the callback that the
        /// filter and paging handlers invoke to redraw.
        /// </summary>
        private sealed class DriverUpdatesView {
            public List<DriverCandidate719> updates;
            public Button all, optional;
            public ComboBox categories; public TextBox query; public StackPanel rows;
            public int shown; public Action render; public MainWindow owner;
            public DriverUpdatesView(){}
            /// <summary>
            /// The "all" button is passed so that it is disabled during the batch install.
            /// </summary>
            public async void InstallRecommended(object sender, RoutedEventArgs e) { await owner.RunDriverSelection(all, updates.Where(IsRecommended).Select(RecommendedPackage).ToList()); }
            public async void InstallOptional(object sender, RoutedEventArgs e) { await owner.RunDriverSelection(optional, updates.Where(IsOptionalAllowed).Select(OptionalPackage).ToList()); }
            /// <summary>
            /// Example: with shown at 60 and 150 visible candidates, 60 cards and a "show more"
            /// button appear; one click makes it 120, and a second shows all 150 with no button.
            /// </summary>
            public void Render() {
            rows.Children.Clear();
            // A candidate must pass both the text filter and the category filter to be listed.
            var visible = updates.Where(MatchesQuery).Where(MatchesCategory).ToList();
            foreach (DriverCandidate719 candidate in visible.Take(shown)) rows.Children.Add(owner.DriverRow(candidate));
            if (visible.Count>shown) { Button more=MainWindow.SecondaryButton("Показать ещё",MainWindow.Accent); more.Click += delegate {shown+=60;render();}; rows.Children.Add(more); }
            // The message tells a filter that hides every update apart from a scan that found none
            // at all.
            if (visible.Count==0) rows.Children.Add(owner.Empty(updates.Count > 0 ? "По выбранному фильтру нет обновлений." : owner.DriverScanMessage()));
            }
            public void OnCategoryChanged(object sender, SelectionChangedEventArgs e) { render(); }
            public void OnQueryChanged(object sender, TextChangedEventArgs e) { render(); }
            private bool IsRecommended(DriverCandidate719 c) { return DriverDisplay718.Recommended(c.Package, owner.result); }
            private static Finding RecommendedPackage(DriverCandidate719 c) { return c.Package; }
            private bool IsOptionalAllowed(DriverCandidate719 c) { return DriverBatch720.Allowed(c.Package, owner.result, true); }
            private static Finding OptionalPackage(DriverCandidate719 c) { return c.Package; }
            /// <summary>
            /// The category is fixed to "All" here, so this test checks only the search text.
            /// </summary>
            public bool MatchesQuery(DriverCandidate719 c) { return DriverDisplay718.Matches(c.Package, "All", query.Text, owner.result); }
            /// <summary>
            /// The selected text: "All", "Recommended", "Optional" or a category name.
            /// </summary>
            public bool MatchesCategory(DriverCandidate719 c) { return DriverDisplay718.Matches(c.Package, Convert.ToString(categories.SelectedItem), "", owner.result); }
            /// <summary>
            /// Same paging step as the inline "show more" button: 60 more rows, then a redraw.
            /// </summary>
            public void OnShowMore(object sender, RoutedEventArgs e) { shown+=60; render(); }
        }
        /// <summary>
        /// The tab name is stored on the owner before the redraw, so ShowDriverUpdates builds the
        /// chosen tab.
        /// </summary>
        private sealed class DriverTabSwitch {
            public DriverUpdatesView view; public string tab;
            public DriverTabSwitch(){}
            public void OnClick(object sender, RoutedEventArgs e) { view.owner.driversTab=tab; view.owner.ShowDriverUpdates(); }
        }
        /// <summary>
        /// Each link keeps its own finding, so a click opens that finding's SourceUrl with its
        /// Title.
        /// </summary>
        private sealed class CatalogLink {
            public DriverUpdatesView view; public Finding finding;
            public CatalogLink(){}
            public void OnClick(object sender, RoutedEventArgs e) { view.owner.OpenCatalog(finding.SourceUrl,finding.Title); }
        }
    }
}

/*
 * Runs the main window's lifecycle. On load it starts the timer, journal, game and premium
 * services, then runs an entitlement check and a scan. Closing is refused while a game boost or
 * driver install is running. After close, boost settings are restored and the services are
 * stopped. The entitlement check refreshes release data, checks the client version and renews the
 * license online. It then shows announcements and news, updates the status line and handles device
 * commands, mapping each failure type to its own UI response.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Controls = System.Windows.Controls;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using ElbeVioCore;
using System.IO.Compression;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Colour palette, parsed once from hex strings by C.
        /// </summary>
        private static readonly Color Bg = C("#101116"), Panel = C("#1B1C24"), Panel2 = C("#23242E"), Text = C("#F5F8FF");
        private static readonly Color Muted = C("#9D9BAE"), Accent = C("#B7A0F4"), Cyan = C("#92DBB8"), Green = C("#45D483"), Amber = C("#FFB84D"), Red = C("#FF647C");
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Setting Cancel keeps the window open. The boost check returns first, so only one
            // toast appears when both flags are set.
            if (gameWatchBusy) { e.Cancel = true; Toast("Game Boost", "Дождитесь применения или восстановления настроек."); return; }
            if (driverInstallRunning) { e.Cancel = true; Toast("Идёт установка", "Дождитесь завершения установки драйверов перед закрытием приложения."); }
        }
        private async void OnEntitlementCheckRequested(object sender, System.EventArgs e)
        {
            await ForceEntitlementCheckAsync();
        }
        private async void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // ShowDialog is modal, so startup below waits until the tour is closed.
            if (ReleaseTourWindow.ShouldShow()) { var tour = new ReleaseTourWindow { Owner = this }; tour.ShowDialog(); }
            entitlementTimer.Start();
            Journal714.Start();
            StartGames();
            StartPremiumStatus();
            PulseLocalization.Apply(this);
            await ForceEntitlementCheckAsync();
            // The scan is skipped when, after the check, this window is no longer the main window
            // or is hidden.
            if (Application.Current.MainWindow == this && IsVisible) await ScanAsync(false, false);
        }
        private void OnWindowClosed(object sender, System.EventArgs e)
        {
            // A restore failure is only logged, so the remaining shutdown steps still run.
            try { GameBoost713.Recover(); } catch (Exception ex) { UpdateLog.Write("boost.restore", ex.Message); }
            StopGames();
            Journal714.Record("app.exit", "completed", "Приложение завершило работу", null);
            entitlementTimer.Stop();
            StopPremiumStatus();
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
        private async Task ForceEntitlementCheckAsync()
        {
            // A call made while a check is in progress returns at once rather than queuing. The
            // finally block clears the flag on every exit path, including the early returns.
            if (entitlementBusy) return;
            entitlementBusy = true;
            try
            {
                await Task.Run(delegate { return LicenseClient.RefreshReleasePublic(); });
                if (!ClientUpdater.EnsureCurrentVersion()) { Application.Current.Shutdown(); return; }
                bool ok = await Task.Run(delegate { return LicenseClient.RefreshOnline(); });
                bool usable = ok;
                var announcements = NotificationCenter.ShowNew(LicenseClient.Announcements);
                ShowLegacyNewsToast(announcements);
                await PollNews(false);
                // Announcements and news are shown before this test, so they appear even when the
                // licence is not usable.
                if (!usable) { ShowActivationRequired("Пробный период или лицензия завершены. Введите ключ либо откройте страницу покупки."); return; }
                statusDot.Background = B(Green);
                statusText.Text = "Лицензия проверена · " + DateTime.Now.ToString("HH:mm");
                // A failed V2 poll is only logged; ProcessDeviceCommandsAsync still runs
                // afterwards.
                try { await Task.Run(delegate { LicenseClient.PollDeviceCommandsV2(); }); }
                catch (Exception ex) { UpdateLog.Write("command.poll_v2_fallback", ex.Message); }
                await ProcessDeviceCommandsAsync();
                // The version is checked a second time after device commands have been processed.
                if (!ClientUpdater.EnsureCurrentVersion()) Application.Current.Shutdown();
            }
            catch (ServerRejectedException ex) { ShowActivationRequired(ex.Message); }
            catch (NetworkUnavailableException ex) { OpenConnectivityBlock(ex.Message); }
            catch (Exception ex) { statusDot.Background = B(Red); statusText.Text = "Проверка не выполнена: " + ex.Message; }
            finally { entitlementBusy = false; }
        }
    }
}

/*
 * Shows a borderless window that blocks startup until the network check and the license server
 * call both succeed, then opens whichever window the license state calls for. A one-second
 * dispatcher timer counts down from 8 and starts a check at zero, and the Retry button can start
 * one at any time. The shared checking flag keeps the timer, the button and the Loaded handler
 * from running checks at the same time. On success, OpenNext hands the application's main-window
 * role to the next window and closes this one. On failure, ShowFailure shows the message and
 * restarts the 8-second countdown.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GarsaTor
{
    public sealed class ConnectivityRequiredWindow : Window
    {
        private readonly TextBlock title = new TextBlock();
        private readonly TextBlock status = new TextBlock();
        private readonly TextBlock countdown = new TextBlock();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button retry = new Button();
        /// <summary>
        /// Ticks run on the UI thread, so the tick handler can change controls directly; it is
        /// stopped in OpenNext and again in Closed.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Set only by CheckNow and cleared in its finally block, so a check that throws cannot
        /// leave it stuck on true.
        /// </summary>
        private bool checking;
        /// <summary>
        /// The starting value must match the "8" hard-coded in the initial countdown text and in
        /// ShowFailure, otherwise the first displayed number disagrees with the real delay.
        /// </summary>
        private int secondsUntilRetry = 8;

        public ConnectivityRequiredWindow(string reason)
        {
            Title = "ElbeVio — Connection required";
            Width = 720;
            Height = 510;
            ResizeMode = ResizeMode.NoResize;
            // AllowsTransparency only works with WindowStyle.None; together with the transparent
            // background, this lets the rounded card and its drop shadow be the only visible
            // shape.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;

            var card = new Border
            {
                Background = new LinearGradientBrush(C("#10192E"), C("#070C15"), 35),
                BorderBrush = B(C("#3A5472")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(32),
                Padding = new Thickness(46),
                Effect = new DropShadowEffect { BlurRadius = 45, ShadowDepth = 0, Opacity = 0.62, Color = Colors.Black }
            };
            Content = card;
            // DragMove throws if the left button is no longer down when it runs, so the call is
            // wrapped in a try block and any error is discarded.
            card.MouseLeftButtonDown += (sender, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };

            var root = new Grid();
            // Row 0 is star-sized and takes all height the footer leaves, so the message stack
            // stays vertically centred above the auto-sized footer.
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.Child = root;

            var main = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 585 };
            root.Children.Add(main);
            var icon = new Border
            {
                Width = 96, Height = 96, CornerRadius = new CornerRadius(31),
                Background = new LinearGradientBrush(C("#FF667D"), C("#FF9D55"), 35),
                Child = new TextBlock { Text = "!", FontSize = 51, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            main.Children.Add(icon);
            title.Text = T(
                "\u041d\u0435\u0442 \u043f\u043e\u0434\u043a\u043b\u044e\u0447\u0435\u043d\u0438\u044f \u043a \u0438\u043d\u0442\u0435\u0440\u043d\u0435\u0442\u0443",
                "Internet connection required");
            title.Foreground = Brushes.White;
            title.FontSize = 28;
            title.FontWeight = FontWeights.SemiBold;
            title.TextAlignment = TextAlignment.Center;
            title.Margin = new Thickness(0, 25, 0, 10);
            main.Children.Add(title);

            main.Children.Add(new TextBlock
            {
                Text = T(
                    "ElbeVio \u0440\u0430\u0431\u043e\u0442\u0430\u0435\u0442 \u0441 \u043b\u0438\u0446\u0435\u043d\u0437\u0438\u044f\u043c\u0438, \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u044f\u043c\u0438 \u0438 \u0431\u0435\u0437\u043e\u043f\u0430\u0441\u043d\u044b\u043c \u043a\u0430\u0442\u0430\u043b\u043e\u0433\u043e\u043c \u043e\u043d\u043b\u0430\u0439\u043d. \u0418\u0441\u043f\u043e\u043b\u044c\u0437\u043e\u0432\u0430\u043d\u0438\u0435 \u043f\u0440\u0438\u043b\u043e\u0436\u0435\u043d\u0438\u044f \u0431\u0435\u0437 \u043f\u043e\u0434\u043a\u043b\u044e\u0447\u0435\u043d\u0438\u044f \u043a \u0438\u043d\u0442\u0435\u0440\u043d\u0435\u0442\u0443 \u043d\u0435\u0432\u043e\u0437\u043c\u043e\u0436\u043d\u043e.",
                    "ElbeVio validates licenses, updates, and the safe catalog online. The application cannot be used without an internet connection."),
                Foreground = B(C("#A9B8CF")), FontSize = 14, LineHeight = 22, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
            });
            // An empty or whitespace reason is replaced by a generic hint, and a long reason is
            // flattened to one line and cut to 240 characters.
            status.Text = CleanReason(reason);
            status.Foreground = B(C("#FFB86B"));
            status.FontSize = 12;
            status.TextAlignment = TextAlignment.Center;
            status.TextWrapping = TextWrapping.Wrap;
            status.Margin = new Thickness(0, 18, 0, 0);
            main.Children.Add(status);

            var footer = new StackPanel();
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);
            progress.Height = 5;
            // The bar stays still between checks; CheckNow sets it to indeterminate only while a
            // check is running.
            progress.IsIndeterminate = false;
            progress.Foreground = B(C("#35D8B5"));
            progress.Background = B(C("#1B2940"));
            progress.Margin = new Thickness(0, 0, 0, 13);
            footer.Children.Add(progress);
            countdown.Text = T(
                "\u041f\u043e\u0432\u0442\u043e\u0440\u043d\u0430\u044f \u043f\u0440\u043e\u0432\u0435\u0440\u043a\u0430 \u0447\u0435\u0440\u0435\u0437 8 \u0441\u0435\u043a.",
                "Checking again in 8 sec.");
            countdown.Foreground = B(C("#7F91AC"));
            countdown.FontSize = 12;
            countdown.HorizontalAlignment = HorizontalAlignment.Center;
            countdown.Margin = new Thickness(0, 0, 0, 16);
            footer.Children.Add(countdown);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            footer.Children.Add(buttons);
            retry.Content = T("\u041f\u0440\u043e\u0432\u0435\u0440\u0438\u0442\u044c \u0441\u043d\u043e\u0432\u0430", "Try again");
            StyleButton(retry, "#506BFF", true);
            // CheckNow returns at once if a check is already running, so clicking while
            // disabled-in-progress has no effect.
            retry.Click += async (sender, e) => await CheckNow();
            buttons.Children.Add(retry);
            var network = new Button { Content = T("\u041d\u0430\u0441\u0442\u0440\u043e\u0439\u043a\u0438 \u0441\u0435\u0442\u0438", "Network settings") };
            StyleButton(network, "#17243A", false);
            network.Click += (sender, e) =>
            {
                // If the Windows Settings network page cannot be launched, this falls back to the
                // Control Panel Network and Sharing Center; the fallback call has no try block of
                // its own.
                try { Process.Start(new ProcessStartInfo { FileName = "ms-settings:network-status", UseShellExecute = true }); }
                catch { Process.Start(new ProcessStartInfo { FileName = "control.exe", Arguments = "/name Microsoft.NetworkAndSharingCenter", UseShellExecute = true }); }
            };
            buttons.Children.Add(network);
            var exit = new Button { Content = T("\u0412\u044b\u0439\u0442\u0438", "Exit") };
            StyleButton(exit, "#17243A", false);
            exit.Click += (sender, e) => Application.Current.Shutdown();
            buttons.Children.Add(exit);

            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += async (sender, e) =>
            {
                // While a check runs, the countdown does not decrease, so the 8 seconds are
                // counted from the end of the last failed check and not from its start.
                if (checking) return;
                secondsUntilRetry--;
                // Example: after a failure sets the value to 8, ticks show 7 down to 1, and the
                // eighth tick reaches 0 and starts a new check; the value is only reset by the
                // next ShowFailure.
                if (secondsUntilRetry <= 0) await CheckNow();
                else countdown.Text = T(
                    "\u041f\u043e\u0432\u0442\u043e\u0440\u043d\u0430\u044f \u043f\u0440\u043e\u0432\u0435\u0440\u043a\u0430 \u0447\u0435\u0440\u0435\u0437 " + secondsUntilRetry + " \u0441\u0435\u043a.",
                    "Checking again in " + secondsUntilRetry + " sec.");
            };
            // The timer starts before the first check, but ticks are skipped while that check
            // runs, so the first automatic retry is counted from when it fails.
            Loaded += async (sender, e) =>
            {
                UpdateLog.Write("connectivity.blocked", string.IsNullOrWhiteSpace(reason) ? "network unavailable" : reason);
                timer.Start();
                await Task.Delay(450);
                await CheckNow();
            };
            // Stopping the timer here also covers the case where the window is closed without
            // OpenNext, such as when the app shuts down.
            Closed += (sender, e) => timer.Stop();
            // Opacity is zeroed before the animation starts, so the window fades in from fully
            // transparent over 280 ms.
            Opacity = 0;
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        }

        /// <summary>
        /// Runs the local network test, the server refresh, the version check and the session check
        /// in that order. It then picks the next window, and any exception along the way becomes a
        /// failure message. Each step waits for the one before to succeed.
        /// </summary>
        private async Task CheckNow()
        {
            if (checking) return;
            checking = true;
            // Retry and the progress bar are restored in finally, on every path including success
            // and shutdown.
            retry.IsEnabled = false;
            progress.IsIndeterminate = true;
            countdown.Text = T(
                "\u041f\u0440\u043e\u0432\u0435\u0440\u044f\u0435\u043c \u0438\u043d\u0442\u0435\u0440\u043d\u0435\u0442 \u0438 \u0441\u0435\u0440\u0432\u0435\u0440 ElbeVio…",
                "Checking internet and the ElbeVio server…");
            status.Text = T(
                "\u0423\u0441\u0442\u0430\u043d\u0430\u0432\u043b\u0438\u0432\u0430\u0435\u043c \u0437\u0430\u0449\u0438\u0449\u0451\u043d\u043d\u043e\u0435 \u0441\u043e\u0435\u0434\u0438\u043d\u0435\u043d\u0438\u0435 \u0441 license-server.example",
                "Establishing a secure connection to license-server.example");
            // Exceptions map to the title via ShowFailure. NetworkUnavailableException shows only
            // its own message with the internet title. ServerRejectedException adds a server
            // prefix and uses the service title. Any other exception is logged in full with
            // ToString, then shown with a generic prefix and the service title. Exceptions thrown
            // by the next window's constructor also land here.
            try
            {
                // A false result means Windows reports no usable network interface; the thrown
                // exception is caught below and skips the server call entirely.
                if (!NetworkInterface.GetIsNetworkAvailable())
                    throw new NetworkUnavailableException(T(
                        "Windows \u043d\u0435 \u043e\u0431\u043d\u0430\u0440\u0443\u0436\u0438\u043b\u0430 \u0430\u043a\u0442\u0438\u0432\u043d\u043e\u0435 \u0441\u0435\u0442\u0435\u0432\u043e\u0435 \u043f\u043e\u0434\u043a\u043b\u044e\u0447\u0435\u043d\u0438\u0435.",
                        "Windows did not detect an active network connection."), null);
                // The blocking server call runs on a worker thread; the await resumes on the
                // dispatcher thread, so the lines after it can update controls.
                await Task.Run(() => LicenseClient.RefreshReleasePublic());
                UpdateLog.Write("connectivity.restored", "license-server.example reachable");
                status.Foreground = B(C("#4DE0A6"));
                status.Text = T(
                    "\u041f\u043e\u0434\u043a\u043b\u044e\u0447\u0435\u043d\u0438\u0435 \u0432\u043e\u0441\u0441\u0442\u0430\u043d\u043e\u0432\u043b\u0435\u043d\u043e. \u041f\u0440\u043e\u0434\u043e\u043b\u0436\u0430\u0435\u043c \u0437\u0430\u043f\u0443\u0441\u043a…",
                    "Connection restored. Continuing startup…");
                countdown.Text = T(
                    "\u041f\u0440\u043e\u0432\u0435\u0440\u044f\u0435\u043c \u043b\u0438\u0446\u0435\u043d\u0437\u0438\u044e \u0438 \u0432\u0435\u0440\u0441\u0438\u044e",
                    "Validating license and version");
                // A false result shuts the application down; the return still runs finally before
                // the method ends.
                if (!ClientUpdater.EnsureCurrentVersion()) { Application.Current.Shutdown(); return; }
                Window next;
                bool canContinue = false;
                // canContinue stays false when there is no session, so TryRestoreAndValidate is
                // called only when HasSession is true.
                if (LicenseClient.HasSession) canContinue = await Task.Run(() => LicenseClient.TryRestoreAndValidate());
                await Task.Delay(280);
                // Three outcomes: a validated session opens MainWindow; a session that fails
                // validation opens LicenseRequiredWindow with a message; no session opens
                // LicenseGateWindow. HasSession is read again here, after the validation call.
                if (canContinue) next = new MainWindow();
                else if (LicenseClient.HasSession) next = new LicenseRequiredWindow(T(
                    "\u0414\u043b\u044f \u043f\u0440\u043e\u0434\u043e\u043b\u0436\u0435\u043d\u0438\u044f \u0442\u0440\u0435\u0431\u0443\u0435\u0442\u0441\u044f \u0430\u043a\u0442\u0438\u0432\u043d\u0430\u044f \u043b\u0438\u0446\u0435\u043d\u0437\u0438\u044f.",
                    "An active license is required to continue."));
                else next = new LicenseGateWindow();
                OpenNext(next);
            }
            catch (NetworkUnavailableException exception) { ShowFailure(exception.Message, false); }
            catch (ServerRejectedException exception) { ShowFailure(T(
                "\u0418\u043d\u0442\u0435\u0440\u043d\u0435\u0442 \u0440\u0430\u0431\u043e\u0442\u0430\u0435\u0442, \u043d\u043e \u0441\u0435\u0440\u0432\u0435\u0440 ElbeVio \u043f\u043e\u043a\u0430 \u043d\u0435 \u043f\u043e\u0434\u0442\u0432\u0435\u0440\u0434\u0438\u043b \u0437\u0430\u043f\u0443\u0441\u043a: ",
                "Internet is available, but the ElbeVio server could not validate startup: ") + exception.Message, true); }
            catch (Exception exception) { UpdateLog.Write("connectivity.check_failed", exception.ToString()); ShowFailure(T(
                "\u041d\u0435 \u0443\u0434\u0430\u043b\u043e\u0441\u044c \u043f\u043e\u0434\u0442\u0432\u0435\u0440\u0434\u0438\u0442\u044c \u0437\u0430\u0449\u0438\u0449\u0451\u043d\u043d\u043e\u0435 \u0441\u043e\u0435\u0434\u0438\u043d\u0435\u043d\u0438\u0435: ",
                "Could not validate the secure connection: ") + exception.Message, true); }
            finally { checking = false; retry.IsEnabled = true; progress.IsIndeterminate = false; }
        }

        /// <summary>
        /// serverFailure picks the title: true gives "Service temporarily unavailable", false gives
        /// "Internet connection required".
        /// </summary>
        private void ShowFailure(string message, bool serverFailure)
        {
            // The success path may already have turned the status green before a later step threw,
            // so the orange colour is set again here.
            status.Foreground = B(C("#FFB86B"));
            status.Text = CleanReason(message);
            title.Text = serverFailure ? T(
                "\u0421\u0435\u0440\u0432\u0438\u0441 \u0432\u0440\u0435\u043c\u0435\u043d\u043d\u043e \u043d\u0435\u0434\u043e\u0441\u0442\u0443\u043f\u0435\u043d",
                "Service temporarily unavailable") : T(
                "\u041d\u0435\u0442 \u043f\u043e\u0434\u043a\u043b\u044e\u0447\u0435\u043d\u0438\u044f \u043a \u0438\u043d\u0442\u0435\u0440\u043d\u0435\u0442\u0443",
                "Internet connection required");
            // Restarts the countdown that the timer's tick handler reads; the timer itself keeps
            // running.
            secondsUntilRetry = 8;
            countdown.Text = T(
                "\u041f\u043e\u0432\u0442\u043e\u0440\u043d\u0430\u044f \u043f\u0440\u043e\u0432\u0435\u0440\u043a\u0430 \u0447\u0435\u0440\u0435\u0437 8 \u0441\u0435\u043a.",
                "Checking again in 8 sec.");
        }

        private void OpenNext(Window next)
        {
            timer.Stop();
            // Making the next window the application's MainWindow, with OnMainWindowClose, means
            // closing this window does not end the app, but later closing the next one does.
            Application.Current.MainWindow = next;
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The next window is shown before this one closes, so there is no moment without an
            // open window.
            next.Show();
            Close();
        }

        private static string CleanReason(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return T(
                "\u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435 Wi-Fi, \u043a\u0430\u0431\u0435\u043b\u044c, VPN \u0438\u043b\u0438 \u043f\u0440\u043e\u043a\u0441\u0438.",
                "Check Wi-Fi, cable, VPN, or proxy settings.");
            // Only Environment.NewLine sequences are replaced, and trimming happens before the
            // length test.
            value = value.Replace(Environment.NewLine, " ").Trim();
            // Example: a 300-character message becomes its first 240 characters plus "…", 241
            // characters in total.
            return value.Length > 240 ? value.Substring(0, 240) + "…" : value;
        }
        /// <summary>
        /// Passes both the Russian and English strings to PulseLocalization.Text, which returns the
        /// one to display.
        /// </summary>
        private static string T(string ru, string en) { return PulseLocalization.Text(ru, en); }
        /// <summary>
        /// ConvertFromString returns object, hence the cast; it throws on a malformed string, and
        /// every caller here passes a literal "#RRGGBB" value.
        /// </summary>
        private static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        private static SolidColorBrush B(Color color) { return new SolidColorBrush(color); }
        /// <summary>
        /// Only the primary button gets the lighter "#7890FF" border; the others share a dark
        /// border and differ from it only by the background passed in.
        /// </summary>
        private static void StyleButton(Button button, string background, bool primary)
        {
            button.MinWidth = 142; button.Height = 42; button.Margin = new Thickness(6,0,6,0); button.Padding = new Thickness(15,0,15,0);
            button.Background = B(C(background)); button.Foreground = Brushes.White; button.BorderBrush = primary ? B(C("#7890FF")) : B(C("#30415A"));
            button.BorderThickness = new Thickness(1); button.FontWeight = FontWeights.SemiBold; button.Cursor = System.Windows.Input.Cursors.Hand;
        }
    }
}

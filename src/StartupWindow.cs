/*
 * Shows a borderless, centered splash window with a spinning dashed ring around a pulsing badge,
 * then runs the startup checks once the window has loaded. Start drives the sequence: a release
 * refresh on a worker thread and a version check, then a session validation on a worker thread.
 * The outcome picks one follow-up window: main, license-required, login, connectivity or
 * maintenance. Except for maintenance and a failed version check, each path makes the new window
 * Application.Current.MainWindow, shows it and then closes the splash.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Effects;

namespace GarsaTor
{
    public sealed class StartupWindow : Window
    {
        /// <summary>
        /// Status line that Start rewrites before each step, so the user sees which check is
        /// running.
        /// </summary>
        private readonly TextBlock state = new TextBlock();
        /// <summary>
        /// Stays indeterminate for the window's whole life; no code sets a value on it.
        /// </summary>
        private readonly ProgressBar progress = new ProgressBar();

        public StartupWindow()
        {
            Title = "ElbeVio 7.13";
            Width = 620;
            Height = 390;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only with WindowStyle.None; with the transparent
            // background, just the rounded shell and its drop shadow are drawn.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;
            Border shell = new Border
            {
                Background = new LinearGradientBrush(C("#2A2335"), C("#17151F"), 35),
                BorderBrush = B(C("#51435F")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(30),
                Padding = new Thickness(42),
                Effect = new DropShadowEffect { BlurRadius = 42, ShadowDepth = 0, Opacity = 0.58, Color = Colors.Black }
            };
            Content = shell;

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.Child = root;

            StackPanel center = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            Border mark = new Border
            {
                Width = 86,
                Height = 86,
                CornerRadius = new CornerRadius(28),
                Background = new LinearGradientBrush(C("#576CFF"), C("#20D7B1"), 35),
                Child = new TextBlock { Text = "P", Foreground = Brushes.White, FontSize = 46, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Both children share one grid cell, so the 108-unit ring sits centered around the
            // 86-unit badge with a few units to spare inside the 112-unit host.
            Grid visualHost = new Grid { Width = 112, Height = 112 };
            visualHost.Children.Add(mark);
            Ellipse orbit = new Ellipse
            {
                Width = 108,
                Height = 108,
                Stroke = B(C("#B7A0F4")),
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 14, 5, 2, 5 },
                RenderTransformOrigin = new Point(.5, .5)
            };
            RotateTransform rotation = new RotateTransform();
            orbit.RenderTransform = rotation;
            visualHost.Children.Add(orbit);
            center.Children.Add(visualHost);
            // The animations run only when the system allows client-area animation; otherwise the
            // ring and badge stay still.
            if (SystemParameters.ClientAreaAnimation)
            {
                // One full turn every 3 seconds; the badge pulses from 0.7 to 1 and back, a
                // 1.8-second cycle.
                rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(3)) { RepeatBehavior = RepeatBehavior.Forever });
                mark.BeginAnimation(OpacityProperty, new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(900)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            }
            // Passing null removes the forever-repeating animations when the window closes, so
            // their clocks stop with it.
            Closed += delegate { rotation.BeginAnimation(RotateTransform.AngleProperty, null); mark.BeginAnimation(OpacityProperty, null); };
            center.Children.Add(new TextBlock { Text = "ELBEVIO", Foreground = Brushes.White, FontSize = 31, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 22, 0, 4), HorizontalAlignment = HorizontalAlignment.Center });
            center.Children.Add(new TextBlock { Text = "ДИАГНОСТИКА · ДРАЙВЕРЫ · GAME BOOST", Foreground = B(C("#2BE6C3")), FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            root.Children.Add(center);

            StackPanel loader = new StackPanel();
            // Row 1 has Auto height, so the loader sits at the bottom and the logo block fills the
            // star-sized row 0 above it.
            Grid.SetRow(loader, 1);
            state.Text = "Проверяем версию и защищённую сессию…";
            state.Foreground = B(C("#9DAEC8"));
            state.HorizontalAlignment = HorizontalAlignment.Center;
            state.Margin = new Thickness(0, 0, 0, 12);
            loader.Children.Add(state);
            progress.IsIndeterminate = true;
            progress.Height = 5;
            progress.Foreground = B(C("#2BE6C3"));
            progress.Background = B(C("#1C2B43"));
            loader.Children.Add(progress);
            root.Children.Add(loader);
            // Starts invisible and fades in over 360 ms; the animation holds the final value of 1.
            Opacity = 0;
            // Hooking Loaded means the checks begin only after the window's content exists.
            Loaded += Start;
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(360)));
        }

        private async void Start(object sender, RoutedEventArgs e)
        {
            state.Text = "Проверяем новую версию независимо от лицензии…";
            try
            {
                // Running on a worker thread keeps the spinner moving; the await resumes on the UI
                // thread, so the text and window changes below are safe to make.
                await Task.Run(() => LicenseClient.RefreshReleasePublic());
                // A false result ends the application at once, before any session is checked.
                if (!ClientUpdater.EnsureCurrentVersion())
                {
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch (NetworkUnavailableException ex)
            {
                OpenConnectivityGate(ex.Message);
                return;
            }
            catch (ServerRejectedException ex)
            {
                OpenConnectivityGate(ex.Message);
                return;
            }
            catch (Exception ex)
            {
                // Other failures are logged with the full exception, and the gate gets a prefixed
                // message; the two known exceptions show their own message unchanged.
                UpdateLog.Write("startup.release_check_failed", ex.ToString());
                OpenConnectivityGate("Не удалось проверить обновление: " + ex.Message);
                return;
            }

            state.Text = "Проверяем аккаунт и разрешения функций…";
            bool allowed = false;
            // A failure of any other type is logged and counted as not allowed, so the flow falls
            // through to the license or login window instead of stopping.
            try { allowed = await Task.Run(() => LicenseClient.TryRestoreAndValidate()); }
            catch (MaintenanceException713 ex)
            {
                // The maintenance window gets this window as an argument; this path neither closes
                // the splash nor changes MainWindow here.
                MaintenanceWindow713.Open(this, ex.Message);
                return;
            }
            catch (NetworkUnavailableException ex)
            {
                OpenConnectivityGate(ex.Message);
                return;
            }
            catch (Exception ex)
            {
                UpdateLog.Write("startup.session_check_failed", ex.ToString());
                allowed = false;
            }
            if (allowed)
            {
                state.Text = "Проверяем обязательную версию…";
                // When GameBoost713.Active is true the second version check is skipped; a false
                // result ends the application here, as the first check does.
                if (!GameBoost713.Active && !ClientUpdater.EnsureCurrentVersion()) { Application.Current.Shutdown(); return; }
                state.Text = "Загружаем центр компьютера…";
                MainWindow main = new MainWindow();
                Application.Current.MainWindow = main;
                // With OnMainWindowClose, closing the main window ends the application.
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                main.Show();
                // Closing comes after Show; under the default OnLastWindowClose mode, closing
                // first could leave no open window and end the app.
                Close();
                return;
            }
            // A session that exists but failed validation leads to the license-required window;
            // with no session at all, the login window opens.
            if (LicenseClient.HasSession)
            {
                state.Text = "Пробный доступ завершён — открываем лицензионный центр…";
                LicenseRequiredWindow required = new LicenseRequiredWindow("Для продолжения требуется активная лицензия.");
                Application.Current.MainWindow = required;
                required.Show();
                Close();
                return;
            }
            state.Text = "Открываем безопасный вход…";
            LicenseGateWindow login = new LicenseGateWindow();
            Application.Current.MainWindow = login;
            login.Show();
            Close();
        }
        /// <summary>
        /// Shared hand-off for the network, rejection and release-check failures; it also sets
        /// OnMainWindowClose, so closing the gate ends the app.
        /// </summary>
        private void OpenConnectivityGate(string reason)
        {
            ConnectivityRequiredWindow gate = new ConnectivityRequiredWindow(reason);
            Application.Current.MainWindow = gate;
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            gate.Show();
            Close();
        }
        /// <summary>
        /// Parses a "#RRGGBB" string through ColorConverter; B wraps the result in a new brush on
        /// every call.
        /// </summary>
        private static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        private static SolidColorBrush B(Color c) { return new SolidColorBrush(c); }
    }
}

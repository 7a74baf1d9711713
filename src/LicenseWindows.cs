using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace GarsaTor
{
    /// <summary>
    /// Sign-in and registration. A required second factor or e-mail code is finished in
    /// VerifyEmailWindow712; after sign-in the start continues as StartupWindow does.
    /// </summary>
    public sealed class LicenseGateWindow : Window
    {
        private readonly TextBox name = LicenseWindows713.Box(new TextBox());
        private readonly TextBox email = LicenseWindows713.Box(new TextBox());
        private readonly PasswordBox password = LicenseWindows713.Box(new PasswordBox());
        private readonly TextBlock status = LicenseWindows713.Status();
        private readonly Button submit = LicenseWindows713.Button("Войти", true);
        private readonly Button mode = LicenseWindows713.Button("Создать аккаунт", false);
        private readonly StackPanel nameRow = new StackPanel { Visibility = Visibility.Collapsed };
        private bool register;

        public LicenseGateWindow()
        {
            var body = LicenseWindows713.Frame(this, "ElbeVio — вход", "Вход в ElbeVio", "Войдите в аккаунт ElbeVio или создайте новый. Лицензия и пробный период привязаны к аккаунту и этому компьютеру.");
            LicenseWindows713.Field(nameRow, "Имя", name); body.Children.Add(nameRow);
            LicenseWindows713.Field(body, "E-mail", email);
            LicenseWindows713.Field(body, "Пароль", password);
            body.Children.Add(status);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
            submit.IsDefault = true; submit.Click += async (sender, e) => await Submit();
            mode.Click += (sender, e) => SetMode(!register);
            var exit = LicenseWindows713.Button("Выйти", false); exit.Click += (sender, e) => Application.Current.Shutdown();
            buttons.Children.Add(submit); buttons.Children.Add(mode); buttons.Children.Add(exit);
            body.Children.Add(buttons);
            Loaded += (sender, e) => email.Focus();
        }

        private void SetMode(bool registration)
        {
            register = registration; status.Text = "";
            nameRow.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            submit.Content = registration ? "Зарегистрироваться" : "Войти";
            mode.Content = registration ? "У меня есть аккаунт" : "Создать аккаунт";
        }

        private async Task Submit()
        {
            string user = name.Text.Trim(), mail = email.Text.Trim(), secret = password.Password;
            if (mail.Length == 0 || secret.Length == 0 || (register && user.Length == 0))
            {
                status.Text = register ? "Заполните имя, e-mail и пароль." : "Введите e-mail и пароль.";
                return;
            }
            submit.IsEnabled = mode.IsEnabled = false;
            status.Text = register ? "Создаём аккаунт…" : "Проверяем данные входа…";
            bool twoFactor = false, verify = false;
            // A session captured by this sign-in whose licence was then refused goes on to the key
            // window, as StartupWindow does for a session that did not validate; a refusal with no
            // new session (a wrong password, an unknown code) stays here. LicenseRequiredWindow is
            // opened directly, since the failed status call left LicenseClient.Active as it was.
            string before = LicenseClient.Token;
            try
            {
                await Task.Run(() => { if (register) LicenseClient.Register(user, mail, secret); else LicenseClient.Login(mail, secret); });
            }
            catch (TwoFactorNeededException) { twoFactor = true; }
            catch (EmailVerificationNeededException) { verify = true; }
            catch (Exception ex) { status.Text = ex.Message; if (LicenseClient.HasSession && LicenseClient.Token != before) LicenseWindows713.Open(this, new LicenseRequiredWindow(ex.Message)); return; }
            finally { submit.IsEnabled = mode.IsEnabled = true; }
            // The code window signs in itself (Login with the code, or VerifyEmail); closing it
            // without a session leaves this window open.
            if ((twoFactor || verify) && new VerifyEmailWindow712(mail, secret, twoFactor) { Owner = this }.ShowDialog() != true)
            {
                if (LicenseClient.HasSession && LicenseClient.Token != before) { LicenseWindows713.Open(this, new LicenseRequiredWindow("Для продолжения требуется активная лицензия.")); return; }
                status.Text = twoFactor ? "Вход не подтверждён кодом." : "Почта не подтверждена.";
                return;
            }
            LicenseWindows713.Continue(this);
        }
    }

    /// <summary>
    /// Shown when the session is valid but the licence is not: a key is activated on the server, and
    /// only a licence the server grants opens MainWindow.
    /// </summary>
    public sealed class LicenseRequiredWindow : Window
    {
        private readonly TextBox key = LicenseWindows713.Box(new TextBox());
        private readonly TextBlock status = LicenseWindows713.Status();
        private readonly Button activate = LicenseWindows713.Button("Активировать", true);

        public LicenseRequiredWindow(string message)
        {
            var body = LicenseWindows713.Frame(this, "ElbeVio — лицензия", "Нужна активная лицензия", message);
            LicenseWindows713.Field(body, "Ключ лицензии", key);
            body.Children.Add(status);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
            activate.IsDefault = true; activate.Click += async (sender, e) => await ActivateKey();
            var buy = LicenseWindows713.Button("Купить или продлить", false);
            buy.Click += (sender, e) => { try { Process.Start("https://garsator.example/account"); } catch (Exception ex) { status.Text = ex.Message; } };
            var exit = LicenseWindows713.Button("Выйти", false); exit.Click += (sender, e) => Application.Current.Shutdown();
            buttons.Children.Add(activate); buttons.Children.Add(buy); buttons.Children.Add(exit);
            body.Children.Add(buttons);
            // A session ended elsewhere ("Сессия истекла") or another account: back to sign-in, as the
            // maintenance window's admin button does.
            var signIn = LicenseWindows713.Button("Войти снова", false); signIn.Margin = new Thickness(0, 12, 0, 0); signIn.HorizontalAlignment = HorizontalAlignment.Center;
            signIn.Click += (sender, e) => LicenseWindows713.Open(this, new LicenseGateWindow());
            body.Children.Add(signIn);
            Loaded += (sender, e) => key.Focus();
        }

        private async Task ActivateKey()
        {
            string code = key.Text.Trim();
            if (code.Length == 0) { status.Text = "Введите ключ лицензии."; return; }
            activate.IsEnabled = false; status.Text = "Активируем ключ…";
            bool active;
            try { active = await Task.Run(() => LicenseClient.Activate(code)); }
            catch (Exception ex) { status.Text = ex.Message; return; }
            finally { activate.IsEnabled = true; }
            if (!active) { status.Text = "Сервер не подтвердил лицензию" + (string.IsNullOrWhiteSpace(LicenseClient.LicenseReason) ? "." : ": " + LicenseClient.LicenseReason); return; }
            LicenseWindows713.Continue(this);
        }
    }

    /// <summary>
    /// Look and hand-off shared by the two licence windows, after StartupWindow and
    /// ConnectivityRequiredWindow.
    /// </summary>
    static class LicenseWindows713
    {
        /// <summary>
        /// Makes the window a borderless card with the ElbeVio mark and returns the panel below the
        /// text. Closing the window while it is still the main window ends the application, since
        /// the StartupWindow path keeps ShutdownMode.OnExplicitShutdown.
        /// </summary>
        public static StackPanel Frame(Window window, string title, string heading, string text)
        {
            window.Title = title; window.Width = 620; window.SizeToContent = SizeToContent.Height; window.ResizeMode = ResizeMode.NoResize;
            window.WindowStyle = WindowStyle.None; window.AllowsTransparency = true; window.Background = Brushes.Transparent;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen; window.ShowInTaskbar = true;
            var card = new Border
            {
                Background = new LinearGradientBrush(C("#2A2335"), C("#17151F"), 35), BorderBrush = B(C("#51435F")), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(30), Padding = new Thickness(42),
                Effect = new DropShadowEffect { BlurRadius = 42, ShadowDepth = 0, Opacity = 0.58, Color = Colors.Black }
            };
            window.Content = card;
            card.MouseLeftButtonDown += (sender, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { window.DragMove(); } catch { } } };
            var body = new StackPanel(); card.Child = body;
            var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24) };
            brand.Children.Add(new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(17), Background = new LinearGradientBrush(C("#576CFF"), C("#20D7B1"), 35),
                Child = new TextBlock { Text = "P", Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
            var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            name.Children.Add(new TextBlock { Text = "ELBEVIO", Foreground = Brushes.White, FontSize = 22, FontWeight = FontWeights.SemiBold });
            name.Children.Add(new TextBlock { Text = "ДИАГНОСТИКА · ДРАЙВЕРЫ · GAME BOOST", Foreground = B(C("#2BE6C3")), FontSize = 10, FontWeight = FontWeights.Bold });
            brand.Children.Add(name); body.Children.Add(brand);
            body.Children.Add(new TextBlock { Text = heading, Foreground = Brushes.White, FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            body.Children.Add(new TextBlock { Text = text, Foreground = B(C("#9DAEC8")), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            bool main = false;
            window.Closing += (sender, e) => main = Application.Current.MainWindow == window;
            window.Closed += (sender, e) => { if (main && Application.Current.ShutdownMode == ShutdownMode.OnExplicitShutdown) Application.Current.Shutdown(); };
            window.Opacity = 0;
            window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));
            return body;
        }

        /// <summary>
        /// After sign-in or activation: the licence-required window while the licence is not
        /// active, otherwise the version check (an update shown ends this run) and MainWindow.
        /// </summary>
        public static void Continue(Window from)
        {
            if (!LicenseClient.Active) { Open(from, new LicenseRequiredWindow("Для продолжения требуется активная лицензия.")); return; }
            if (!ClientUpdater.EnsureCurrentVersion()) { Application.Current.Shutdown(); return; }
            Open(from, new MainWindow());
        }

        /// <summary>
        /// The next window becomes the main window before the current one closes, so closing the
        /// current one neither ends the application nor is turned into a hide by the tray.
        /// </summary>
        public static void Open(Window from, Window next)
        {
            Application.Current.MainWindow = next;
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            next.Show();
            from.Close();
        }

        public static void Field(Panel panel, string label, Control box)
        {
            panel.Children.Add(new TextBlock { Text = label, Foreground = B(C("#9DAEC8")), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 6) });
            panel.Children.Add(box);
        }

        public static T Box<T>(T box) where T : Control
        {
            box.Height = 42; box.FontSize = 14; box.Padding = new Thickness(12, 9, 12, 9); box.VerticalContentAlignment = VerticalAlignment.Center;
            box.Background = B(C("#24212E")); box.Foreground = B(C("#F0EDF8")); box.BorderBrush = B(C("#51465F")); box.BorderThickness = new Thickness(1);
            return box;
        }

        public static TextBlock Status() { return new TextBlock { Foreground = B(C("#FFB86B")), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) }; }

        public static Button Button(string text, bool primary)
        {
            return new Button
            {
                Content = text, MinWidth = 142, Height = 42, Margin = new Thickness(6, 0, 6, 0), Padding = new Thickness(15, 0, 15, 0),
                Background = B(C(primary ? "#506BFF" : "#2A2438")), Foreground = Brushes.White, BorderBrush = B(C(primary ? "#7890FF" : "#51435F")),
                BorderThickness = new Thickness(1), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand
            };
        }

        private static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        private static SolidColorBrush B(Color c) { return new SolidColorBrush(c); }
    }
}

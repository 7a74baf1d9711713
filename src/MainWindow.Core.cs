using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ElbeVioCore;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        // Scan state shared by the pages.
        ScanResult result;
        AdvancedSnapshot advanced;
        HealthReport honestHealth;
        string currentPage = "Центр ПК";
        readonly List<Tuple<CheckBox, Finding>> findingChecks = new List<Tuple<CheckBox, Finding>>();
        string driversTab = "Updates";
        bool scanBusy, driverInstallRunning;
        TextBlock scanStage;
        ProgressBar scanProgress;
        List<Finding> pendingDriverInstall;
        OperationProgressWindow currentInstall;

        // Licence check, service status and games timers. The signed licence lease lasts at most
        // 300 s (UpdateTrust.VerifyLease), so the licence is checked every minute.
        bool entitlementBusy;
        readonly DispatcherTimer entitlementTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        readonly DispatcherTimer serviceTimer = new DispatcherTimer();
        readonly DispatcherTimer gamesTimer = new DispatcherTimer();

        // Game Boost watcher and its telemetry.
        readonly DispatcherTimer gameWatcher = new DispatcherTimer();
        bool gameWatcherReady, gameWatchBusy;
        BoostProcess713 watchedGame, telemetryGame;
        DateTime telemetryAt, telemetryReport, boostStarted;
        double telemetryCpu = -1;
        TextBlock boostTelemetry;

        // Tray icon.
        System.Windows.Forms.NotifyIcon tray;
        System.Drawing.Icon trayIcon;
        bool trayClose = true, trayNotice, exitRequested;

        // Device commands, health, news, service and assistant.
        readonly HashSet<int> handledDeviceCommands = new HashSet<int>();
        bool healthBusy, newsBusy;
        DateTime newsChecked = DateTime.MinValue;
        List<Dictionary<string, object>> newsPosts = new List<Dictionary<string, object>>();
        System.Windows.Forms.NotifyIcon newsIcon;
        string newsClickUrl, newsClickId;
        Window newsToast;
        Action newsToastAction;
        string serviceState, serviceContact;
        TextBlock serviceLine, serviceLast;
        readonly List<Dictionary<string, string>> aiMessages = new List<Dictionary<string, string>>();

        // Layout.
        Grid contentHost;
        TextBlock pageTitle, statusText;
        Border statusDot;
        Button scanButton;
        readonly Dictionary<string, Button> navButtons = new Dictionary<string, Button>();

        /// <summary>
        /// Builds the layout and attaches the lifecycle handlers; the slow work (licence check,
        /// journal, first scan) starts in OnWindowLoaded. OnWindowClosing is attached before
        /// EnableTray because the tray's Closing handler skips a close that was already
        /// cancelled.
        /// </summary>
        public MainWindow()
        {
            Title = "ElbeVio 7.14 — динамическая автоустановка драйверов";
            Width = 1280; Height = 820; MinWidth = 1040; MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = B(Bg); Foreground = B(Text); FontFamily = new FontFamily("Segoe UI");
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(238) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            Content = root;

            // One navigation button per page name of ModernUi713.NavIcon, registered under that name.
            var nav = new StackPanel { Margin = new Thickness(14, 24, 14, 24) };
            nav.Children.Add(T("ELBEVIO", 21, Text, FontWeights.Bold));
            nav.Children.Add(new TextBlock { Text = "ДИАГНОСТИКА · ДРАЙВЕРЫ · GAME BOOST", Foreground = B(Cyan), FontSize = 9, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 22) });
            foreach (var name in new[] { "Центр ПК", "Драйверы", "Wi-Fi", "Game Boost", "Восстановление", "Оборудование", "Диагностика", "Обслуживание", "Безопасность", "Служба", "Помощник", "Поддержка", "История", "Новости", "Игры", "Аккаунт" })
            {
                var button = new Button { Content = ModernUi713.NavContent(name), HorizontalContentAlignment = HorizontalAlignment.Left, Height = 40, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 0, 4) };
                button.Click += (_, __) => Navigate(name);
                navButtons[name] = button; nav.Children.Add(button);
            }
            var navScroll = Scroll(); navScroll.Content = nav;
            root.Children.Add(new Border { Background = B(Panel), BorderBrush = B(C("#25304A")), BorderThickness = new Thickness(0, 0, 1, 0), Child = navScroll });

            // Header (page title, licence/scan status, scan button) above the page host.
            var main = new Grid { Margin = new Thickness(30, 22, 30, 24) };
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition());
            Grid.SetColumn(main, 1); root.Children.Add(main);
            var header = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            main.Children.Add(header);
            pageTitle = T(currentPage, 26, Text, FontWeights.SemiBold); pageTitle.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(pageTitle);
            var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 18, 0) };
            statusDot = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), Background = B(Muted), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            statusText = T("Готово", 12, Muted, FontWeights.Normal); statusText.VerticalAlignment = VerticalAlignment.Center;
            status.Children.Add(statusDot); status.Children.Add(statusText);
            Grid.SetColumn(status, 1); header.Children.Add(status);
            scanButton = PrimaryButton("Сканировать"); scanButton.Click += RunScan;
            Grid.SetColumn(scanButton, 2); header.Children.Add(scanButton);
            contentHost = new Grid();
            Grid.SetRow(contentHost, 1); main.Children.Add(contentHost);

            Loaded += OnWindowLoaded;
            Closing += OnWindowClosing;
            EnableTray();
            Closed += OnWindowClosed;
            entitlementTimer.Tick += OnEntitlementCheckRequested;
            gamesTimer.Tick += GamesTimerTick;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            Navigate(currentPage);
        }

        /// <summary>
        /// Sets the current page and its title, then rebuilds the page, also when it is already the
        /// current one (a finished scan re-renders the page it started on).
        /// </summary>
        void Navigate(string name)
        {
            currentPage = name; pageTitle.Text = name; UpdateNavStyles();
            switch (name)
            {
                case "Центр ПК": ShowOverview(); break;
                case "Драйверы": ShowUpdates(); break;
                case "Оборудование": ShowDevices(); break;
                case "Безопасность": ShowProtection(); break;
                case "Диагностика": ShowDiagnostics(); break;
                case "Обслуживание": ShowOptimization(); break;
                case "Game Boost": ShowGameBoost(); break;
                case "Игры": ShowGames(); break;
                case "Поддержка": ShowSupport(); break;
                case "История": ShowHistory(); break;
                case "Новости": ShowNews(); break;
                case "Аккаунт": ShowAccount(); break;
                case "Помощник": ShowAssistant(); break;
                case "Wi-Fi": ShowWifi(); break;
                case "Восстановление": ShowRepair(); break;
                case "Служба": ShowService(); break;
            }
            ModernUi713.Enter(contentHost);
        }

        /// <summary>
        /// Brushes only: the unread badge that UpdateNewsBadge writes into the news button's
        /// content stays.
        /// </summary>
        void UpdateNavStyles()
        {
            foreach (var item in navButtons)
            {
                bool selected = item.Key == currentPage;
                item.Value.Background = selected ? B(C("#2C2640")) : Brushes.Transparent;
                item.Value.Foreground = B(selected ? Text : Muted);
            }
        }

        // Network events arrive on a worker thread; the licence check runs on the dispatcher and
        // opens the connectivity window when the server cannot be reached.
        void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() => OnEntitlementCheckRequested(sender, e)));
        }

        void StopPremiumStatus() { serviceTimer.Stop(); }

        TextBlock Copy(string text, double size) { return T(text, size, Muted, FontWeights.Normal); }

        Border PremiumCard(UIElement child, string hex)
        {
            var card = Card(new Thickness(0, 0, 0, 14)); card.Background = B(C(hex)); card.Padding = new Thickness(22); card.Child = child;
            return card;
        }

        /// <summary>
        /// Replaces the current page with an empty scrolling page and returns its panel.
        /// </summary>
        StackPanel PremiumPage()
        {
            contentHost.Children.Clear();
            var scroll = Scroll(); var page = new StackPanel(); scroll.Content = page; contentHost.Children.Add(scroll);
            return page;
        }

        // Both hand the application to another window first, so the tray's Closing handler lets
        // this window close instead of hiding it. A window that refused to close (a driver install
        // or Game Boost running) has handed over already, so its later checks open no second window.
        void ShowActivationRequired(string message) { if (Application.Current.MainWindow == this) LicenseWindows713.Open(this, new LicenseRequiredWindow(message)); }

        void OpenConnectivityBlock(string reason) { if (Application.Current.MainWindow == this) LicenseWindows713.Open(this, new ConnectivityRequiredWindow(reason)); }
    }
}

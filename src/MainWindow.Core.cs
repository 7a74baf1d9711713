using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ElbeVioCore;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        // Scan state shared by the pages.
        ScanResult result;
        AdvancedSnapshot advanced;
        HonestHealth honestHealth;
        string currentPage = "Центр ПК";
        readonly List<Tuple<CheckBox, Finding>> findingChecks = new List<Tuple<CheckBox, Finding>>();
        string driversTab719 = "Updates";
        bool scanBusy713, driverInstallRunning;
        TextBlock scanStage713;
        ProgressBar scanProgress;
        List<Finding> pendingDriverInstall;
        OperationProgressWindow currentInstall713;

        // Licence check, service status and games timers.
        bool entitlementBusy;
        readonly DispatcherTimer entitlementTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        readonly DispatcherTimer serviceTimer = new DispatcherTimer();
        readonly DispatcherTimer gamesTimer715 = new DispatcherTimer();

        // Game Boost watcher and its telemetry.
        readonly DispatcherTimer gameWatcher713 = new DispatcherTimer();
        bool gameWatcherReady713, gameWatchBusy713;
        BoostProcess713 watchedGame713, telemetryGame715;
        DateTime telemetryAt715, telemetryReport715, boostStarted713;
        double telemetryCpu715 = -1;
        TextBlock boostTelemetry713;

        // Tray icon.
        System.Windows.Forms.NotifyIcon tray713;
        System.Drawing.Icon trayIcon713;
        bool trayClose713 = true, trayNotice713, exitRequested713;

        // Device commands, health, news, service and assistant.
        readonly HashSet<int> handledDeviceCommands = new HashSet<int>();
        bool healthBusy, newsBusy712;
        DateTime newsChecked712 = DateTime.MinValue;
        List<Dictionary<string, object>> newsPosts712 = new List<Dictionary<string, object>>();
        System.Windows.Forms.NotifyIcon newsIcon712;
        string newsClickUrl712, newsClickId712;
        Window newsToast712;
        Action newsToastAction712;
        string serviceState, serviceContact;
        TextBlock serviceLine, serviceLast;
        readonly List<Dictionary<string, string>> aiMessages = new List<Dictionary<string, string>>();

        // Layout.
        Grid contentHost;
        TextBlock pageTitle, statusText;
        Border statusDot;
        Button scanButton;
        readonly Dictionary<string, Button> navButtons = new Dictionary<string, Button>();
    }
}

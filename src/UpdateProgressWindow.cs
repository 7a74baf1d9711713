/*
 * Implements a mandatory-update window that downloads the new package, verifies it and hands over
 * to an elevated copy of it before the running app exits. A download starts from the start button,
 * the retry button, or on load when LicenseClient.UpdateAutoLaunch is set. Each path goes through
 * DownloadAsync, which a flag keeps from running twice at once. DownloadAsync writes to a ".part"
 * file under local application data and renames it once the download finishes. It then verifies
 * the package through ClientUpdater and starts the package with "--apply-update" and this
 * process's path, id and the target version. The window refuses to close until the user exits or
 * installation has begun.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;
using System.Management;

namespace GarsaTor
{
/// <summary>
/// All fields are touched only on the UI thread; download progress reaches them through
/// Dispatcher.BeginInvoke.
/// </summary>
public sealed class UpdateProgressWindow : Window
{
    private readonly ProgressBar progress;
    private readonly TextBlock status;
    private readonly TextBlock detail;
    private readonly TextBlock eta;
    private readonly Button retry;
    private readonly Button start;
    private readonly Button exit;
    private readonly Stopwatch watch = new Stopwatch();
    private string file;
    /// <summary>
    /// Set just before the helper is launched and cleared on any failure; it is exposed through
    /// UpdateStarted and also lets the window close.
    /// </summary>
    private bool installationStarted;
    /// <summary>
    /// Set only by the exit button, immediately before it calls Close.
    /// </summary>
    private bool canClose;
    /// <summary>
    /// Re-entry guard for DownloadAsync, reset in its finally block whatever the outcome.
    /// </summary>
    private bool downloading;
    private readonly bool mandatory;

    public bool UpdateStarted { get { return installationStarted; } }

    public UpdateProgressWindow(bool isMandatory)
    {
        mandatory = isMandatory;
        Title = "ElbeVio — обязательное обновление";
        this.Width = 740;
        this.Height = 560;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.Background = Brush("#080D18");
        this.Foreground = Brushes.White;
        this.FontFamily = new FontFamily("Segoe UI");
        // Cancels every close request, including the title-bar button, until canClose or
        // installationStarted is true.
        Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (!canClose && !installationStarted) e.Cancel = true; };

        var g = new Grid{Margin=new Thickness(42)};
        g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        g.RowDefinitions.Add(new RowDefinition());
        this.Content=g;
        var head=new StackPanel();
        head.Children.Add(new TextBlock{Text="ОБЯЗАТЕЛЬНАЯ ВЕРСИЯ",Foreground=Brush("#96DDBB"),FontSize=11,FontWeight=FontWeights.Bold});
        head.Children.Add(new TextBlock{Text="ElbeVio "+LicenseClient.LatestVersion,FontSize=34,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,7,0,8)});
        head.Children.Add(new TextBlock{Text="Установленная версия "+LicenseClient.AppVersion+" отличается от версии, опубликованной администратором. Для продолжения новая версия должна заменить старое приложение.",Foreground=Brush("#9AA9C3"),TextWrapping=TextWrapping.Wrap,LineHeight=20});
        g.Children.Add(head);
        var card=new Border{Background=Brush("#101A2A"),BorderBrush=Brush("#2B4162"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(18),Padding=new Thickness(24),Margin=new Thickness(0,24,0,0)};
        Grid.SetRow(card,1);g.Children.Add(card);
        var stack=new StackPanel();card.Child=stack;
        status=new TextBlock{Text="Новая версия готова к загрузке",FontSize=18,FontWeight=FontWeights.SemiBold};
        stack.Children.Add(status);
        detail=new TextBlock{Text=string.IsNullOrWhiteSpace(LicenseClient.UpdateNotes)?"Она будет скачана по ссылке из админки и автоматически установлена.":LicenseClient.UpdateNotes,Foreground=Brush("#91A2BE"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,15)};
        stack.Children.Add(detail);
        progress=new ProgressBar{Height=10,Minimum=0,Maximum=100,Foreground=Brush("#96DDBB")};
        stack.Children.Add(progress);
        eta=new TextBlock{Text="Старая версия будет удалена после успешного запуска новой.",Foreground=Brush("#8FA5C8"),Margin=new Thickness(0,11,0,0)};
        stack.Children.Add(eta);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,18,0,0)};
        start=new Button{Content="Скачать и установить",Height=44,MinWidth=210,Background=Brush("#9D7CE0"),Foreground=Brush("#FFFFFF"),BorderThickness=new Thickness(0),FontWeight=FontWeights.Bold};
        // The start button hides itself for good; after a failure only the retry button is
        // offered.
        start.Click+= async delegate { start.Visibility=Visibility.Collapsed; await DownloadAsync(); };
        actions.Children.Add(start);
        retry=new Button{Content="Повторить загрузку",Height=44,MinWidth=190,Background=Brush("#9D7CE0"),Foreground=Brushes.White,BorderThickness=new Thickness(0),Visibility=Visibility.Collapsed};
        retry.Click+= async delegate { retry.Visibility=Visibility.Collapsed; await DownloadAsync(); };
        actions.Children.Add(retry);
        exit=new Button{Content="Выйти",Height=44,MinWidth=100,Margin=new Thickness(10,0,0,0),Background=Brush("#202A3F"),Foreground=Brush("#AAB8CF"),BorderThickness=new Thickness(0)};
        // canClose must be set before Close, or the Closing handler above would cancel it; the
        // application is then shut down as well.
        exit.Click+= delegate { canClose=true; Close(); if(Application.Current!=null)Application.Current.Shutdown(); };
        actions.Children.Add(exit);
        stack.Children.Add(actions);
        this.Loaded+= async delegate
        {
            if(LicenseClient.UpdateAutoLaunch)
            {
                start.Visibility=Visibility.Collapsed;
                await DownloadAsync();
            }
        };
    }

    private async Task DownloadAsync()
    {
        // Checked before the downloading flag is set, so this early return changes no state and
        // offers retry instead.
        if (GameBoost713.Active) { status.Text = "Обновление отложено до завершения Game Boost"; retry.Visibility = Visibility.Visible; return; }
        if(downloading) return;
        downloading=true;start.IsEnabled=false;retry.IsEnabled=false;
        try
        {
            UpdateLog.Write("download.begin", "version=" + LicenseClient.LatestVersion + "; url=" + LicenseClient.UpdateUrl);
            // Both checks run before any file is created, so a bad URL or a short hash leaves
            // nothing on disk. A full SHA-256 is 64 hex characters.
            if (!UpdateTrust.IsDownloadUrl(LicenseClient.UpdateUrl)) throw new InvalidOperationException("Ссылка обновления должна использовать HTTPS.");
            if(LicenseClient.UpdateSha256.Length!=64)throw new InvalidOperationException("Сервер не передал полный SHA-256.");
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","Updates");
            Directory.CreateDirectory(folder);
            // The file name carries the version, so each version gets its own path. A leftover
            // finished file is deleted, and errors doing so are ignored, while the ".part" file is
            // left for the downloader.
            file=Path.Combine(folder,"ElbeVio-"+LicenseClient.LatestVersion+".exe");
            try{if(File.Exists(file))File.Delete(file);}catch{}
            string part=file+".part";
            status.Text="Скачивание с возобновлением";progress.Value=0;watch.Restart();
            await Task.Run(delegate {
                // The callback runs off the UI thread, which is why each update is marshalled
                // through the dispatcher. The download fills only 0–95 of the bar: 50 MB of 200 MB
                // gives 23.75. The values 96 and 100 are kept for verification and launch.
                ResumableDownloader.Download(LicenseClient.UpdateUrl, part, delegate(long received, long total, double speed) {
                    Dispatcher.BeginInvoke((Action)delegate {
                        progress.Value=total>0?Math.Min(95,received*95.0/total):0;
                        // Seconds left are the remaining bytes divided by the current speed. For
                        // example, 150 MB left at 5 MB/s gives 30 s, shown as 00:30; an hour or more
                        // is shown with its hours. The value is 0 when the speed or total is unknown.
                        double left=speed>0&&total>0?(total-received)/speed:0;
                        detail.Text=AdvancedFormat.Bytes(received)+" / "+(total>0?AdvancedFormat.Bytes(total):"неизвестно")+" · "+AdvancedFormat.Bytes((long)speed)+"/с";
                        eta.Text=left>0?"Осталось примерно: "+TimeSpan.FromSeconds(left).ToString(left>=3600?"h\\:mm\\:ss":"mm\\:ss"):"Проверяем соединение…";
                    });
                });
            });
            // File.Move throws if the target already exists, so any file that reappeared since the
            // earlier delete is removed first.
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
            watch.Stop();
            status.Text="Проверка целостности";detail.Text="Сверяем SHA-256 и политику издателя…";eta.Text="Файл ещё не запускался";progress.Value=96;
            // Runs on a worker thread; any exception it raises lands in the catch block, which
            // deletes the downloaded file.
            await Task.Run(delegate { ClientUpdater.VerifyDownloadedPackage(file); });
            progress.Value=100;status.Text="Проверено. Запускаем установку";detail.Text="Режим: "+LicenseClient.UpdateVerificationMode+" · версия "+LicenseClient.LatestVersion;eta.Text="ElbeVio автоматически откроется снова.";
            HistoryStore.Add("app_update", LicenseClient.LatestVersion, "verified:" + LicenseClient.UpdateVerificationMode);
            ClientTelemetry.Action("app_update","Обновление ElbeVio "+LicenseClient.LatestVersion,"completed",100,"Пакет проверен",0,new Dictionary<string,object>{{"sha256",LicenseClient.UpdateSha256},{"verification_mode",LicenseClient.UpdateVerificationMode}});
            await Task.Delay(700);
            // Set before launching so that the shutdown below is not cancelled by the Closing
            // handler. Exit is disabled so the user cannot interrupt the hand-over.
            installationStarted=true;
            exit.IsEnabled=false;
            var info = new ProcessStartInfo();
            info.FileName = file;
            // Produces arguments such as: --apply-update "C:\path\app.exe" 4120 "2.1.0". The path
            // and version are quoted so spaces survive.
            info.Arguments = "--apply-update \"" + Process.GetCurrentProcess().MainModule.FileName + "\" " + Process.GetCurrentProcess().Id + " \"" + LicenseClient.LatestVersion + "\"";
            info.Verb = "runas"; // request administrator rights
            // The "runas" verb only takes effect with shell execution. If the user declines the
            // elevation prompt, Process.Start throws and the catch block handles it.
            info.UseShellExecute = true;
            var helper=Process.Start(info);
            if(helper == null) throw new InvalidOperationException("Windows не запустила модуль замены приложения.");
            UpdateLog.Write("download.helper_started", "pid=" + helper.Id);
            // The window is hidden and the whole application shut down once the helper has
            // started.
            Hide();
            Application.Current.Shutdown();
        }
        catch(Exception ex)
        {
            // Restores the closing restriction so a failed update cannot be dismissed except
            // through exit.
            installationStarted = false;
            UpdateLog.Write("download.failed", ex.ToString());
            // file may be null if the failure happened before a path was chosen. Otherwise the
            // finished package, verified or not, is removed so it is never reused.
            try { if (!string.IsNullOrWhiteSpace(file) && File.Exists(file)) File.Delete(file); } catch { }
            status.Text="Обновление не установлено";
            detail.Text=ex.Message;
            // Shows the path of the update log so the recorded exception details can be found.
            eta.Text="Старая версия остаётся заблокированной. Повторите загрузку или выйдите. Журнал: " + UpdateLog.PathValue;
            progress.Value=0;
            retry.Visibility=Visibility.Visible;
            exit.IsEnabled=true;
            ClientTelemetry.Action("app_update","Обновление ElbeVio","failed",0,"Ошибка",0,new Dictionary<string,object>{{"error",ex.Message},{"error_type",ex.GetType().Name},{"version",LicenseClient.LatestVersion}});
        }
        finally
        {
            // Runs on success and failure alike, so the start and retry buttons are always
            // re-enabled and downloading is cleared.
            downloading=false;start.IsEnabled=true;retry.IsEnabled=true;
        }
    }
    private static SolidColorBrush Brush(string value)
    {
        // Expects colour strings in "#RRGGBB" form; an unparsable string makes ConvertFromString
        // throw.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    }
}

}

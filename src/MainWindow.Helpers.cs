/*
 * Builds the styled pieces of the main window and the helpers behind them. The small factories
 * (`Card`, `T`, `B`, `C` and the button builders) are combined into finding rows, alerts, stat
 * cards and component cards. Finding rows register their checkboxes in the shared `findingChecks`
 * list so that a per-row Install button can change the selection before calling `InstallSelected`.
 * Other helpers match hardware IDs and parse Windows Update outcome lines, relaunch the executable
 * elevated, write the activity log, and run a 5-second timer that samples a running game's memory
 * and CPU into `GameBoost713.Engine.Metrics`.
 */
namespace GarsaTor {
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms=System.Windows.Forms;
using Drawing=System.Drawing;
public sealed partial class MainWindow:Window{
 /// <summary>
 /// Stacks an upper-cased small bold label above a wrapped value and places it at cell (col,row),
 /// so the caller's grid must already define that row and column.
 /// </summary>
 void AddInfo(Grid g,string label,string value,int col,int row){var s=new StackPanel{Margin=new Thickness(8,10,18,12)};s.Children.Add(T(label.ToUpperInvariant(),10,Muted,FontWeights.Bold));s.Children.Add(new TextBlock{Text=value,Foreground=B(Text),FontSize=14,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,7,0,0),TextWrapping=TextWrapping.Wrap});Grid.SetColumn(s,col);Grid.SetRow(s,row);g.Children.Add(s);}
 /// <summary>
 /// `requested` keeps the caller's wish while `selectable` also needs
 /// `DriverPermits713.Confirmed(f)`. This gives three outcomes: a live checkbox, a disabled
 /// checkbox with a tooltip giving the reason, or, when no selection was asked for, a severity dot
 /// that is red for "Критическое" and amber otherwise.
 /// </summary>
 Border FindingRow(Finding f,bool selectable){var requested=selectable;selectable=selectable&&DriverPermits713.Confirmed(f);Border b=Card(new Thickness(0,0,0,11));b.Padding=new Thickness(18,16,18,16);b.BorderBrush=B(C("#304968"));
  Grid g=new Grid();g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  // Each toggle writes straight into `f.Selected`, and the (checkbox, finding) pair is added to
  // `findingChecks` so the row's Install button can reach every registered checkbox.
  CheckBox cb=null;if(selectable){cb=new CheckBox{Content="ВЫБРАТЬ",IsChecked=f.Selected,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,18,0),Foreground=B(Text),FontSize=11,FontWeight=FontWeights.Bold,Cursor=Cursors.Hand,Padding=new Thickness(5)};cb.Checked+=(_,__)=>f.Selected=true;cb.Unchecked+=(_,__)=>f.Selected=false;findingChecks.Add(Tuple.Create(cb,f));g.Children.Add(cb);}else if(requested){g.Children.Add(new CheckBox{IsEnabled=false,ToolTip=f.Kind=="BIOS"?"BIOS устанавливается отдельно":"Это справочная страница без проверенного установочного пакета",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,15,0)});}else g.Children.Add(new System.Windows.Shapes.Ellipse{Width=10,Height=10,Fill=B(f.Severity=="Критическое"?Red:Amber),Margin=new Thickness(2,0,16,0),VerticalAlignment=VerticalAlignment.Center});
  // A blank `PublicId` is shown as "DRV-PENDING". The click-to-toggle handler is attached only
  // when selectable, because `cb` is null otherwise.
  var info=new StackPanel();info.Children.Add(T(f.Title,14,Text,FontWeights.SemiBold));info.Children.Add(new TextBlock{Text=(string.IsNullOrWhiteSpace(f.PublicId)?"DRV-PENDING":f.PublicId)+"  •  "+f.Subtitle+"  •  "+f.Source+"  •  АВТО: "+f.AutomationMode,Foreground=B(Cyan),FontSize=11,Margin=new Thickness(0,5,0,0),TextWrapping=TextWrapping.Wrap});if(selectable){info.Cursor=Cursors.Hand;info.ToolTip="Нажмите, чтобы выбрать или отменить выбор";info.MouseLeftButtonUp+=(_,__)=>cb.IsChecked=!(cb.IsChecked==true);}Grid.SetColumn(info,1);g.Children.Add(info);
  // The tag shows `Version`, or `Severity` when no version is known. Install unchecks every
  // registered checkbox, which clears their findings' `Selected` through the Unchecked handlers,
  // then checks this row and calls `InstallSelected` with this button as sender.
  var tag=new Border{Background=B(C("#252D49")),CornerRadius=new CornerRadius(10),Padding=new Thickness(12,7,12,7),VerticalAlignment=VerticalAlignment.Center};tag.Child=T(string.IsNullOrWhiteSpace(f.Version)?f.Severity:f.Version,11,Cyan,FontWeights.Bold);Grid.SetColumn(tag,2);g.Children.Add(tag);if(selectable){var install=SecondaryButton("Установить",Green);install.Margin=new Thickness(12,0,0,0);install.MinWidth=112;install.Click+=(_,__)=>{foreach(var item in findingChecks)item.Item1.IsChecked=false;cb.IsChecked=true;InstallSelected(install,new RoutedEventArgs());};Grid.SetColumn(install,3);g.Children.Add(install);}b.Child=g;return b;}

 private void DriverNotice(string title,string message)
 {
  // The refusal is written to the journal under "drivers.preflight"/"denied" before it is shown,
  // so it is kept even if the toast is missed.
  Journal714.Record("drivers.preflight","denied",title+" · "+message,null);Toast(title,message);
 }

 /// <summary>
 /// Maps a Windows Update item to a driver finding that starts selected. `IsOptional` picks both
 /// the subtitle wording and the severity label.
 /// </summary>
 static Finding FindingFromWindowsUpdate(WindowsUpdateItem item){return new Finding{Title=item.Title,Subtitle=(item.IsOptional?"Необязательный":"Рекомендуемый")+" официальный драйвер Microsoft",Version=item.Version,AvailableDate=item.Date,DriverProvider=item.Manufacturer,DriverClass=item.DriverClass,Source="Windows Update",Severity=item.IsOptional?"Необязательно":"Рекомендуется",Kind="Driver",HardwareId=item.HardwareId,UpdateIdentity=item.UpdateId,InstallType="windows_update",AutomationMode="windows_update",Selected=true};}
 static bool HardwareMatches(string a,string b)
 {
  // Either side blank never matches. Otherwise an exact case-insensitive match wins, then the
  // families are compared: for example "PCI\VEN_1AB2&DEV_0003&REV_01" and
  // "pci\ven_1ab2&dev_0003&SUBSYS_00000000" both reduce to "PCI\VEN_1AB2&DEV_0003" and match.
  if(string.IsNullOrWhiteSpace(a)||string.IsNullOrWhiteSpace(b))return false;if(string.Equals(a,b,StringComparison.OrdinalIgnoreCase))return true;return string.Equals(HardwareFamily(a),HardwareFamily(b),StringComparison.OrdinalIgnoreCase);
 }

 static string HardwareFamily(string value)
 {
  // The input is trimmed and upper-cased, then cut to its bus prefix (PCI vendor/device, USB
  // VID/PID, HDAUDIO function plus vendor/device, or ACPI with 3 to 12 alphanumerics). An ID of
  // any other shape is returned whole, so it only matches an identical ID.
  string item=(value??"").Trim().ToUpperInvariant();var match=Regex.Match(item,@"^(PCI\\VEN_[A-F0-9]{4}&DEV_[A-F0-9]{4}|USB\\VID_[A-F0-9]{4}&PID_[A-F0-9]{4}|HDAUDIO\\FUNC_[^&]+&VEN_[A-F0-9]{4}&DEV_[A-F0-9]{4}|ACPI\\[A-Z0-9]{3,12})");if(!match.Success)return item;return match.Groups[1].Value;
 }

 static List<WindowsUpdateOutcome> ParseWindowsOutcomes(IEnumerable<string> lines)
 {
  // Each line needs at least four '|' fields: base64 UTF-8 update id, base64 title, result code
  // and HRESULT; extra fields are ignored. A code that fails to parse, such as an HRESULT written
  // unsigned above 2147483647, becomes 0. Bad base64 throws and drops only that line, and null
  // input gives an empty list.
  var result=new List<WindowsUpdateOutcome>();foreach(string line in lines??Enumerable.Empty<string>()){try{var p=line.Split(new[] {'|'});if(p.Length<4)continue;int code,hr;int.TryParse(p[2],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out code);int.TryParse(p[3],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out hr);result.Add(new WindowsUpdateOutcome(){UpdateId=Encoding.UTF8.GetString(Convert.FromBase64String(p[0])),Title=Encoding.UTF8.GetString(Convert.FromBase64String(p[1])),ResultCode=code,HResult=hr});}catch{}}return result;
 }

 /// <summary>
 /// A missing log is first created by writing an entry, so Notepad opens an existing file instead
 /// of asking to create one.
 /// </summary>
 void OpenLog(){string path=LogPath();if(!File.Exists(path))Log("Журнал создан");Process.Start("notepad.exe",path);}
 static void ElevateSelf(string arguments)
 {
  // The "runas" verb needs `UseShellExecute` to raise the UAC prompt. This variant returns at once
  // without waiting for the elevated copy.
  Process.Start(new ProcessStartInfo(){FileName=Assembly.GetExecutingAssembly().Location,Arguments=arguments,Verb="runas",UseShellExecute=true});
 }

 internal static void ElevateSelfWait(string arguments)
 {
  // A declined UAC prompt makes `Process.Start` throw here, before the try block.
  var process=Process.Start(new ProcessStartInfo(){FileName=Assembly.GetExecutingAssembly().Location,Arguments=arguments,Verb="runas",UseShellExecute=true});
  // Blocks until the elevated copy exits. A non-zero exit code becomes an exception that quotes
  // the last "worker.failed" line of `UpdateLog`, or an empty reason if the log can't be read.
  try{if(process==null)throw new InvalidOperationException("Не удалось запустить системную операцию.");process.WaitForExit();if(process.ExitCode!=0){string reason="";try{reason=File.ReadLines(UpdateLog.PathValue).Where(x=>x.Contains("worker.failed")).LastOrDefault()??"";}catch{}throw new InvalidOperationException("Системная операция завершилась с кодом "+process.ExitCode+". "+reason+". Журнал: "+UpdateLog.PathValue);}}finally{if(process!=null)process.Dispose();}
 }

 /// <summary>
 /// The callback runs on every button click, and the button sits in an auto-width right column
 /// beside the text.
 /// </summary>
 private Border ActionCard(string title,string desc,string action,Color color,Action callback){Border b=Card(new Thickness(0,0,0,12));b.Padding=new Thickness(20);Grid g=new Grid();g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});var t=new StackPanel();t.Children.Add(T(title,15,Text,FontWeights.SemiBold));t.Children.Add(new TextBlock{Text=desc,Foreground=B(Muted),FontSize=12,Margin=new Thickness(0,6,0,0)});g.Children.Add(t);var btn=SecondaryButton(action,color);btn.Click+=(_,__)=>callback();Grid.SetColumn(btn,1);g.Children.Add(btn);b.Child=g;return b;}
 /// <summary>
 /// The border reuses the accent colour at alpha 90 of 255. A 5-pixel strip in full colour marks
 /// the left edge.
 /// </summary>
 private Border SimpleAlert(string title,string desc,Color color){Border b=Card(new Thickness(0,0,0,11));b.Padding=new Thickness(18);b.BorderBrush=B(Color.FromArgb(90,color.R,color.G,color.B));Grid g=new Grid();g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(5)});g.ColumnDefinitions.Add(new ColumnDefinition());g.Children.Add(new Border{Background=B(color),CornerRadius=new CornerRadius(3),Margin=new Thickness(0,0,0,0)});var st=new StackPanel{Margin=new Thickness(16,0,0,0)};st.Children.Add(T(title,14,Text,FontWeights.SemiBold));st.Children.Add(new TextBlock{Text=desc,Foreground=B(Muted),FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0),LineHeight=18});Grid.SetColumn(st,1);g.Children.Add(st);b.Child=g;return b;}
 private UIElement SectionTitle(string title,string subtitle){var p=new StackPanel{Margin=new Thickness(2,5,0,14)};p.Children.Add(T(title,18,Text,FontWeights.SemiBold));p.Children.Add(T(subtitle,11,Muted,FontWeights.Normal));return p;}
 /// <summary>
 /// Outer margins are dropped on column 0's left and column 2's right, with 7 on the inner sides,
 /// which fits a three-column row with even 14-unit gaps.
 /// </summary>
 private Border StatCard(string label,string value,Color color,string sub,int column){Border b=Card(new Thickness(column==0?0:7,0,column==2?0:7,0));b.Padding=new Thickness(21,19,21,18);var s=new StackPanel();s.Children.Add(T(label,10,Muted,FontWeights.Bold));s.Children.Add(T(value,28,color,FontWeights.Bold));s.Children.Add(T(sub,11,Muted,FontWeights.Normal));b.Child=s;Grid.SetColumn(b,column);return b;}
 private Border Empty(string text){Border b=Card(new Thickness(0));b.Padding=new Thickness(24);b.Child=new TextBlock{Text=text,Foreground=B(Muted),FontSize=13,HorizontalAlignment=HorizontalAlignment.Center,TextWrapping=TextWrapping.Wrap};return b;}
 void Toast(string title,string message){NotificationCenter.Show(title,message);}
 /// <summary>
 /// Shared rounded panel that the card builders above start from.
 /// </summary>
 static Border Card(Thickness margin){return new Border{Background=B(Panel),BorderBrush=B(C("#25304A")),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Margin=margin};}
 static ScrollViewer Scroll(){return new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};}
 static TextBlock T(string text,double size,Color color,FontWeight weight){return T(text,size,color,weight,HorizontalAlignment.Left);}
 static TextBlock T(string text,double size,Color color,FontWeight weight,HorizontalAlignment align){return new TextBlock{Text=text,FontSize=size,Foreground=B(color),FontWeight=weight,HorizontalAlignment=align,TextWrapping=TextWrapping.Wrap};}
 static Button PrimaryButton(string text){return new Button{Content=text,Height=40,MinWidth=124,Padding=new Thickness(18,0,18,0),Background=new LinearGradientBrush(Accent,C("#5D8BFF"),0),Foreground=Brushes.White,BorderThickness=new Thickness(0),FontWeight=FontWeights.SemiBold,Cursor=Cursors.Hand};}
 static Button SecondaryButton(string text,Color color){return new Button{Content=text,Height=36,MinWidth=100,Padding=new Thickness(16,0,16,0),Background=B(C("#202A45")),BorderBrush=B(color),BorderThickness=new Thickness(1),Foreground=B(color),FontWeight=FontWeights.SemiBold,Cursor=Cursors.Hand};}
 /// <summary>
 /// A new brush is made on each call, so brushes are never shared between elements.
 /// </summary>
 static Brush B(Color c){return new SolidColorBrush(c);}
 /// <summary>
 /// Parses "#RRGGBB"-style strings; an unparsable string throws.
 /// </summary>
 static Color C(string hex){return (Color)ColorConverter.ConvertFromString(hex);}
 static string LogPath(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","activity.log");}
 /// <summary>
 /// Entries go to LocalApplicationData\GarsaTor\activity.log with a local timestamp. Any failure is
 /// swallowed, so logging never stops the caller.
 /// </summary>
 static void Log(string text){try{string path=LogPath();Directory.CreateDirectory(Path.GetDirectoryName(path));File.AppendAllText(path,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"  "+text+Environment.NewLine,Encoding.UTF8);}catch{}}

 public static bool SameGame(BoostProcess713 game)
 {
  // Start-time ticks guard against a reused process ID. A vanished process (ArgumentException) or
  // an exited one (InvalidOperationException) gives false, while any other error, such as denied
  // access to `StartTime`, is treated as the game still running.
  if(game==null)return false;try{using(Process p=Process.GetProcessById(game.Id)){return !p.HasExited&&p.StartTime.ToUniversalTime().Ticks==game.Started;}}catch(ArgumentException){return false;}catch(InvalidOperationException){return false;}catch{return true;}
 }

 void WatchGame(BoostProcess713 game,bool autoStop)
 {
  // When autoStop is false, no game is watched for auto-restore, but telemetry still targets it.
  // Setting telemetryCpu to -1 marks that no CPU baseline exists yet, so the first measurement
  // only records one.
  watchedGame=autoStop?game:null;telemetryGame=game;telemetryAt=DateTime.UtcNow;telemetryReport=DateTime.UtcNow;telemetryCpu=-1;boostStarted=DateTime.Now;
  // The Tick handler, GameWatch, is attached only once because gameWatcherReady guards it;
  // later calls only swap the watched game and restart the timer, so events never pile up across
  // sessions.
  if(!gameWatcherReady){gameWatcherReady=true;gameWatcher.Interval=TimeSpan.FromSeconds(5);gameWatcher.Tick+=GameWatch;}
  // Restarting also resets the 5-second interval countdown.
  gameWatcher.Start();
 }

 void MeasureGame()
 {
  // Stops quietly once the game is gone or its PID has been reused. Working sets are whole
  // megabytes, for example 1610612736 bytes / 1048576 = 1536.
  if(telemetryGame==null||!SameGame(telemetryGame))return;try{using(Process p=Process.GetProcessById(telemetryGame.Id)){double cpuMs=p.TotalProcessorTime.TotalMilliseconds;DateTime now=DateTime.UtcNow;double elapsed=(now-telemetryAt).TotalMilliseconds;long mb=p.WorkingSet64/1048576;using(Process self=Process.GetCurrentProcess())GameBoost713.Engine.Metrics["pulse_memory_mb"]=self.WorkingSet64/1048576;GameBoost713.Engine.Metrics["game_memory_mb"]=mb;GameBoost713.Engine.Metrics["duration_seconds"]=(DateTime.Now-boostStarted).TotalSeconds;
  // The CPU delta is spread over elapsed wall time and all cores, and the first sample is skipped.
  // For example, 2000 ms of CPU over 5000 ms on 4 cores gives 2000/5000/4*100 = 10.0%, clamped to
  // 0–100.
  if(telemetryCpu>=0&&elapsed>0){double cpuPercent=Math.Min(100,Math.Max(0,(cpuMs-telemetryCpu)/elapsed/Environment.ProcessorCount*100));GameBoost713.Engine.Metrics["game_cpu_percent"]=Math.Round(cpuPercent,1);if(boostTelemetry!=null)boostTelemetry.Text+= " · игра: "+mb+" МБ RAM · CPU "+cpuPercent.ToString("0.0")+"% от всего ПК";}
   // The baseline moves forward on each successful sample. A copy of the metrics is journaled at
   // most once per 60 seconds so later updates don't change the recorded snapshot.
   telemetryCpu=cpuMs;telemetryAt=now;if((now-telemetryReport).TotalSeconds>=60){telemetryReport=now;Journal714.Record("game.metrics","running","Измерения игрового сеанса: "+telemetryGame.Name,new Dictionary<string,object>(GameBoost713.Engine.Metrics));}}}catch(Exception failure){UpdateLog.Write("game.metrics",failure.Message);}
 }

 void StopGameWatcher()
 {
  // Only auto-restore watching is cleared; `telemetryGame` is left as it is, but with the timer
  // stopped no further measurements are scheduled here.
  gameWatcher.Stop();watchedGame=null;
 }

 void ShowComponents(StackPanel body)
 {
  body.Children.Add(Copy("Установка выполняется здесь: менеджер пакетов Windows скачивает пакет, проверяет его хеш и запускает тихую установку. После неё ElbeVio проверяет результат. Это игровые компоненты, не драйверы.",13));
  var selected=new List<Tuple<CheckBox,Component720>>();var installAll=PrimaryButton("Установить / обновить выбранные");body.Children.Add(installAll);
  // Each catalog component gets a checkbox added to `selected` and a line showing what
  // `ComponentInstall720.Read` found. Its own button installs only that component, with wording
  // that depends on whether anything was found.
  foreach(var component in ComponentInstall720.Catalog()){var card=new StackPanel();var check=new CheckBox{Content=component.Name,Foreground=B(Text),FontSize=17,Margin=new Thickness(0,0,0,8)};selected.Add(Tuple.Create(check,component));card.Children.Add(check);var existing=ComponentInstall720.Read(component);card.Children.Add(Copy(existing.Length>0?"Установлено: "+string.Join("; ",existing):"Наличие не подтверждено. Устанавливайте, если требуется игре.",13));var one=PrimaryButton(existing.Length>0?"Проверить обновление и установить":"Установить");one.Click+= async (_,__)=>{await InstallComponents(one,new[]{component});};card.Children.Add(one);body.Children.Add(PremiumCard(card,"#1C1C25"));}
  // The checked set is read lazily at click time, so checkbox changes after the page is built are
  // included; with nothing checked, an empty sequence is passed.
  installAll.Click+= async (_,__)=>{await InstallComponents(installAll,selected.Where(x=>x.Item1.IsChecked==true).Select(x=>x.Item2));};
 }
}
}

/*
 * Holds a preferences dialog that posts update rules to the account API, and a set of local repair
 * actions that a worker entry point runs and records in a result file. The dialog reads its
 * controls on the UI thread, sends them from a background task, then logs the outcome to history
 * and telemetry. The repair side maps a fixed action name to one operation, and the worker checks
 * that its output path is a new .txt file directly inside the per-user results folder before
 * running it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;
using System.Security;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace GarsaTor {
/// <summary>
/// Builds its whole layout in code; the defaults are daily notifications, WHQL-only on, automatic
/// downloads off and 19:00.
/// </summary>
public sealed class PreferencesWindow:Window{
 private readonly ComboBox frequency=new ComboBox(), hour=new ComboBox(); private readonly CheckBox automatic=new CheckBox(), whql=new CheckBox(); private readonly TextBlock status=new TextBlock();
 public PreferencesWindow(){Title="ElbeVio — правила обновлений";Width=560;Height=500;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
  Background=Brush("#101116");Foreground=Brushes.White;FontFamily=new FontFamily("Segoe UI");
  var p=new StackPanel{Margin=new Thickness(34)};Content=p;
  p.Children.Add(new TextBlock{Text="Правила обновлений",FontSize=27,FontWeight=FontWeights.SemiBold});
  p.Children.Add(new TextBlock{Text="Настройки сохраняются для этого компьютера и синхронизируются с аккаунтом.",Foreground=Brush("#9D9BAE"),Margin=new Thickness(0,7,0,22),TextWrapping=TextWrapping.Wrap});
  p.Children.Add(Label("Частота уведомлений"));foreach(var v in new[]{"immediate","daily","weekly","never"})frequency.Items.Add(v);frequency.SelectedIndex=1;frequency.Height=38;p.Children.Add(frequency);
  automatic.Content="Автоматически загружать проверенные обновления";automatic.Margin=new Thickness(0,18,0,10);p.Children.Add(automatic);whql.Content="Показывать только WHQL-сертифицированные драйверы";whql.IsChecked=true;whql.Margin=new Thickness(0,0,0,18);p.Children.Add(whql);
  p.Children.Add(Label("Час обслуживания"));for(var i=0;i<24;i++)hour.Items.Add(i.ToString("00")+":00");hour.SelectedIndex=19;hour.Height=38;p.Children.Add(hour);
  var save=new Button{Content="Сохранить правила",Height=44,Margin=new Thickness(0,22,0,10),Background=Brush("#B7A0F4"),Foreground=Brushes.White,BorderThickness=new Thickness(0),FontWeight=FontWeights.Bold};save.Click+=Save;p.Children.Add(save);status.Foreground=Brush("#FFB84D");p.Children.Add(status);
 }
 /// <summary>
 /// The button stays disabled until the request fails, so a second click cannot start a parallel
 /// save.
 /// </summary>
 private async void Save(object sender,RoutedEventArgs e){
  var button=(Button)sender;button.IsEnabled=false;
  // Control values are copied here because the background task below must not touch WPF controls.
  var selectedFrequency=Convert.ToString(frequency.SelectedItem);
  var selectedAutomatic=automatic.IsChecked==true;
  var selectedWhql=whql.IsChecked==true;
  // The index equals the hour because the list holds 00:00 to 23:00 in order, so index 19 is
  // 19:00.
  var selectedHour=hour.SelectedIndex;
  var data=new System.Collections.Generic.Dictionary<string,object>{{"frequency",selectedFrequency},{"automatic_downloads",selectedAutomatic},{"whql_only",selectedWhql},{"maintenance_hour",selectedHour}};
  var action=ClientTelemetry.Action("preferences.update","Изменение правил обновлений","created",0,"Сохранение",10,data);
  try{
   // The maintenance day is always sent as 0; only the hour comes from the dialog.
   await System.Threading.Tasks.Task.Run(()=>LicenseClient.ApiPost("/preferences",new System.Collections.Generic.Dictionary<string,object>{
    {"device_hash",LicenseClient.DeviceHash()},
    {"notification_frequency",selectedFrequency},
    {"automatic_downloads",selectedAutomatic},
    {"whql_only",selectedWhql},
    {"maintenance_day",0},
    {"maintenance_hour",selectedHour}
   }));
   HistoryStore.Add("preferences",action+" · update policy","saved");
   ClientTelemetry.ActionUpdate(action,"preferences.update","Изменение правил обновлений","completed",100,"Сохранено",0,data,"");
   Close();
  }catch(Exception ex){ClientTelemetry.ActionUpdate(action,"preferences.update","Изменение правил обновлений","failed",100,"Ошибка",0,null,ex.Message);status.Text=ex.Message;button.IsEnabled=true;}
 }
 private static TextBlock Label(string text)=>new TextBlock{Text=text,Foreground=Brush("#9D9BAE"),Margin=new Thickness(0,10,0,6)};private static SolidColorBrush Brush(string value)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));}

public static class Repairs713{
 public static void Authorize715(string feature){GameBoost713.RequireFeature(feature);}
 public static string ResultFolder(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","RepairResults");}
 public static string Run(string action){
  // Wi-Fi tuning is refused unless at least one 802.11 adapter exists, while restore skips this
  // check.
  if(action=="wifi_performance"){if(!NetworkInterface.GetAllNetworkInterfaces().Any(x=>x.NetworkInterfaceType==NetworkInterfaceType.Wireless80211))throw new InvalidOperationException("Wi-Fi-адаптер не найден.");return Wifi713.Engine().Enable();}
  if(action=="wifi_restore")return Wifi713.Engine().Restore();
  if(action=="dns"){WindowsBoost713.RunSystem("ipconfig.exe","/flushdns");return"Кэш DNS очищен. Проверьте подключение повторно. Это не меняет Wi-Fi, IP-адрес или VPN.";}
  if(action=="winsock"){WindowsBoost713.RunSystem("netsh.exe","winsock reset");return"Каталог Winsock сброшен. Сохраните работу и перезагрузите Windows. VPN может потребовать повторного подключения.";}
  // Stops Audiosrv if it is not already stopped, starts AudioEndpointBuilder if it is stopped,
  // then starts Audiosrv, waiting up to 15 s at each step; a step that times out throws.
  if(action=="audio"){using(var audio=new ServiceController("Audiosrv"))using(var builder=new ServiceController("AudioEndpointBuilder")){audio.Refresh();builder.Refresh();
   if(audio.Status!=ServiceControllerStatus.Stopped){if(!audio.CanStop)throw new InvalidOperationException("Windows не разрешила остановить службу звука.");audio.Stop();audio.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(15));}
   builder.Refresh();if(builder.Status==ServiceControllerStatus.Stopped){builder.Start();builder.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(15));}
   audio.Start();audio.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(15));audio.Refresh();builder.Refresh();
   // Both services are read again and must be running, otherwise the repair is reported as failed.
   if(audio.Status!=ServiceControllerStatus.Running||builder.Status!=ServiceControllerStatus.Running)throw new InvalidOperationException("Не обе службы звука работают.");
   return"Службы звука работают. Включите звук и проверьте правильность устройства вывода. Состояние служб само по себе не подтверждает слышимость.";
  }}
  // Any other action name, including null, ends here.
  throw new InvalidOperationException("Неизвестная операция восстановления.");
 }
 public static void Worker(string action,string resultFile){
  // Accepts no arbitrary path or command. It writes only one new .txt file
  // directly inside the per-user result folder.
  var folder=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","RepairResults"))+Path.DirectorySeparatorChar;
  var full=Path.GetFullPath(resultFile);
  // The trailing separator on folder stops a sibling such as RepairResults2 from matching the
  // prefix, and the directory check rejects subfolders such as RepairResults\sub\a.txt. The
  // extension check is case-sensitive, so .TXT fails.
  if(!full.StartsWith(folder,StringComparison.OrdinalIgnoreCase)||Path.GetDirectoryName(full).TrimEnd(Path.DirectorySeparatorChar)!=folder.TrimEnd(Path.DirectorySeparatorChar)||Path.GetExtension(full)!=".txt")throw new InvalidOperationException("Некорректный путь результата.");
  // A folder that is a reparse point, or a file that already exists, is refused; GetAttributes
  // throws if the folder does not exist.
  if((File.GetAttributes(folder.TrimEnd(Path.DirectorySeparatorChar))&FileAttributes.ReparsePoint)!=0||File.Exists(full))throw new InvalidOperationException("Небезопасный путь результата.");
  // A failed action still produces a file, starting with ERROR, and sets exit code 1; a success
  // starts with OK.
  string output;try{output="OK\n"+Run(action);}catch(Exception e){output="ERROR\n"+e.Message;Environment.ExitCode=1;}
  // CreateNew fails if the file appeared after the earlier existence check.
  using(var file=new FileStream(full,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var writer=new StreamWriter(file))writer.Write(output);}
 /// <summary>
 /// Lists each non-loopback adapter as "name: status", one per line.
 /// </summary>
 public static string NetworkStatus(){var adapters=NetworkInterface.GetAllNetworkInterfaces().Where(x=>x.NetworkInterfaceType!=NetworkInterfaceType.Loopback).Select(x=>x.Name+": "+x.OperationalStatus).ToArray();return adapters.Length==0?"Сетевые адаптеры не обнаружены.":string.Join("\n",adapters);}
}
}

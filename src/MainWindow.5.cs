using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using Microsoft.Win32;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using System.Collections;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
namespace GarsaTor { public sealed partial class MainWindow : Window {
 void AddProfiles715(System.Windows.Controls.StackPanel body){var panel=new System.Windows.Controls.StackPanel();panel.Children.Add(T("Мои игровые профили",22,Text,System.Windows.FontWeights.SemiBold));
 panel.Children.Add(Copy("Для известных игр и добавленных EXE журнал сохраняет запуск, завершение, название и путь в админке. Работает, пока ElbeVio открыт или в трее. Нажатие «Запустить» открывает выбранный файл. Автопрофиль применяется только после его отдельного включения.",13));
 var add=SecondaryButton("Добавить игру · выбрать EXE",Accent);add.Margin=new System.Windows.Thickness(0,12,0,10);panel.Children.Add(add);
 // A new profile gets its defaults from the preset: priority is raised unless the preset is
 // "quality", and the power plan is switched unless it is "balanced". The view is then rebuilt so
 // the new card shows up.
 add.Click+= (_,__)=>{var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Игра (*.exe)|*.exe",CheckFileExists=true,Title="Выберите основной EXE игры, а не лаунчер"};if(dialog.ShowDialog(this)==true){var profile=new GameProfile715{Path=dialog.FileName,Name=System.IO.Path.GetFileNameWithoutExtension(dialog.FileName),Preset=Games715.Preset(System.IO.Path.GetFileNameWithoutExtension(dialog.FileName))};profile.Priority=profile.Preset!="quality";profile.Power=profile.Preset!="balanced";Games715.Save(profile);ShowGameBoost713();}};
 // The loop variable is copied into profile so that each card's handlers capture their own
 // profile.
 foreach(var stored in Games715.Load()){var profile=stored;var row=new System.Windows.Controls.StackPanel();row.Children.Add(T(profile.Name,17,Text,System.Windows.FontWeights.SemiBold));row.Children.Add(Copy(profile.Path,11));
  var modes=new System.Windows.Controls.ComboBox{ItemsSource=new[]{"Сбалансированный","Соревновательный","Тяжёлая графика"},SelectedIndex=profile.Preset=="competitive"?1:profile.Preset=="quality"?2:0,Margin=new System.Windows.Thickness(0,10,0,6)};row.Children.Add(modes);
  var advice=Copy(Games715.Advice(profile.Preset),12);row.Children.Add(advice);
  var boostMode=new System.Windows.Controls.ComboBox{ItemsSource=new[]{"Safe","Balanced","Maximum Performance"},SelectedIndex=profile.BoostProfile=="maximum"?2:profile.BoostProfile=="balanced"?1:0,Margin=new System.Windows.Thickness(0,8,0,8)};row.Children.Add(boostMode);
  var backgroundChoices=new System.Windows.Controls.TextBox{Text=string.Join(", ",profile.CloseApps??new string[0]),ToolTip="Имена разрешённых фоновых приложений через запятую: chrome, msedge, firefox, Spotify",Margin=new System.Windows.Thickness(0,6,0,6)};row.Children.Add(Copy("Снизить приоритет выбранных приложений в Balanced/Maximum:",13));row.Children.Add(backgroundChoices);
  // Changing the mode only pre-fills the checkboxes and the advice text. Index 0 is balanced, 1
  // competitive and 2 quality, the same order the save handler maps back to preset strings, so
  // both mappings have to change together.
  var power=new System.Windows.Controls.CheckBox{Content="Производительная схема при питании от сети",IsChecked=profile.Power,Margin=new System.Windows.Thickness(0,10,0,6)};row.Children.Add(power);var priority=new System.Windows.Controls.CheckBox{Content="Повышать приоритет игры до AboveNormal",IsChecked=profile.Priority};row.Children.Add(priority);var automatic=new System.Windows.Controls.CheckBox{Content="Включать Boost автоматически при обнаружении этой игры",IsChecked=profile.Auto,Margin=new System.Windows.Thickness(0,8,0,6)};row.Children.Add(automatic);var restore=new System.Windows.Controls.CheckBox{Content="Восстанавливать настройки после выхода из игры",IsChecked=profile.AutoStop};row.Children.Add(restore);modes.SelectionChanged+= (_,__)=>{priority.IsChecked=modes.SelectedIndex!=2;power.IsChecked=modes.SelectedIndex!=0;advice.Text=Games715.Advice(modes.SelectedIndex==1?"competitive":modes.SelectedIndex==2?"quality":"balanced");};
  // The comma list is trimmed, filtered through WindowsBoost713.Closable and de-duplicated
  // case-insensitively before it is stored. Unknown or disallowed names are dropped quietly, so
  // the text box can show more than was saved.
  var actions=new System.Windows.Controls.WrapPanel{Margin=new System.Windows.Thickness(0,12,0,0)};var save=SecondaryButton("Сохранить профиль",Accent);save.Click+= (_,__)=>{profile.BoostProfile=boostMode.SelectedIndex==2?"maximum":boostMode.SelectedIndex==1?"balanced":"safe";profile.CloseApps=backgroundChoices.Text.Split(',').Select(x=>x.Trim()).Where(WindowsBoost713.Closable).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();profile.Preset=modes.SelectedIndex==1?"competitive":modes.SelectedIndex==2?"quality":"balanced";profile.Power=power.IsChecked==true;profile.Priority=priority.IsChecked==true;profile.Auto=automatic.IsChecked==true;profile.AutoStop=restore.IsChecked==true;try{Games715.Save(profile);Toast("Профиль сохранён",profile.Name);}catch(Exception saveError){Toast("Не удалось сохранить",saveError.Message);}};actions.Children.Add(save);
  // The existence check comes first so that a moved EXE produces a readable message and a
  // game.launch_failed journal entry. The working directory is set to the EXE's folder because
  // some games load files relative to it.
  var launch=SecondaryButton("Запустить игру",Green);launch.Margin=new System.Windows.Thickness(8,0,0,0);launch.Click+= (_,__)=>{try{if(!System.IO.File.Exists(profile.Path))throw new System.IO.FileNotFoundException("Файл игры перемещён. Добавьте его заново.");Process.Start(new ProcessStartInfo{FileName=profile.Path,WorkingDirectory=System.IO.Path.GetDirectoryName(profile.Path),UseShellExecute=true});Journal714.Record("game.launch_requested","started","Запрос запуска: "+profile.Name,new Dictionary<string,object>{{"game_name",profile.Name},{"executable_path",profile.Path},{"launch_source","ElbeVio"}});}catch(Exception launchError){Journal714.Record("game.launch_failed","failed",launchError.Message,new Dictionary<string,object>{{"game_name",profile.Name},{"executable_path",profile.Path}});Toast("Игра не запущена",launchError.Message);}};actions.Children.Add(launch);
  // Profiles are removed by Path, so the path works as the profile's identity.
  var remove=SecondaryButton("Удалить профиль",Muted);remove.Margin=new System.Windows.Thickness(8,0,0,0);remove.Click+= (_,__)=>{Games715.Remove(profile.Path);ShowGameBoost713();};actions.Children.Add(remove);
  row.Children.Add(actions);panel.Children.Add(PremiumCard(row,"#1C1C25"));
 }panel.Children.Add(Copy("Автопрофили не закрывают приложения: только снижают приоритет выбранных разрешённых процессов и восстанавливают его после игры. Одновременно применяется один профиль; высокий расход батареи автоматически исключён при работе без зарядки.",11));
 body.Children.Add(new Expander{Header="Игры · сохранить профиль и автоматизировать запуск",Content=panel,IsExpanded=false,Foreground=B(Text),Margin=new System.Windows.Thickness(0,12,0,20)});}
 void AddHealthAssistant712(System.Windows.Controls.StackPanel body){var stack=new System.Windows.Controls.StackPanel();stack.Children.Add(T("PULSE AI / ВАШ КОМПЬЮТЕР",10,Accent,System.Windows.FontWeights.Bold));stack.Children.Add(T("Понятно объяснит результаты.",23,Text,System.Windows.FontWeights.SemiBold));stack.Children.Add(Copy("Помощник получит показатели проверки, модели оборудования, версии ключевых драйверов и последние действия этого ПК. Без имени ПК, серийных номеров и файлов. Выбранный внешний AI-провайдер получит эти показатели. Запросы и ответы сохраняются в ElbeVio и доступны администрации.",11));var answer=Copy(honestHealth==null? "Нажмите кнопку ниже: соберём диагностику и передадим её для разбора." : "Данные проверки: "+DateTime.Parse(honestHealth.checked_at).ToLocalTime().ToString("dd.MM HH:mm")+". ИИ объяснит приоритеты; его ответ не заменяет измерения и может содержать ошибки.",13);stack.Children.Add(answer);
 var button=PrimaryButton("Отправить показатели и объяснить");button.Margin=new System.Windows.Thickness(0,17,0,0);button.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;button.IsEnabled=true;
 button.Click+= (_,__)=>Ask713(button,answer);
 stack.Children.Add(button);
 body.Children.Add(PremiumCard(stack,"#26202F"));}
 /// <summary>
 /// ExtractAssociatedIcon can return null; in that case the generic application icon is used. On
 /// any setup failure tray713 is set to null, and the Closing handler then lets the window close
 /// instead of hiding it.
 /// </summary>
 void EnableTray713(){try{trayIcon713=System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);tray713=new System.Windows.Forms.NotifyIcon{Icon=trayIcon713??System.Drawing.SystemIcons.Application,Text="ElbeVio · работает в фоне",Visible=true};
  // NotifyIcon events come in through WinForms, so window work is marshalled onto the WPF
  // dispatcher. A full exit is refused while a driver install is running; otherwise
  // exitRequested713 is set so the Closing handler does not turn the close into a hide.
  var menu=new System.Windows.Forms.ContextMenuStrip();menu.Items.Add("Открыть ElbeVio",null,(_,__)=>Dispatcher.BeginInvoke((Action)ShowFromTray713));menu.Items.Add("Game Boost",null,(_,__)=>Dispatcher.BeginInvoke((Action)(()=>{ShowFromTray713();Navigate("Game Boost");})));menu.Items.Add("Статус сервисов",null,(_,__)=>Process.Start("https://vendor-portal.example/status"));var closeMode=new System.Windows.Forms.ToolStripMenuItem("Сворачивать в фон при закрытии"){Checked=true,CheckOnClick=true};closeMode.CheckedChanged+= (_,__)=>trayClose713=closeMode.Checked;menu.Items.Add(closeMode);menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());menu.Items.Add("Выйти полностью",null,(_,__)=>Dispatcher.BeginInvoke((Action)(()=>{if(driverInstallRunning){ShowFromTray713();Toast("Идёт установка","Сначала дождитесь результата установки драйверов.");return;}exitRequested713=true;Close();})));tray713.ContextMenuStrip=menu;tray713.DoubleClick+= (_,__)=>Dispatcher.BeginInvoke((Action)ShowFromTray713);}catch(Exception trayError){UpdateLog.Write("tray.init",trayError.Message);tray713=null;}
 // Closing is turned into a hide only when no real exit was asked for, hide-on-close is switched
 // on, the tray icon exists and this is the application's main window. The balloon tip is shown
 // only once per run.
 Closing+= (_,e)=>{if(e.Cancel)return;if(!exitRequested713 && trayClose713 && tray713!=null && Application.Current.MainWindow==this){e.Cancel=true;Journal714.Record("app.background","completed","Окно свёрнуто, приложение работает в фоне",null);Hide();if(!trayNotice713){trayNotice713=true;tray713.ShowBalloonTip(5000,"ElbeVio работает в фоне","Двойной щелчок открывает окно. Для остановки выберите «Выйти полностью» в меню значка.",System.Windows.Forms.ToolTipIcon.Info);}}};
 // The icon is made invisible before it is disposed so it does not stay in the notification area,
 // and the game watcher is stopped together with the window.
 Closed+= (_,__)=>{if(tray713!=null){tray713.Visible=false;tray713.Dispose();tray713=null;}if(trayIcon713!=null)trayIcon713.Dispose();StopGameWatcher713();};}
 void ShowFromTray713(){Journal714.Record("app.foreground","completed","Окно приложения открыто из фона",null);Show();WindowState=WindowState.Normal;Activate();}
 /// <summary>
 /// The unread count is the number of loaded posts whose NewsState712 key is missing from the read
 /// set; with zero unread the badge text is removed.
 /// </summary>
 void UpdateNewsBadge712(){if(navButtons.TryGetValue("Новости",out Button button)){var state=NewsState712.Load();int unread=newsPosts712.Count(x=>!state.Read.Contains(NewsState712.Key(x)));button.Content="Новости"+(unread>0?"  ● "+unread:"");button.ToolTip=unread>0?"Непрочитанных публикаций: "+unread:"Все публикации прочитаны";}}
 /// <summary>
 /// The slug is escaped before it goes into the query string. The post is marked read only after
 /// Process.Start succeeds, so a failed open leaves it unread.
 /// </summary>
 void OpenNews712(string slug,string id){try{Process.Start(new System.Diagnostics.ProcessStartInfo{FileName="https://vendor-portal.example/news/article?slug="+Uri.EscapeDataString(slug),UseShellExecute=true});var state=NewsState712.Load();state.MarkRead(id);UpdateNewsBadge712();Journal714.Record("news.read","completed","Открыта публикация",new Dictionary<string,object>{{"news_id",id},{"slug",slug}});}catch(Exception ex){Toast("Новость не открыта",ex.Message);}}
 /// <summary>
 /// Out of the fresh items, the toast shows the one with the highest severity: critical, then
 /// warning, then anything else. The action link is opened only when it is an absolute https URL;
 /// anything else goes to the news page.
 /// </summary>
 void ShowLegacyNewsToast712(List<Dictionary<string,object>> fresh){if(fresh==null||fresh.Count==0)return;var item=fresh.OrderByDescending(x=>Convert.ToString(x.ContainsKey("severity")?x["severity"]:"")=="critical"?2:Convert.ToString(x.ContainsKey("severity")?x["severity"]:"")=="warning"?1:0).First();string title=Convert.ToString(item.ContainsKey("title")?item["title"]:"ElbeVio"),body=Convert.ToString(item.ContainsKey("body")?item["body"]:""),target=Convert.ToString(item.ContainsKey("action_url")?item["action_url"]:"");ShowInAppNewsToast712(title,body,"Открыть уведомления",() => {Uri link;if(Uri.TryCreate(target,UriKind.Absolute,out link)&&link.Scheme==Uri.UriSchemeHttps)Process.Start(new ProcessStartInfo{FileName=link.AbsoluteUri,UseShellExecute=true});else Navigate("Новости");});}
 /// <summary>
 /// Only one toast exists at a time, and a new one closes the previous one first. The action is
 /// stored in a field, and the Closed handler clears newsToast712 only if it still points at this
 /// window, so a newer toast is not dropped. Body text longer than 260 characters is cut with an
 /// ellipsis. Position is set in Loaded, once the size is known: right-aligned with a 28 px margin
 /// and clamped so it never goes left of the owner, and 74 px below the owner's top. The toast
 /// closes itself after 12 seconds if it is still visible.
 /// </summary>
 void ShowInAppNewsToast712(string title,string body,string action,Action open){Dispatcher.BeginInvoke((Action)(() => {try{if(newsToast712!=null){newsToast712.Close();newsToast712=null;}newsToastAction712=open;var window=new Window{Owner=this,WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,ShowInTaskbar=false,ShowActivated=false,SizeToContent=SizeToContent.WidthAndHeight,Width=410,MaxWidth=410,WindowStartupLocation=WindowStartupLocation.Manual};var border=new System.Windows.Controls.Border{Background=new SolidColorBrush(Color.FromRgb(28,31,47)),BorderBrush=new SolidColorBrush(Color.FromRgb(183,160,244)),BorderThickness=new System.Windows.Thickness(1),CornerRadius=new CornerRadius(16),Padding=new System.Windows.Thickness(18),Effect=new DropShadowEffect{BlurRadius=24,ShadowDepth=4,Opacity=.45,Color=Colors.Black}};var content=new System.Windows.Controls.StackPanel();content.Children.Add(new TextBlock{Text="НОВОСТЬ ELBEVIO",Foreground=new SolidColorBrush(Color.FromRgb(146,219,184)),FontSize=10,FontWeight=System.Windows.FontWeights.Bold});content.Children.Add(new TextBlock{Text=title,Foreground=Brushes.White,FontSize=18,FontWeight=System.Windows.FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,5,0,4)});content.Children.Add(new TextBlock{Text=body.Length>260?body.Substring(0,260)+"…":body,Foreground=new SolidColorBrush(Color.FromRgb(190,196,216)),FontSize=12,TextWrapping=TextWrapping.Wrap,MaxWidth=370});var row=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new System.Windows.Thickness(0,14,0,0)};var open2=new System.Windows.Controls.Button{Content=action,Height=34,Padding=new System.Windows.Thickness(14,0,14,0),Background=new SolidColorBrush(Color.FromRgb(183,160,244)),Foreground=Brushes.White,BorderThickness=new System.Windows.Thickness(0),FontWeight=System.Windows.FontWeights.SemiBold,Cursor=System.Windows.Input.Cursors.Hand};open2.Click+= (_,__)=>{try{window.Close();if(newsToastAction712!=null)newsToastAction712();}catch{}};var close=new System.Windows.Controls.Button{Content="Позже",Height=34,Margin=new System.Windows.Thickness(8,0,0,0),Padding=new System.Windows.Thickness(14,0,14,0),Background=new SolidColorBrush(Color.FromRgb(38,43,66)),Foreground=new SolidColorBrush(Color.FromRgb(190,196,216)),BorderThickness=new System.Windows.Thickness(0),Cursor=System.Windows.Input.Cursors.Hand};close.Click+= (_,__)=>window.Close();row.Children.Add(open2);row.Children.Add(close);content.Children.Add(row);border.Child=content;window.Content=border;window.Loaded+= (_,__)=>{window.Left=Left+Math.Max(0,ActualWidth-window.Width-28);window.Top=Top+74;};window.Closed+= (_,__)=>{if(newsToast712==window)newsToast712=null;};newsToast712=window;window.Show();var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(12)};timer.Tick+= (_,__)=>{timer.Stop();if(window.IsVisible)window.Close();};timer.Start();}catch(Exception error){UpdateLog.Write("news.in_app_toast",error.Message);}}));}
}}

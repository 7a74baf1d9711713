/*
 * Builds three pages of the main window as controls created in code. The first is a searchable,
 * filterable list of the scanned devices with a JSON export. The second is a limits card that
 * downloads a quota policy over HTTP, shows its standard rule and loads the account's own limits
 * alongside. The third is the game boost page, with a dial, session settings, a background-process
 * list and shortcuts to Windows settings. The pages read the shared `result` scan data.
 * ShowGameBoost also stores its controls in window fields such as `power`, `game`, `checks` and
 * `toggle`, which the toggle handler and the profile logic then use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using System.ServiceProcess;
using System.Security;
using System.Security.Cryptography;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        private void ShowInstalled(StackPanel body)
        {
            body.Children.Add(Copy("Все подключённые устройства Windows: текущая версия, издатель, INF и состояние. Устройства без отдельного драйвера тоже видны.", 13));
            // A device counts as an error only when its ProblemCode has a value other than zero,
            // and a null code counts as healthy. Any error turns the summary alert amber instead
            // of green.
            var errors = result.DriverRecords.Count(d => d.ProblemCode.HasValue && d.ProblemCode.Value != 0);
            body.Children.Add(SimpleAlert("Паспорт драйверов · " + result.DriverRecords.Count + " устройств", "С версией: " + result.DriverRecords.Count(d => !String.IsNullOrWhiteSpace(d.Version)) + " · ошибок устройств: " + errors, errors > 0 ? Amber : Green));
            var actions = new WrapPanel();
            // The click goes to a DriversPage instance, which holds this window and the button it
            // was created for.
            var refresh = SecondaryButton("Обновить устройства", Accent); refresh.Click += new DriversPage { owner = this, refresh = refresh }.Drivers; actions.Children.Add(refresh);
            var export = SecondaryButton("Экспорт паспорта JSON", Accent); export.Margin = new Thickness(12, 0, 0, 0);
            // Cancelling the dialog returns before anything is written. The file name uses local
            // time, while `created_at` uses UTC in round-trip format. MaxJsonLength is raised to
            // 16 MiB (16 × 1024 × 1024) so that a large device list with its change history still
            // serializes. Serialization or write failures are caught and shown as a toast.
            export.Click += delegate { var d = new Microsoft.Win32.SaveFileDialog { FileName = "ElbeVio-drivers-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json", Filter = "Отчёт JSON|*.json" }; if (d.ShowDialog(this) != true) return; try { var report = new Dictionary<string,object> { {"created_at", DateTime.UtcNow.ToString("o")}, {"app_version", LicenseClient.AppVersion}, {"devices", result.DriverRecords.Select(x=>x.ToDictionary()).ToArray()}, {"changes", DriverSnapshot7140.Changes.ToArray()}, {"source_errors", result.SourceErrors} }; File.WriteAllText(d.FileName, new JavaScriptSerializer{MaxJsonLength=16777216}.Serialize(report)); Toast("Паспорт сохранён", "Файл содержит оборудование, версии и результаты проверки."); } catch(Exception ex){ Toast("Не удалось сохранить", ex.Message); } }; actions.Children.Add(export); body.Children.Add(actions);
            var changes = new Expander { Header = "Что изменилось после прошлой проверки · " + DriverSnapshot7140.Changes.Count, Foreground = B(Text), Margin = new Thickness(0,15,0,15) };
            // Only the first 120 change lines are joined into the expander, so a long history does
            // not flood the page.
            changes.Content = Copy(DriverSnapshot7140.Changes.Count == 0 ? "Изменений версий и кодов ошибок не обнаружено." : String.Join("\n", DriverSnapshot7140.Changes.Take(120)), 13); body.Children.Add(changes);
            // The filter's index is read by `draw`: 0 shows all devices, 1 those with an update, 2
            // those with a nonzero problem code, and 3 those without a version.
            var mode = new ComboBox { ItemsSource = new[] {"Все устройства", "Есть обновление", "Ошибки устройств", "Версия не указана"}, SelectedIndex = 0, Margin = new Thickness(0,0,0,10), Height = 36 }; body.Children.Add(mode);
            var search = new TextBox { Padding = new Thickness(12), ToolTip = "Название, производитель, Hardware ID, версия", Margin = new Thickness(0,0,0,12) }; body.Children.Add(search);
            // Recycling virtualization keeps the list responsive with up to 2000 rows, because
            // only the visible items get containers.
            var list = new ListBox { Height = 480, Background = B(C("#191923")), Foreground = B(Text), BorderThickness = new Thickness(0), Padding = new Thickness(12), FontSize = 14 }; VirtualizingPanel.SetIsVirtualizing(list, true); VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling); ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto); body.Children.Add(list);
            var detail = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Background = B(C("#191923")), Foreground = B(Muted), BorderThickness = new Thickness(0), Padding = new Thickness(16), Margin = new Thickness(0,12,0,0) }; body.Children.Add(detail);
            // Holds the device IDs that appear in any update candidate, compared
            // case-insensitively. Duplicates collapse, and it drives both the "has update" filter
            // and the row markers.
            var available = new HashSet<string>(DriverCandidates719.Updates(result).SelectMany(c=>c.Devices).Select(x=>x.DeviceId), StringComparer.OrdinalIgnoreCase);
            // Holds the records in the same order as the list's string items, so that
            // SelectionChanged can map a selected index back to its record.
            var shown = new List<DriverRecord>();
            Action draw = delegate
            {
                // The query is trimmed and lowercased once per redraw, and the record text below
                // is lowercased too, so matching ignores case.
                var q = (search.Text ?? "").Trim().ToLowerInvariant(); int idx = mode.SelectedIndex;
                // The filter check comes first and the text search second. For example, mode 2
                // with the query "usb" keeps only error devices whose name, maker, hardware IDs,
                // device ID or version contain "usb".
                var rows = result.DriverRecords.Where(d => {
                    if (idx == 1 && !available.Contains(d.DeviceId)) return false;
                    if (idx == 2 && (!d.ProblemCode.HasValue || d.ProblemCode.Value == 0)) return false;
                    if (idx == 3 && !String.IsNullOrWhiteSpace(d.Version)) return false;
                    if (q.Length == 0) return true;
                    return ((d.DeviceName + " " + d.Manufacturer + " " + String.Join(" ", d.HardwareIds) + " " + d.DeviceId + " " + d.Version).ToLowerInvariant()).Contains(q);
                }).Take(2000).ToList();
                // Setting ItemsSource to null first makes the ListBox rebind even when the new
                // list is equal. A filled dot marks a device found in `available`, and an empty
                // dot marks one that is not.
                shown = rows; list.ItemsSource = null; list.ItemsSource = rows.Select(d => (available.Contains(d.DeviceId) ? "● " : "○ ") + d.DeviceName + (String.IsNullOrWhiteSpace(d.Version) ? " · версия не указана" : " · " + d.Version) + (d.ProblemText.Length > 0 ? " · " + d.ProblemText : "")).ToList();
                // Any earlier selection points into the replaced items, so the detail pane is
                // reset.
                detail.Text = "Выберите устройство";
            };
            // The bounds check skips the -1 index that occurs when rebinding clears the selection,
            // and any index beyond `shown`.
            list.SelectionChanged += delegate { int i = list.SelectedIndex; if (i >= 0 && i < shown.Count) { var d = shown[i]; detail.Text = d.DeviceName + "\n\nИзготовитель: " + d.Manufacturer + "\nТип: " + d.DeviceClass + "\nВерсия драйвера: " + (String.IsNullOrWhiteSpace(d.Version) ? "не сообщена Windows" : d.Version) + "\nДата: " + DisplayDate(d.Date) + "\nИздатель: " + d.Signer + "\nINF: " + d.InfName + "\nExternal ID: " + d.DeviceId + "\nRegistry ID: " + d.DeviceId + "\nHardware ID: " + String.Join("; ", d.HardwareIds) + "\nСостояние: " + d.ProblemText + "\n\nПоиск по Hardware ID выполняется на официальном сайте производителя. Автоматическая перезапись драйверов отключена по соображениям безопасности."; } };
            // Both inputs trigger a full redraw, and the direct call fills the list once when the
            // page is built.
            search.TextChanged += delegate { draw(); }; mode.SelectionChanged += delegate { draw(); }; draw();
        }

        // The quota policy is served by the same API as the client's other calls.
        private static string QuotaPolicyUri { get { return LicenseClient.ApiBase + "/client/quota-policy"; } }
        /// <summary>
        /// Builds a card with two sections: the public policy rows filled by `load`, and the
        /// account section run by LimitsPage. Both load in parallel when the card loads and again
        /// on refresh.
        /// </summary>
        private void AddLimits(StackPanel body)
        {
            var card = new StackPanel();
            card.Children.Add(T("Ваши лимиты и доступ", 23, Text, FontWeights.SemiBold));
            var status = Copy("Получаем актуальные ограничения сервера…", 13); card.Children.Add(status);
            var rows = new StackPanel(); card.Children.Add(rows);
            var refresh = SecondaryButton("Обновить лимиты", Accent); refresh.Margin = new Thickness(0,12,0,8); card.Children.Add(refresh);
            var sync = Copy(Journal714.LastStatus, 11); card.Children.Add(sync);
            var retry = SecondaryButton("Отправить накопленные отчёты", Muted); card.Children.Add(retry);
            // The button is disabled while the queued journal reports are sent, and the sync text
            // is refreshed from the journal's status afterwards.
            retry.Click += async delegate { retry.IsEnabled = false; await Journal714.FlushAsync(); sync.Text = Journal714.LastStatus; retry.IsEnabled = true; }; body.Children.Add(PremiumCard(card, "#1C1C25"));
            // This account's own quota, devices, AI rate and features (/client/account-limits), under the public policy.
            var account = new LimitsPage { status = Copy("Получаем лимиты вашего аккаунта…", 13), rows = new StackPanel(), refresh = refresh, sync = sync, retry = retry, owner = this }; card.Children.Insert(card.Children.IndexOf(refresh), account.status); card.Children.Insert(card.Children.IndexOf(refresh), account.rows);
            // Fetches the policy on a worker thread with a 12-second timeout. After the await it
            // updates the controls, and any exception propagates to the caller's catch.
            Func<Task> load = async delegate
            {
                // The path read is policy → "private" → "standard_rule". Only listed keys that are
                // present and positive become rows. JavaScriptSerializer gives whole numbers as
                // int or long, and any other type becomes 0 and is skipped. The byte limit is
                // formatted in MB from 1 MiB up, otherwise in KB: 1572864 shows "1.5 МБ" and
                // 524288 shows "512 КБ". Rows are cleared first, so a refresh does not duplicate
                // them, and the "public" part is passed on to Journal714.
                refresh.IsEnabled = false; var json = await Task.Run(delegate { var wc = WebRequest.Create(QuotaPolicyUri) as HttpWebRequest; wc.UserAgent = "ElbeVio-Windows"; wc.Timeout = 12000; using (var s=wc.GetResponse().GetResponseStream()) using (var r=new StreamReader(s)) return r.ReadToEnd(); }); var ser = new JavaScriptSerializer(); var policy = ser.DeserializeObject(json) as Dictionary<string,object>; var pub = policy != null && policy.ContainsKey("public") ? policy["public"] as Dictionary<string,object> : null; var priv = policy != null && policy.ContainsKey("private") ? policy["private"] as Dictionary<string,object> : null; var rule = priv != null && priv.ContainsKey("standard_rule") ? priv["standard_rule"] as Dictionary<string,object> : null; rows.Children.Clear(); if (rule != null) { foreach (var item in new[] { new[]{"Ручные сканирования", "manual_scans_per_account"}, new[]{"Загрузки обновлений", "downloads_per_account"}, new[]{"Игровые сеансы", "game_boost_per_account"}, new[]{"Резервные копии", "backups_per_account"}, new[]{"Копии драйверов", "driver_backups_per_account"}, new[]{"Отчёты для команды", "reports_per_installation"}, new[]{"Игровых ПК на аккаунт (обычный)", "game_pcs_per_account"}, new[]{"Игровых ПК на аккаунт (Pro)", "game_pcs_per_account_pro"}, new[]{"Домашних ПК на аккаунт (обычный)", "home_pcs_per_account"}, new[]{"Домашних ПК на аккаунт (Pro)", "home_pcs_per_account_pro"}, new[]{"Отчётов у бесплатного ПК", "reports_per_device"}, new[]{"Размер отчётов API", "max_request_bytes"}, new[]{"Хранение истории аккаунта", "history_days_per_account"}, new[]{"Хранение доп. ПК", "device_retention_days"} }) { object v; if (!rule.TryGetValue(item[1], out v)) continue; long n = v is int ? (int)v : v is long ? (long)v : 0; if (n <= 0) continue; var row = new Grid { Margin = new Thickness(0,4,0,4) }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) }); var l = Copy(item[0], 13); var valText = String.Equals(item[1], "max_request_bytes", StringComparison.Ordinal) ? (double)n / 1048576.0 >= 1 ? ((double)n / 1048576.0).ToString("0.##") + " МБ" : ((double)n / 1024.0).ToString("0.##") + " КБ" : n.ToString(); var r = T(valText, 13, Text, FontWeights.SemiBold); r.TextAlignment = TextAlignment.Right; Grid.SetColumn(r, 1); row.Children.Add(l); row.Children.Add(r); rows.Children.Add(row); } } if (pub != null) Journal714.SetPolicy(pub); var date = policy != null && policy.ContainsKey("policy_date") ? policy["policy_date"].ToString() : "сегодня"; status.Text = "Действуют от " + date + ". ElbeVio записывает журнал с повторными попытками и отправляет его после восстановления связи."; refresh.IsEnabled = true; }; refresh.Click += async delegate { try { refresh.IsEnabled = false; await Task.WhenAll(load(), account.LoadLimits()); } catch (Exception ex) { status.Text = "Не удалось получить лимиты: " + ex.Message; refresh.IsEnabled = true; } };
            // A failure in either load lands here. It shows the message and enables the refresh
            // button again, which `load` only does when it succeeds.
            card.Loaded += async delegate { try { await Task.WhenAll(load(), account.LoadLimits()); } catch (Exception ex) { status.Text = "Не удалось получить лимиты: " + ex.Message; refresh.IsEnabled = true; } };
        }
        /// <summary>
        /// Rebuilds the whole page from scratch. The "refresh games" button calls this again, which
        /// re-detects the games and processes and reassigns every control field.
        /// </summary>
        void ShowGameBoost()
        {
            var body = PremiumPage(); body.Children.Add(T("GAME BOOST", 11, C("#FF454A"), FontWeights.Bold)); body.Children.Add(T("Больше ресурсов для игры.", 32, Text, FontWeights.SemiBold)); body.Children.Add(Copy("Настройте игровой сеанс. ElbeVio сохранит прежнее питание и приоритет, чтобы вернуть их после игры.", 13)); AddProfiles(body); body.Children.Add(Copy("Windows Game Mode: " + Games715.GameModeStatus() + ". Изменить можно кнопкой параметров Windows ниже. Safe: приоритет игры и пауза задач ElbeVio; Balanced: также выбранные фоновые приоритеты; Maximum: также производительное питание от сети. Системные службы не изменяются.", 13));
            // The alert appears only when there are problem devices or ready update packages.
            if (result != null && (result.ProblemDevices > 0 || readyCount(result) > 0)) body.Children.Add(SimpleAlert("Драйверы после игры", "Пакетов обновлений: " + readyCount(result) + " · устройств с ошибкой: " + result.ProblemDevices + ". Обновление будет доступно после игрового сеанса.", Amber));
            // Readings of at least 8192 MB get the green "enough memory" message, and lower
            // readings get the amber one. A failed measurement is reported instead of breaking the
            // page.
            try { long free = new WindowsBoost713().FreeMemory(); body.Children.Add(SimpleAlert("Оперативная память: доступно " + free + " МБ", free >= 8192 ? "Запаса достаточно. Принудительная выгрузка памяти не поможет FPS и может увеличить подлагивания. Закрывайте фоновые приложения только при реальной нагрузке." : "Запас памяти небольшой. Отметьте ненужные приложения ниже; ElbeVio попросит их закрыться и повторно измерит доступную память.", free >= 8192 ? Green : Amber)); } catch(Exception ex){ body.Children.Add(SimpleAlert("Оперативная память", "Не удалось измерить доступный объём: " + ex.Message, Amber)); }
            var stack = new StackPanel { Margin = new Thickness(20), HorizontalAlignment = HorizontalAlignment.Center };
            var dial = new Canvas { Width = 224, Height = 205, Margin = new Thickness(0,12,0,5) };
            var backArc = new Ellipse { Width = 194, Height = 194, Stroke = B(C("#202023")), StrokeThickness = 25 }; Canvas.SetLeft(backArc,15); dial.Children.Add(backArc);
            // Draws 43 ticks starting at 135° and stepping 6.4°, so the last is at 403.8° and the
            // scale spans about 269°. Each tick runs from radius 74 to 88 around the centre
            // (112,97). Because WPF's y axis points down, 135° lies at the lower left.
            for(int i=0;i<43;i++){double a=(135+i*6.4)*Math.PI/180;var l=new Line{X1=112+Math.Cos(a)*74,Y1=97+Math.Sin(a)*74,X2=112+Math.Cos(a)*88,Y2=97+Math.Sin(a)*88,Stroke=B(GameBoost713.Active?C("#FF454A"):C("#55545B")),StrokeThickness=3};dial.Children.Add(l);}    
            // The needle rests pointing lower-left from the centre, and its RotateTransform pivots
            // on that same centre point.
            var needle=new Line{X1=112,Y1=97,X2=57,Y2=150,Stroke=Brushes.White,StrokeThickness=5,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,RenderTransform=new RotateTransform(0,112,97)}; dial.Children.Add(needle);
            // Only an active boost sweeps the needle 205° clockwise over 800 ms. Otherwise it
            // stays at rest.
            if(GameBoost713.Active)((RotateTransform)needle.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,new DoubleAnimation(0,205,TimeSpan.FromMilliseconds(800)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
            // The 18-pixel dot placed at (103,88) centres on (112,97), which is the needle's
            // pivot.
            var center=new Ellipse{Width=18,Height=18,Fill=Brushes.White};Canvas.SetLeft(center,103);Canvas.SetTop(center,88);dial.Children.Add(center);
            stack.Children.Add(dial);
            stack.Children.Add(T(GameBoost713.Active?"ВКЛЮЧЁН":"ВЫКЛЮЧЕН",12,GameBoost713.Active?C("#FF454A"):Muted,FontWeights.Bold,HorizontalAlignment.Center));
            stack.Children.Add(T("Ускорение игр",25,Text,FontWeights.SemiBold,HorizontalAlignment.Center));
            var config=new StackPanel{Margin=new Thickness(0,15,0,15)};
            // These controls are assigned to window fields on every rebuild, so the handlers
            // always see the latest page's controls.
            power=new CheckBox{Content="Высокая производительность питания",IsChecked=false,Foreground=B(Text),Margin=new Thickness(0,8,0,8)};
            config.Children.Add(power);config.Children.Add(Copy("При включении Windows подтвердит активную схему. Если производительной схемы нет, сохраняется текущая схема OEM. На ноутбуке возможен дополнительный нагрев; от батареи переключение не выполняется.",13));
            autoStop=new CheckBox{Content="Восстановить настройки после выхода из выбранной игры",IsChecked=true,Foreground=B(Text),Margin=new Thickness(0,8,0,8)};
            config.Children.Add(autoStop);
            boostProfile=new ComboBox{ItemsSource=new[]{"Safe","Balanced","Maximum Performance"},SelectedIndex=0,Margin=new Thickness(0,8,0,8)};
            config.Children.Add(boostProfile);
            var powerProfile=new WrapPanel();
            string[] profiles=new[]{"Сбалансированный","Производительный"};
            // A click resets every profile button's background and highlights the clicked one.
            // "Производительный" selects index 1 (Balanced) and enables the preset box. The other
            // choice forces Safe and locks the box before PowerChoice runs.
            foreach(string choice in profiles){var b=SecondaryButton(choice,Accent);b.Margin=new Thickness(0,0,9,8);b.Click+=delegate{foreach(var child in powerProfile.Children)((Button)child).Background=B(C("#24242A"));b.Background=B(C("#55343B"));boostProfile.SelectedIndex=choice.Contains("Производ")?1:0;boostProfile.IsEnabled=choice.Contains("Производ");PowerChoice(choice);};powerProfile.Children.Add(b);}    
            config.Children.Add(powerProfile);
            config.Children.Add(Copy("Сбалансированный профиль сохраняет питание. Производительный использует поддерживаемую Windows схему. Приоритет применяется только к выбранной игре.",13));
            var processes=WindowsBoost713.Processes();
            // A priority of 0 is shown as unavailable. Any other value is shown as a
            // ProcessPriorityClass name, so 128 reads "High". The selection handler repeats this
            // for the chosen game and adds its kind.
            var games=Games715.Detect(); game=new ComboBox{ItemsSource=games,SelectedIndex=games.Count>0?0:-1,MinWidth=300,Margin=new Thickness(0,10,0,10),ToolTip="Выберите процесс уже запущенной игры"}; config.Children.Add(Copy("Приоритет: выберите запущенную игру",13)); config.Children.Add(game); var note=Copy(games.Count>0?"Обнаружена игра: "+games[0].Name+" · приоритет "+(games[0].Priority==0?"недоступен":((ProcessPriorityClass)games[0].Priority).ToString()):"Активная игра не обнаружена. Запустите игру или добавьте EXE в профиль.", 13); config.Children.Add(note); game.SelectionChanged+=delegate{int i=game.SelectedIndex;if(i>=0&&i<games.Count)note.Text=games[i].Kind+" · "+games[i].Name+" · приоритет "+(games[i].Priority==0?"недоступен":((ProcessPriorityClass)games[i].Priority).ToString());}; var refreshGames=SecondaryButton("Обновить список игр и приложений", Muted); refreshGames.Click+=delegate{ShowGameBoost();}; config.Children.Add(refreshGames);
            // The chosen game's saved profile (power, auto-restore, preset) is applied, and its preset's advice shown.
            var advice=Copy("",13); config.Children.Insert(config.Children.IndexOf(note)+1,advice); var boostPage=new BoostPage{power=power,autoStop=autoStop,boostProfile=boostProfile,game=game,profileNote=advice,owner=this}; game.SelectionChanged+=boostPage.GameChanged; boostPage.GameChanged(game,null);
            config.Children.Add(Copy("Уменьшить приоритет выбранных фоновых приложений (Balanced/Maximum):",13));
            // Only processes that pass Closable get a checkbox. Each checkbox is paired with its
            // process, so the boost can later read which ones were ticked.
            checks=new List<Tuple<CheckBox,BoostProcess713>>();foreach(var item in processes.Where(x=>WindowsBoost713.Closable(x.Name))){var ch=new CheckBox{Content=item.ToString(),Foreground=B(Text),Margin=new Thickness(0,5,0,5)};checks.Add(Tuple.Create(ch,item));config.Children.Add(ch);}if(checks.Count==0)config.Children.Add(Copy("Нет необязательных приложений из разрешённого списка.",13));
            configure=new Expander{Header="Настроить игровой сеанс",Foreground=B(Text),Content=config,IsExpanded=false,MaxWidth=570,Margin=new Thickness(0,12,0,12)};
            // The button text and telemetry hint follow GameBoost713.Active at build time, so a
            // rebuild is needed for them to change.
            toggle=PrimaryButton(GameBoost713.Active?"Выключить и восстановить":"Включить Game Boost");boostTelemetry=Copy(GameBoost713.Active?"Измеряем ресурсы игрового сеанса…":"Доступная RAM измеряется при запуске сеанса. Это не показатель FPS.",13);
            toggle.Background=B(C("#FF363D"));toggle.Width=265;toggle.Height=50;toggle.Margin=new Thickness(0,24,0,10);stack.Children.Add(toggle);
            var hero=PremiumCard(stack,"#29292C");hero.MaxWidth=520;hero.HorizontalAlignment=HorizontalAlignment.Center;hero.Width=520;body.Children.Add(hero);body.Children.Add(configure);body.Children.Add(boostTelemetry);
            // Shows the boost engine's log when it has entries, and otherwise a short guide to the
            // first session.
            report=Copy(GameBoost713.Engine.Log.Count==0?"Питание · приоритет игры · выбранные приложения\nПеред изменениями сохраняется снимок настроек. Можно включить автоматическое восстановление после выхода из выбранной игры или нажать «Выключить и восстановить». Настройте процесс игры и список закрытия перед первым включением.":String.Join("\n",GameBoost713.Engine.Log),13);var reportCard=PremiumCard(report,"#1C1C25");body.Children.Add(reportCard);
            toggle.Click+=ToggleBoost;
            // Each button opens an ms-settings URI through Process.Start. A launch failure is
            // shown in a message box instead of being thrown.
            var apps=new WrapPanel();foreach(var link in new[]{new[]{"Игровой режим Windows","ms-settings:gaming-gamemode"},new[]{"Графика и GPU","ms-settings:display-advancedgraphics"},new[]{"Питание Windows","ms-settings:powersleep"},new[]{"Экран и частота обновления","ms-settings:display-advanced"},new[]{"Захват игры и записи","ms-settings:gaming-gamedvr"},new[]{"Приложения автозагрузки","ms-settings:startupapps"}}){var b=SecondaryButton(link[0],Muted);b.Margin=new Thickness(0,0,10,10);b.Click+=delegate{try{Process.Start(link[1]);}catch(Exception ex){MessageBox.Show(ex.Message,"ElbeVio");}};apps.Children.Add(b);}    
            body.Children.Add(apps);
            body.Children.Add(Copy("Game Boost не отключает антивирус, античит, обновления и системные службы. Прирост зависит от игры, охлаждения и фоновой нагрузки. Защищённая игра может запретить изменение приоритета.",13));
        }

        /// <summary>
        /// The interval is set before starting, so the first tick comes five seconds after the
        /// call.
        /// </summary>
        private void StartGames()
        {
            gamesTimer.Interval = TimeSpan.FromSeconds(5);
            gamesTimer.Start();
        }

        /// <summary>
        /// Stopping leaves the interval as it is, so StartGames can restart the timer directly.
        /// </summary>
        private void StopGames()
        {
            gamesTimer.Stop();
        }
    }
}

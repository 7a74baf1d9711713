/*
 * Builds the main window's content pages: diagnostics, optimization, history, support, news, games
 * and account. Each page clears contentHost and fills a new scrollable StackPanel with section
 * titles, stat cards, alerts and action cards. The pages read shared state: the cached advanced
 * scan, the result summary and the static LicenseClient values for features, role, plan and
 * announcements. Button handlers await LicenseClient or other helpers and report the outcome
 * through Toast or a message box. Several handlers then call their own page method again, so the
 * page is rebuilt from the updated state rather than patched in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using ElbeVioCore;

namespace GarsaTor {
    public sealed partial class MainWindow : Window {
        /// <summary>
        /// Has three possible outcomes. Without the advanced_diagnostics feature it shows only a
        /// request card. With no cached scan it stops after the launch card. Otherwise it renders
        /// stat grids and alerts, and may add a care section. Colours come from fixed thresholds
        /// per metric; for example, a HealthScore of 90 gives Green, 70 gives Amber and 64 gives
        /// Red.
        /// </summary>
        void ShowDiagnostics() {
            // Clearing first is what lets a handler call a Show method again and rebuild the page
            // in place, instead of stacking a second copy under the old one.
            contentHost.Children.Clear();
            var scroll=Scroll(); var stack=new StackPanel(); scroll.Content=stack; contentHost.Children.Add(scroll);
            if(!LicenseClient.FeatureAvailable("advanced_diagnostics")) {
                // The request sends three things to the ticket call: the feature name, the license
                // reason (an empty string when it is null) and the feature's current limit. The
                // toast reports only whether that call succeeded.
                stack.Children.Add(ActionCard("Расширенная диагностика ограничена","Причина определяется текущим тарифом и настройками администратора. Базовая проверка доступна в Центре ПК.","Узнать причину",Accent,async()=>{var r=await LicenseClient.OpenTicketAsync("premium_action",new Dictionary<string,object>{{"action","advanced_diagnostics"},{"reason",LicenseClient.LicenseReason??""},{"limit",LicenseClient.Limit("advanced_diagnostics")}},"Диагностика Windows + запрос доступа");if(r.Success)Toast("Запрос создан","Специалист увидит, какая функция нужна.");else Toast("Запрос не создан","Проверьте интернет и попробуйте ещё раз.");}));
                // Returning here hides any earlier scan data, so an unlicensed user sees the
                // request card and nothing else.
                return;
            }
            stack.Children.Add(SectionTitle("Диагностика Windows","Журналы ошибок, диски, температура, защита, сеть и необходимость перезагрузки"));
            // The staged run (DiagnosticProgressWindow) uploads its report, replaces the cached
            // scan and analysis with its own, and this page is then rebuilt from them.
            stack.Children.Add(ActionCard("Запустить интерактивную диагностику","Каждый тест показывается отдельным этапом с DIAG-ID, прогрессом и примерным оставшимся временем. Итоговый отчёт сохраняется в админке.","Запустить",Accent,()=>AdvancedScan()));
            // The diagnostic figures below are read from the shared advanced field, so they appear
            // only after a scan has stored it.
            if(advanced==null){stack.Children.Add(Empty("Диагностика выполняется вместе со сканированием."));return;}
            var grid=new Grid{Margin=new Thickness(0,0,0,18)};
            for(int i=0;i<3;i++)grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The three cards take columns 0 to 2 through StatCard's last argument, so the order
            // of these calls does not change their placement.
            grid.Children.Add(StatCard("СОСТОЯНИЕ",advanced.HealthText,advanced.HealthScore>=85?Green:advanced.HealthScore>=65?Amber:Red,"Четыре показателя — на главной",0));
            // More than 20 events is Red and more than 5 is Amber; for example, 12 events shows
            // Amber and exactly 5 shows Green.
            grid.Children.Add(StatCard("ОШИБКИ WINDOWS",advanced.ErrorEvents.ToString(),advanced.ErrorEvents>20?Red:advanced.ErrorEvents>5?Amber:Green,"За последние 3 дня",1));
            // There is no amber band here: 9% free is Red and 10% is Green.
            grid.Children.Add(StatCard("СВОБОДНО НА ДИСКЕ",advanced.DiskFreePercent+"%",advanced.DiskFreePercent<10?Red:Green,"Минимум среди дисков",2));
            stack.Children.Add(grid);
            var metrics=new Grid{Margin=new Thickness(0,0,0,18)};
            for(int i=0;i<4;i++)metrics.ColumnDefinitions.Add(new ColumnDefinition());
            // The shown value is rounded, but the colour uses the raw value. A load of 89.6
            // displays as "90%" yet stays Cyan, because 89.6 is below the threshold of 90.
            metrics.Children.Add(StatCard("ПРОЦЕССОР",Math.Round(advanced.CpuLoadPercent)+"%",advanced.CpuLoadPercent>=90?Red:Cyan,"текущая загрузка",0));
            metrics.Children.Add(StatCard("ВИДЕОКАРТА",Math.Round(advanced.GpuLoadPercent)+"%",advanced.GpuLoadPercent>=95?Red:Accent,"3D-нагрузка",1));
            metrics.Children.Add(StatCard("ОПЕРАТИВНАЯ ПАМЯТЬ",Math.Round(advanced.MemoryUsedPercent)+"%",advanced.MemoryUsedPercent>=90?Red:Green,"используется",2));
            metrics.Children.Add(StatCard("АКТИВНОСТЬ ДИСКА",Math.Round(advanced.DiskActivePercent)+"%",advanced.DiskActivePercent>=95?Red:Amber,"текущая нагрузка",3));
            stack.Children.Add(metrics);
            // A reading of zero or below is treated as no sensor data and shown as text. A reading
            // is shown to one decimal place, and 85 °C or more is Red.
            stack.Children.Add(SimpleAlert("Температура",advanced.CpuTemperature>0?Math.Round(advanced.CpuTemperature,1)+" °C":"Датчик не предоставил данные Windows",advanced.CpuTemperature>=85?Red:Cyan));
            // The status must equal "OK" exactly, case included, to be Green; any other text, such
            // as "ok", is Amber.
            stack.Children.Add(SimpleAlert("Состояние накопителей",advanced.DiskHealth,advanced.DiskHealth=="OK"?Green:Amber));
            // This alert is Green whatever state text the scan returned.
            stack.Children.Add(SimpleAlert("Антивирус",advanced.DefenderState,Green));
            stack.Children.Add(SimpleAlert("Графические адаптеры",advanced.GraphicsState+" · "+advanced.GraphicsDriver,Accent));
            // Green when the service state contains "Running" in any letter case, or equals the
            // not-applicable text exactly. Any other state, such as "Stopped", is Amber.
            stack.Children.Add(SimpleAlert("NVIDIA Display Container",advanced.NvidiaServiceState,advanced.NvidiaServiceState.IndexOf("Running",StringComparison.OrdinalIgnoreCase)>=0||advanced.NvidiaServiceState=="не применяется"?Green:Amber));
            // The text and the colour share one test: zero unsigned drivers gives the all-signed
            // message in Green, and any count above zero shows that number in Red.
            stack.Children.Add(SimpleAlert("Цифровые подписи драйверов",advanced.UnsignedDriverCount==0?"Все обнаруженные PnP-драйверы подписаны":"Неподписанных драйверов: "+advanced.UnsignedDriverCount,advanced.UnsignedDriverCount==0?Green:Red));
            // Up to five stopped automatic services still counts as Green; six or more is Amber.
            stack.Children.Add(SimpleAlert("Автоматические службы",advanced.AutomaticServicesStopped==0?"Все автоматические службы запущены":"Остановлено: "+advanced.AutomaticServicesStopped,advanced.AutomaticServicesStopped<=5?Green:Amber));
            // A negative latency stands for no connection; zero or more is shown in milliseconds.
            stack.Children.Add(SimpleAlert("Связь с сервером",advanced.NetworkLatencyMs>=0?advanced.NetworkLatencyMs+" мс":"Нет соединения",advanced.NetworkLatencyMs>=0?Cyan:Red));
            stack.Children.Add(SimpleAlert("Перезагрузка",advanced.PendingRestart?"Windows ожидает перезагрузку для завершения обновлений":"Не требуется",advanced.PendingRestart?Amber:Green));
            // The care section needs both the care data and the complete_diagnostics feature. If
            // either is missing, the page goes straight to the recommendations.
            if(advanced.Care!=null && LicenseClient.FeatureAvailable("complete_diagnostics")){
                var care=advanced.Care;
                stack.Children.Add(SectionTitle("Интерактивная карта здоровья","SMART/NVMe, батарея, стабильность, задержки, автозагрузка и среды выполнения"));
                var careGrid=new Grid{Margin=new Thickness(0,0,0,18)};for(int i=0;i<3;i++)careGrid.ColumnDefinitions.Add(new ColumnDefinition());
                careGrid.Children.Add(StatCard("CARE SCORE",care.HealthText,care.HealthScore>=85?Green:care.HealthScore>=65?Amber:Red,care.HealthLabel,0));
                // Blue screens and unexpected shutdowns are added together. For example, 1 and 2
                // give "СОБЫТИЙ 3" in Red, while 0 and 0 give the stable label in Green.
                careGrid.Children.Add(StatCard("СТАБИЛЬНОСТЬ",care.BlueScreens+care.UnexpectedShutdowns==0?"СТАБИЛЬНО":"СОБЫТИЙ "+(care.BlueScreens+care.UnexpectedShutdowns),care.BlueScreens+care.UnexpectedShutdowns==0?Green:Red,"за 7 дней",1));
                // An entry counts as high impact at ImpactScore 45 or more. The card turns Amber
                // only when more than two entries qualify: three high-impact entries give Amber,
                // two give Cyan.
                careGrid.Children.Add(StatCard("АВТОЗАГРУЗКА",care.Startup.Count.ToString(),care.Startup.Count(x=>x.ImpactScore>=45)>2?Amber:Cyan,"высокое влияние: "+care.Startup.Count(x=>x.ImpactScore>=45),2));stack.Children.Add(careGrid);
                // The forecast uses its own two-level cut at 75, unlike the 85/65 scale of the
                // care score card.
                stack.Children.Add(SimpleAlert("Прогноз состояния",care.Forecast,care.HealthScore>=75?Green:Red));
                // A predicted failure makes the alert Red whatever the status says. Otherwise the
                // status "OK", in any case, is Green and anything else is Amber.
                foreach(var disk in care.Disks)stack.Children.Add(SimpleAlert("SMART/NVMe · "+disk.Model,disk.InterfaceType+" · "+disk.MediaType+" · "+disk.Status+" · "+disk.Forecast,disk.FailurePredicted?Red:string.Equals(disk.Status,"OK",StringComparison.OrdinalIgnoreCase)?Green:Amber));
                // A battery wear of 35% or more is Amber; lower wear is Green.
                stack.Children.Add(SimpleAlert("Отчёт батареи",care.BatterySummary(),care.BatteryWearPercent>=35?Amber:Green));
                // Any blue screen, or two or more unexpected shutdowns, makes this Red; a single
                // shutdown alone stays Green.
                stack.Children.Add(SimpleAlert("Монитор стабильности",care.StabilitySummary(),care.BlueScreens>0||care.UnexpectedShutdowns>=2?Red:Green));
                // Any audio device error, or a DPC load of 10% or more, gives Amber.
                stack.Children.Add(SimpleAlert("Задержки аудио, сети и графики",care.LatencySummary(),care.AudioDeviceErrors>0||care.DpcLoadPercent>=10?Amber:Cyan));
                stack.Children.Add(SimpleAlert("NVIDIA / AMD / Intel",string.Join("; ",care.GraphicsAdapters)+" · DirectX "+care.DirectXVersion+" · "+care.GraphicsServices,Accent));
                // At most six legacy runtimes are named, but the colour and the choice of message
                // depend on the whole list.
                stack.Children.Add(SimpleAlert(".NET и Visual C++",care.DotNetState+(care.LegacyRuntimes.Count>0?" · старые зависимости: "+string.Join("; ",care.LegacyRuntimes.Take(6)):" · устаревшие зависимости не найдены"),care.LegacyRuntimes.Count>0?Amber:Green));
                // Only the first eight startup entries are listed, in the order the care data
                // holds them; the count card above still covers all of them.
                foreach(var entry in care.Startup.Take(8))stack.Children.Add(SimpleAlert("Автозагрузка · "+entry.Impact,entry.Name+" · оценка влияния "+entry.ImpactScore+"/100 · "+entry.Location,entry.ImpactScore>=45?Amber:Cyan));
            }

            stack.Children.Add(SectionTitle("Умные рекомендации","Приоритетные действия на основе фактического состояния"));
            // Each recommendation becomes its own alert, in list order; an empty list leaves only
            // the section title.
            foreach(var r in advanced.Recommendations)stack.Children.Add(SimpleAlert("Рекомендация",r,Accent));
        }

        /// <summary>
        /// Only the cleanup and startup texts depend on the cached scan; the other cards are the
        /// same whether or not a scan exists.
        /// </summary>
        void ShowOptimization() {
            contentHost.Children.Clear();
            var scroll=Scroll(); var stack=new StackPanel(); scroll.Content=stack; contentHost.Children.Add(scroll);
            stack.Children.Add(SectionTitle("Безопасное ускорение","Никаких опасных оптимизаторов реестра — только понятные и обратимые действия"));
            // Without a scan the card asks the user to run one; otherwise it shows the formatted
            // byte total and the file count from the scan.
            string cleanupText=advanced==null?"Выполните сканирование":AdvancedFormat.Bytes(advanced.CleanupBytes)+" в "+advanced.CleanupFiles+" временных файлах";
            stack.Children.Add(ActionCard("Очистка временных файлов",cleanupText+". Удаляются только файлы старше двух дней из временной папки пользователя.","Очистить",Cyan,()=>CleanupSafe()));
            stack.Children.Add(ActionCard("Управление автозагрузкой",(advanced==null?"":"Обнаружено элементов: "+advanced.StartupItems+". ")+"Откроет системный Диспетчер задач.","Открыть",Accent,()=>Process.Start("taskmgr.exe","/0 /startup")));
            // Both benchmark cards pass the current scan, and any exception is turned into a
            // warning box instead of leaving the click handler.
            stack.Children.Add(ActionCard("Тест до обслуживания","Сохраняет текущие показатели здоровья, CPU, памяти, диска и сети как безопасную точку сравнения.","Сохранить",Green,()=>{try{MessageBox.Show(CareBenchmark75.Save(advanced),"ElbeVio",MessageBoxButton.OK,MessageBoxImage.Information);}catch(Exception error){MessageBox.Show(error.Message,"ElbeVio",MessageBoxButton.OK,MessageBoxImage.Warning);}}));
            stack.Children.Add(ActionCard("Сравнение после обслуживания","Показывает, какие измеримые показатели улучшились или ухудшились относительно сохранённого теста.","Сравнить",Cyan,()=>{try{MessageBox.Show(CareBenchmark75.Compare(advanced),"ElbeVio — до и после",MessageBoxButton.OK,MessageBoxImage.Information);}catch(Exception error){MessageBox.Show(error.Message,"ElbeVio",MessageBoxButton.OK,MessageBoxImage.Warning);}}));
            stack.Children.Add(ActionCard("Контроль дискового пространства","Открывает встроенные параметры памяти Windows для крупных файлов и приложений.","Открыть",Green,()=>Process.Start("ms-settings:storagesense")));
            // The preferences dialog is modal, and this page is not rebuilt after it closes.
            stack.Children.Add(ActionCard("Расписание и правила обновлений","Частота уведомлений, автоматическая загрузка, только WHQL и час обслуживания.","Настроить",Accent,()=>new PreferencesWindow().ShowDialog()));
            // A declined elevation prompt throws; it is shown as a warning, as above, rather than
            // reaching the dispatcher handler, which would close the application.
            stack.Children.Add(ActionCard("Проверка системных файлов","Запускает официальный инструмент Microsoft SFC с правами администратора.","Запустить",Amber,()=>{try{Process.Start(new ProcessStartInfo{FileName="cmd.exe",Arguments="/c sfc /scannow",Verb="runas",UseShellExecute=true});}catch(Exception error){MessageBox.Show(error.Message,"ElbeVio",MessageBoxButton.OK,MessageBoxImage.Warning);}}));
            stack.Children.Add(SimpleAlert("Защита данных","ElbeVio не удаляет пользовательские документы, не отключает службы Windows и не применяет сомнительные твики реестра.",Green));
        }
        /// <summary>
        /// As an async void method, it catches all failures itself and shows them in a warning box,
        /// including scan and cleanup errors.
        /// </summary>
        async void RunCleanup() {
            try {
                // When nothing is cached, a full scan runs first so that a cleanup path is known.
                // The scan is stored in the shared field, so the other pages use it afterwards.
                if(advanced==null) advanced=await SystemInspector.AdvancedScanAsync(null);
                // When the scan gives no cleanup path, the inspector's default temp path is used.
                long bytes=await SystemInspector.CleanupAsync(advanced.CleanupPath??SystemInspector.DefaultTempPath);
                MessageBox.Show("Освобождено: "+AdvancedFormat.Bytes(bytes), "Очистка",MessageBoxButton.OK,MessageBoxImage.Information);
                // Rebuilds the optimization page after the result box is closed, because
                // MessageBox.Show blocks until then.
                ShowOptimization();
            } catch(Exception ex){MessageBox.Show(ex.Message,"Очистка",MessageBoxButton.OK,MessageBoxImage.Warning);}
        }
        /// <summary>
        /// Shows the report delivery status, a retry card and the local history journal.
        /// </summary>
        void ShowHistory() {
            contentHost.Children.Clear();
            var scroll=Scroll(); var stack=new StackPanel(); scroll.Content=stack; contentHost.Children.Add(scroll);
            stack.Children.Add(SimpleAlert("Доставка отчётов",Journal714.LastStatus,Accent));
            // After a retry, the toast wording depends on whether it succeeded. The page is then
            // rebuilt so that the delivery alert shows the new LastStatus.
            stack.Children.Add(ActionCard("Повторить отправку отчётов","Недоставленные события сохраняются на этом ПК и повторяются при связи с сервером.","Отправить",Accent,async()=>{var ok=await Journal714.RetryAsync();Toast(ok?"База отчётов обновлена":"Отчёт сохранён локально",Journal714.LastStatus);ShowHistory();}));
            stack.Children.Add(SectionTitle("История действий и обновлений","Локальный журнал сканирований, очистки, резервных копий и установки"));
            // An empty result shows the placeholder instead of any entries.
            var items=HistoryStore.Read(250);
            // Each line is split on tabs. Field 1 becomes the title. With four or more fields, the
            // text joins fields 0, 2 and 3, so "a\tScan\tb\tc" gives the title "Scan" and the text
            // "a · b · c". With two or three fields the raw line is the text. A line with no tab
            // gets the generic title.
            if(items.Length==0)stack.Children.Add(Empty("История пока пуста."));
            else foreach(var line in items){var p=line.Split('\t');stack.Children.Add(SimpleAlert(p.Length>1?p[1]:"Событие",p.Length>3?p[0]+" · "+p[2]+" · "+p[3]:line,Cyan));}
            stack.Children.Add(ActionCard("Локальный технический журнал","Подробные операции приложения без паролей и кодов активации.","Открыть",Accent,()=>OpenLog()));
        }

        /// <summary>
        /// This page only holds cards; each one hands off to navigation, another window or an
        /// account method.
        /// </summary>
        void ShowSupport() {
            contentHost.Children.Clear();
            var scroll=Scroll(); var stack=new StackPanel(); scroll.Content=stack; contentHost.Children.Add(scroll);
            // Switches to the assistant page by its name, not by opening a window.
            stack.Children.Add(ActionCard("Помощник ElbeVio","Ответы по базе знаний ElbeVio и переход к живому специалисту.","Задать вопрос",Accent,()=>Navigate("Помощник")));
            stack.Children.Add(SectionTitle("Поддержка и отчёты","Общайтесь со специалистом в реальном времени и сами управляйте временным доступом"));
            // ShowSingleton is used so that repeated clicks open the live support window through
            // one call path.
            stack.Children.Add(ActionCard("Специалист онлайн","Живой чат, очередь поддержки, безопасные запросы действий и Microsoft Quick Assist только с вашим согласием.","Открыть чат",Green,()=>LiveSupportWindow.ShowSingleton()));
            // The async handler awaits the export so that the report is built inside this click.
            stack.Children.Add(ActionCard("Полный диагностический отчёт","Сведения об оборудовании, драйверах, обновлениях и найденных ошибках.","Создать",Cyan,async()=>await ExportReport()));
            stack.Children.Add(ActionCard("Новое обращение","Сообщение появится в центре поддержки админ-панели.","Написать",Accent,()=>new SupportTicketWindow().ShowDialog()));
            stack.Children.Add(ActionCard("Личный кабинет и сеансы","Просмотр лицензии, компьютеров и активных входов через одноразовую ссылку этого сеанса.","Открыть",Green,()=>OpenSecureAccount()));
            stack.Children.Add(SimpleAlert("Для быстрой помощи","Приложите созданный отчёт и укажите, после какого действия появилась проблема.",Amber));
        }

        /// <summary>
        /// Public news is added first; server announcements follow, each with an optional link
        /// card.
        /// </summary>
        void ShowNews() {
            contentHost.Children.Clear();
            var scroll=Scroll(); var stack=new StackPanel(); scroll.Content=stack; contentHost.Children.Add(scroll);
            stack.Children.Add(SectionTitle("Новости и уведомления","Публикации администратора, обязательные изменения и сообщения поддержки"));
            AddPublicNews(stack);
            // The public news added above stays on the page when there are no server
            // announcements.
            if(LicenseClient.Announcements.Count==0){return;}
            // Each announcement is a dictionary, and missing keys fall back to defaults. If the id
            // is absent or not a number, TryParse leaves 0, so the label reads "NOTE-0".
            foreach(var item in LicenseClient.Announcements){int id;int.TryParse(Convert.ToString(item.ContainsKey("id")?item["id"]:"0"),out id);var title=Convert.ToString(item.ContainsKey("title")?item["title"]:"Новость");var body=Convert.ToString(item.ContainsKey("body")?item["body"]:"");var when=Convert.ToString(item.ContainsKey("created_at")?item["created_at"]:"");var url=Convert.ToString(item.ContainsKey("action_url")?item["action_url"]:"");
                // Only the severity "critical", spelled exactly, is shown in Red; any other value
                // is shown in Accent.
                stack.Children.Add(SimpleAlert("NOTE-"+id+" · "+title,body+"\n"+when,Convert.ToString(item.ContainsKey("severity")?item["severity"]:"")=="critical"?Red:Accent));
                // The link opens only when it parses as an absolute https URI; for any other value
                // the click does nothing.
                if(!string.IsNullOrWhiteSpace(url)){stack.Children.Add(ActionCard("Подробнее",url,"Открыть",Cyan,()=>{Uri destination;if(Uri.TryCreate(url,UriKind.Absolute,out destination)&&destination.Scheme==Uri.UriSchemeHttps)Process.Start(destination.AbsoluteUri);}));}
                // Each announcement is marked seen as soon as the page is built, not when the user
                // opens it. All announcements whose id did not parse are marked with id 0.
                NotificationCenter.MarkSeen(id);
            }
        }

        /// <summary>
        /// Runs in two phases. The title and advisor card appear at once; after the catalog call
        /// returns, one card is added for each game.
        /// </summary>
        async void ShowGames() {
            contentHost.Children.Clear();
            var scroll=Scroll(); var stack=new StackPanel(); scroll.Content=stack; contentHost.Children.Add(scroll);
            stack.Children.Add(SectionTitle("Профили игр","Плейтайм и скриншоты сохраняются локально на этом компьютере"));
            // PulseLocalization.Text picks either the first (Russian) or the second (English)
            // string, depending on the current interface language.
            stack.Children.Add(ActionCard(PulseLocalization.Text("Анализ запущенных игр","Running game analysis"),PulseLocalization.Text("Только чтение состояния и безопасные рекомендации для запущенной игры.","Read-only analysis and safe recommendations for the running game."),PulseLocalization.Text("Открыть","Open"),Cyan,OpenGameAdvisor));
            var games=await LicenseClient.ListGamesAsync();
            // An empty catalog shows the placeholder and skips loading the local play profiles.
            if(games.Count==0){stack.Children.Add(Empty("Каталог игр пока не опубликован администратором."));return;}
            // The profiles are keyed by slug, and the code below allows both a null map and null
            // entries.
            var profiles=LocalPlayProfile.Load();
            foreach(var game in games){
                // A game without a slug falls back to "game", so all such games share one play
                // profile and one screenshot key.
                var slug=Convert.ToString(game.ContainsKey("slug")?game["slug"]:"game");
                var name=Convert.ToString(game.ContainsKey("name")?game["name"]:"Игра");
                double hours=0;LocalPlayProfile profile;
                // Hours stay 0 when no profile matches. The "0.#" format gives 2.46 as "2.5" and 3
                // as "3".
                if(profiles!=null&&profiles.TryGetValue(slug,out profile)&&profile!=null)hours=profile.HoursPlayed;
                var card=Card(new Thickness(0,0,0,12));
                var panel=new StackPanel();
                panel.Children.Add(new TextBlock{Text=name,FontSize=20,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Text)});
                panel.Children.Add(new TextBlock{Text=Convert.ToString(game.ContainsKey("description")?game["description"]:"")+" · Игра: "+hours.ToString("0.#")+" ч",Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)});
                var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};
                // The button is disabled while the call runs. On success the page is rebuilt from
                // a fresh catalog, which replaces this button; on failure the server message is
                // shown in a toast.
                var play=SecondaryButton("Запуск и учёт времени отклика",Accent);play.Tag=slug;play.Click+=async(_,__)=>{play.IsEnabled=false;var res=await LicenseClient.PlayGameAsync(slug);play.IsEnabled=true;if(!res.Success)Toast("Сервер игр недоступен",res.Message);else{PulseDiscord.ShowConnected();ShowGames();}};
                // Uses the Windows Forms file dialog with an image filter. The dialog is disposed
                // by the using block, and the chosen file is stored under this game's slug.
                var shot=SecondaryButton("Скриншот",Muted);shot.Click+=(_,__)=>{using(var dialog=new Forms.OpenFileDialog()){dialog.Filter="Изображения|*.png;*.jpg;*.jpeg";if(dialog.ShowDialog()==Forms.DialogResult.OK){var r=LocalPlayStore.SaveScreenshot(slug,dialog.FileName);Toast(r.Success?"Скриншот сохранён":"Скриншот не сохранён",r.Message);}}};
                actions.Children.Add(play);actions.Children.Add(shot);panel.Children.Add(actions);
                // Role names must match "owner" or "hardware-lab" exactly; any other role sees
                // only the play and screenshot buttons.
                if(LicenseClient.Role=="owner"
                    ||LicenseClient.Role=="hardware-lab"){var hardwareActions=new WrapPanel{Margin=new Thickness(0,10,0,0)};
                    var saveGame=SecondaryButton("Сохранить игру",Muted);
                    // Sends the catalog fields, with defaults for missing keys: an empty
                    // description and URL, and the "Игры" category.
                    saveGame.Click+=async (_,__) => {saveGame.IsEnabled=false;var res=await LicenseClient.SaveGameAsync(slug,name,Convert.ToString(game.ContainsKey("description")?game["description"]:""),Convert.ToString(game.ContainsKey("category")?game["category"]:"Игры"),Convert.ToString(game.ContainsKey("official_url")?game["official_url"]:""));saveGame.IsEnabled=true;Toast(res.Success?"Игра сохранена":"Ошибка сохранения",res.Message);};
                    var showEntries=SecondaryButton("Игровые записи",Muted);
                    var entriesPanel=new StackPanel {Margin=new Thickness(0,10,0,0),Visibility=Visibility.Collapsed};
                    // The first click fetches all entries and keeps those whose game_title equals
                    // this game's name, ignoring case. A second click only hides them. The entries
                    // are fetched again on every expand, and the panel is cleared first so they do
                    // not pile up.
                    showEntries.Click+=async (_,__)=>{if(entriesPanel.Visibility==Visibility.Visible){entriesPanel.Visibility=Visibility.Collapsed;showEntries.Content="Игровые записи";return;}showEntries.IsEnabled=false;var all=await LicenseClient.ListGameEntriesAsync();var matching=all.Where(o=>string.Equals(Convert.ToString(o.ContainsKey("game_title")?o["game_title"]:""),name,StringComparison.OrdinalIgnoreCase)).ToList();entriesPanel.Children.Clear();if(matching.Count==0)entriesPanel.Children.Add(Empty("Записей у игры нет."));else foreach(var entry in matching){var c=Card(new Thickness(0,5,0,5));var p=new StackPanel();p.Children.Add(new TextBlock{Text="ID "+Convert.ToString(entry.ContainsKey("id")?entry["id"]:"")+" · "+Convert.ToString(entry.ContainsKey("entry_type")?entry["entry_type"]:"Запись"),FontSize=16,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Text)});p.Children.Add(new TextBlock{Text=Convert.ToString(entry.ContainsKey("title")?entry["title"]:""),Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap});p.Children.Add(new TextBlock{Text=Convert.ToString(entry.ContainsKey("content")?entry["content"]:""),Foreground=new SolidColorBrush(Color.FromRgb(175,200,225)),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,0)});c.Child=p;entriesPanel.Children.Add(c);}entriesPanel.Visibility=Visibility.Visible;showEntries.Content="Скрыть записи";showEntries.IsEnabled=true;};
                    hardwareActions.Children.Add(saveGame);hardwareActions.Children.Add(showEntries);panel.Children.Add(hardwareActions);panel.Children.Add(entriesPanel);}
                card.Child=panel;stack.Children.Add(card);
            }
        }

        /// <summary>
        /// Shows the user, plan, version, limits, device id and driver quota, followed by cards for
        /// account, session, language, service and admin actions.
        /// </summary>
        void ShowAccount() {
            contentHost.Children.Clear();
            var scroll=Scroll(); var stack=new StackPanel(); scroll.Content=stack; contentHost.Children.Add(scroll);
            stack.Children.Add(SectionTitle("Аккаунт и безопасность сеансов","Лимиты проверяются сервером; число компьютеров зависит от лицензии"));
            var grid=new Grid{Margin=new Thickness(0,0,0,18)};
            for(int i=0;i<3;i++)grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(StatCard("ПОЛЬЗОВАТЕЛЬ",string.IsNullOrWhiteSpace(LicenseClient.UserName)?"User":LicenseClient.UserName,Cyan,LicenseClient.Role,0));
            // A plan named Trial, in any case, shows minutes clamped at zero, so -5 gives "0
            // минут". Any other plan shows days when DaysLeft is positive, and "без ограничения"
            // when it is not.
            var value=string.Equals(LicenseClient.Plan,"Trial",StringComparison.OrdinalIgnoreCase)?Math.Max(0,LicenseClient.MinutesLeft)+" минут":LicenseClient.DaysLeft>0?LicenseClient.DaysLeft+" дней":"без ограничения";
            grid.Children.Add(StatCard("ТАРИФ",LicenseClient.Plan,Green,value,1));
            grid.Children.Add(StatCard("ВЕРСИЯ",LicenseClient.AppVersion,Accent,"защищённое обновление",2));
            stack.Children.Add(grid);
            AddLimits(stack);
            // Only the first 24 characters of the device hash are shown, followed by an ellipsis.
            stack.Children.Add(SimpleAlert("ID компьютера",LicenseClient.DeviceHash().Substring(0,24)+"…",Cyan));
            // A negative remaining count means unlimited installs. Otherwise the text shows used,
            // limit and remaining, then notes either the whole trial period or the next reset
            // time.
            stack.Children.Add(SimpleAlert("Возможности тарифа",LicenseClient.LicenseType+" · компьютеров до "+LicenseClient.MaxDevices+" · установки драйверов "+(LicenseClient.DriverInstallsRemaining<0?"без лимита":LicenseClient.DriverInstallsUsed+" из "+LicenseClient.DriverInstallLimit+", осталось "+LicenseClient.DriverInstallsRemaining+(LicenseClient.LicenseKind=="trial"?" · за весь пробный период":" · новый период "+LicenseClient.DriverQuotaResetsAt)),Green));
            stack.Children.Add(ActionCard("Управление устройствами и лицензией","Создаёт одноразовую ссылку на 2 минуты и открывает уже авторизованный кабинет garsator.example.","Открыть",Green,()=>OpenSecureAccount()));
            stack.Children.Add(ActionCard("Завершить другие сеансы","Оставит текущий вход и отключит все остальные активные токены аккаунта.","Завершить",Red,()=>RevokeOtherSessions()));
            stack.Children.Add(ActionCard(PulseLocalization.Text("Язык интерфейса","Interface language"),PulseLocalization.Text("Сейчас: "+(PulseLocalization.English?"English":"Русский")+". Изменение сохраняется для следующих запусков.","Current: "+(PulseLocalization.English?"English":"Russian")+". The choice is saved for future launches."),PulseLocalization.Text("Изменить язык","Change language"),Cyan,()=>PulseLocalization.Toggle()));
            // The install result string, or the exception message, is shown in a toast; the page
            // itself is not rebuilt.
            stack.Children.Add(ActionCard(PulseLocalization.Text("Фоновая служба Windows","Windows background service"),PulseLocalization.Text("После явного включения получает команды после перезагрузки, подтверждает доставку и выполняет только разрешённую фоновую диагностику без окна и трея.","After explicit enablement, receives commands after reboot, acknowledges delivery, and runs only permitted background diagnostics without a window or tray."),PulseLocalization.Text("Установить службу","Install service"),Green,()=>{try{var svc=ServiceBridge.ConfigureAndInstall();Toast(PulseLocalization.Text("Служба установлена","Service installed"),svc);}catch(Exception ex){Toast(PulseLocalization.Text("Служба не установлена","Service was not installed"),ex.Message);}}));
            stack.Children.Add(ActionCard("Админ-панель","Доступна владельцу, администратору и поддержке согласно роли.","Открыть",Accent,()=>Process.Start("https://garsator.example/admin")));
        }

        /// <summary>
        /// Nothing happens unless the user confirms; the session list is fetched only after that.
        /// </summary>
        async void RevokeOtherSessions() {
            if(!await ConfirmAccountSessionRevokeAsync())return;
            var result = await LicenseClient.MySessionsAsync();
            if(!result.Success){Toast("Сеансы недоступны",result.Message);return;}
            var revoked = 0; var others = 0;
            foreach(var item in result.Items){
                // The current session is always skipped. Only revocations that the server confirms
                // are counted in the toast; the others are reported as not ended.
                if(!(bool)item["is_current"]){others++;var success=await LicenseClient.RevokeSessionAsync(Convert.ToString(item["id"]));if(success.Success)revoked++;}
            }
            // With 3 other sessions and 2 revoked, the text reads "Завершено сеансов: 2 · не
            // удалось завершить: 1"; when all 3 are revoked the second part is left out.
            Toast("Сеансы обновлены",others==0?"Других активных сеансов не найдено.":"Завершено сеансов: "+revoked+(revoked<others?" · не удалось завершить: "+(others-revoked):""));
            // Rebuilds the account page after the revocations finish.
            ShowAccount();
        }

        /// <summary>
        /// Wraps the synchronous modal box in a completed task so the caller can await it. The
        /// result is true only when the user picks Yes.
        /// </summary>
        Task<bool> ConfirmAccountSessionRevokeAsync() {
            return Task.FromResult(MessageBox.Show("Все другие входы в аккаунт будут завершены; этот сеанс останется активным. Продолжить?","Завершить другие сеансы",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes);
        }

        /// <summary>
        /// Asks for a one-time web session with an empty argument. The user is sent to the redirect
        /// link, or to the plain account page when no link comes back.
        /// </summary>
        async void OpenSecureAccount() {
            var result=await LicenseClient.CreateWebSessionAsync("");
            // A failed call and a success with a blank redirect both take the fallback path.
            if(!result.Success||string.IsNullOrWhiteSpace(result.RedirectUrl))
            {
                Process.Start("https://garsator.example/account");
                Toast("Откроется обычный вход","Не удалось мгновенно создать одноразовую ссылку: "+result.Message);
                return;
            }
            // Opens the link the server returned and shows the server's message in the toast.
            Process.Start(result.RedirectUrl);
            Toast("Ссылка действует 2 минуты и только один раз",result.Message);
        }

        /// <summary>
        /// Builds a two-column, four-row card of hardware facts from the cached result; every value
        /// shows "…" when there is no result. The third AddInfo argument is the column and the
        /// fourth is the row, so Processor sits top left and Graphics top right.
        /// </summary>
        Border InfoGrid() {
            var card=Card(new Thickness(0,0,0,22));card.Padding=new Thickness(22);
            var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());
            for(int i=0;i<4;i++)grid.RowDefinitions.Add(new RowDefinition());
            AddInfo(grid,"Процессор", result==null?"…":result.Processor, 0,0);
            AddInfo(grid,"Графика", result==null?"…":result.Graphics, 1,0);
            AddInfo(grid,"Система", result==null?"…":result.Windows, 0,1);
            AddInfo(grid,"BIOS", result==null?"…":result.Bios, 1,1);
            AddInfo(grid,"Память", result==null?"…":result.Memory, 0,2);
            AddInfo(grid,"Накопители", result==null?"…":result.Storage, 1,2);
            AddInfo(grid,"Батарея", result==null?"…":result.Battery, 0,3);
            AddInfo(grid,"Время работы", result==null?"…":result.Uptime, 1,3);
            card.Child=grid;return card;
        }
    }
}

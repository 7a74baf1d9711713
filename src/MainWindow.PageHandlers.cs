/*
 * Backs three MainWindow pages (drivers, account limits and game boost) with nested handler
 * classes that hold the page's controls and a reference to the owning window. Each handler reads
 * control values on the UI thread and runs blocking calls through Task.Run. After each await it
 * writes results back to the controls, because the await resumes on the UI context. In the drivers
 * page, Draw rebuilds both the shown list and the ListBox items in the same order, and ShowDetail
 * relies on that order to map a selected row back to its record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GarsaTor {
    public sealed partial class MainWindow : Window {
        /// <summary>
        /// The controls, the available set and the draw delegate are assigned from outside the
        /// class before any handler runs.
        /// </summary>
        private sealed class DriversPage {
            public Button refresh;
            public ComboBox mode;
            public TextBox search;
            public ListBox list;
            public TextBox detail;
            /// <summary>
            /// Device ids that have a compatible update, used both by filter mode 1 and by the
            /// second line of each row.
            /// </summary>
            public HashSet<string> available;
            /// <summary>
            /// Kept index-aligned with list.ItemsSource, so ShowDetail can look up
            /// shown[SelectedIndex].
            /// </summary>
            public List<DriverRecord> shown;
            public Action draw;
            public MainWindow owner;

            /// <summary>
            /// The refresh button stays disabled until the handler finishes, which blocks
            /// overlapping runs. Capture only starts after Enrich completes, and the sync runs
            /// after that. If any step throws, the later steps and ShowDrivers are skipped and a
            /// toast shows the message.
            /// </summary>
            public async void Drivers(object sender, RoutedEventArgs e){
                refresh.IsEnabled=false;
                try{
                    await System.Threading.Tasks.Task.Run(()=>DriverInventoryNative719.Enrich(owner.result));
                    DriverSnapshot7140.Capture(owner.result.DriverRecords);
                    await System.Threading.Tasks.Task.Run(()=>CloudSync.SyncDriverItems(owner.result));
                    owner.ShowDrivers();
                }catch(Exception x){owner.Toast("Не удалось обновить",x.Message);}
                finally{refresh.IsEnabled=true;}
            }
            public void Draw(){
                // A record passes the text filter through Matches or through any hardware or
                // compatible id containing the search text, ignoring case. With an empty search,
                // IndexOf returns 0, so every record with at least one id passes. Mode 0 keeps all
                // records, 1 those with an update, 2 those with a nonzero problem code, and 3
                // those with a blank version. Any other index keeps none.
                shown=owner.result.DriverRecords
                    .Where(d=>DriverInventory716.Matches(d,search.Text) || d.HardwareIds.Concat(d.CompatibleIds).Any(id=>id.IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0))
                    .Where(d=>mode.SelectedIndex==0
                        || (mode.SelectedIndex==1 && available.Contains(d.DeviceId))
                        || (mode.SelectedIndex==2 && d.ProblemCode.HasValue && d.ProblemCode.Value!=0)
                        || (mode.SelectedIndex==3 && string.IsNullOrWhiteSpace(d.Version)))
                    .OrderBy(d=>DriverInventory716.Rank(d))
                    .ThenBy(d=>d.DeviceName)
                    .ToList();
                // Each row has three lines, and the update notice takes the place of ProblemText
                // when the device is in available.
                list.ItemsSource=shown.Select(d=>DriverInventory716.Description(d)+"\n"+
                    (available.Contains(d.DeviceId)?"Есть совместимое обновление":
                    d.ProblemText)+"\n").ToList();
                // This count summary stays until a row is selected, when ShowDetail overwrites it.
                detail.Text=shown.Count+" устройств по выбранным фильтрам. Выберите строку для подробностей.";
            }
            public void ShowDetail(object sender, SelectionChangedEventArgs e){
                // SelectedIndex is -1 when nothing is selected, for example after ItemsSource is
                // replaced. The upper bound rejects an index outside the current shown list.
                if(list.SelectedIndex<0 || list.SelectedIndex>=shown.Count)return;
                DriverRecord d=shown[list.SelectedIndex];
                detail.Text=d.DeviceName+
                    "\nВерсия: "+DisplayValue(d.Version)+" · "+DisplayDate(d.Date)+
                    "\nИздатель: "+DisplayValue(d.Provider)+
                    "\nINF: "+DisplayValue(d.InfName)+
                    "\nУстройство: "+d.DeviceId+
                    "\nHardware ID: "+string.Join("; ",d.HardwareIds)+
                    "\nCompatible ID: "+string.Join("; ",d.CompatibleIds)+
                    "\nПодсистема: "+d.Subsys;
            }
            /// <summary>
            /// Calls the draw delegate instead of Draw directly, so whatever action was assigned
            /// runs for every text change.
            /// </summary>
            public void SearchChanged(object sender, TextChangedEventArgs e){
                draw();
            }
            public void ModeChanged(object sender, SelectionChangedEventArgs e){
                draw();
            }
        }

        /// <summary>
        /// Handlers for the account limits page and its journal sync status.
        /// </summary>
        private sealed class LimitsPage {
            public TextBlock status;
            public StackPanel rows;
            public Button refresh;
            public TextBlock sync;
            public Button retry;
            /// <summary>
            /// Both RefreshClick and Reload await this delegate, so the loading logic is chosen
            /// where the delegate is assigned.
            /// </summary>
            public Func<System.Threading.Tasks.Task> load;
            public MainWindow owner;

            /// <summary>
            /// The status text is read only after Flush completes, and the finally block re-enables
            /// the retry button whatever the outcome.
            /// </summary>
            public async void RetrySync(object sender, RoutedEventArgs e){
                retry.IsEnabled=false;
                try{
                    await System.Threading.Tasks.Task.Run(()=>Journal714.Flush());
                    sync.Text=Journal714.LastStatus;
                }finally{retry.IsEnabled=true;}
            }
            /// <summary>
            /// Posts the device hash, then rebuilds the rows from the returned dictionary.
            /// </summary>
            public async System.Threading.Tasks.Task LoadLimits(){
                refresh.IsEnabled=false;
                try{
                    Dictionary<string,object> account=await System.Threading.Tasks.Task.Run(()=>LicenseClient.ApiPost("/client/account-limits",new Dictionary<string,object>{{"device_hash",LicenseClient.DeviceHash()}}));
                    // The rows are cleared only after the request returns. If the request throws,
                    // the old rows stay visible and only the status text changes.
                    rows.Children.Clear();
                    Dictionary<string,object> quota=Limits715.Dict(account,"quota");
                    status.Text=Limits715.QuotaText(quota);
                    rows.Children.Add(owner.Copy(
                        "Компьютеров: "+Limits715.Value(account,"devices_used")+" / "+Limits715.Value(account,"max_devices")+
                        " · ИИ: до "+Limits715.Value(account,"ai_requests_10m")+" запросов за 10 минут"
                    ,12));
                    // Feature entries whose value is not a dictionary are skipped. A missing
                    // "allowed", "name" or "message" key makes the Dictionary indexer throw, which
                    // stops the loop partway and goes to the catch block.
                    foreach(var item in Limits715.Dict(account,"features")){
                        Dictionary<string,object> f=item.Value as Dictionary<string,object>;
                        if(f==null)continue;
                        bool ok=LicenseClient.Bool(f["allowed"],false);
                        rows.Children.Add(owner.SimpleAlert(Convert.ToString(f["name"]),Convert.ToString(f["message"]),ok?Green:Amber));
                    }
                    // The sync line gets a local HH:mm:ss stamp, for example "… · проверено
                    // 14:05:09".
                    sync.Text=Journal714.LastStatus+" · проверено "+DateTime.Now.ToString("HH:mm:ss");
                }catch(Exception x){
                    status.Text="Не удалось обновить лимиты: "+x.Message+"\nСтарые значения не считаются подтверждением доступа.";
                }finally{
                    refresh.IsEnabled=true;
                }
            }
            public async void RefreshClick(object sender, RoutedEventArgs e){
                await load();
            }
            public async void Reload(object sender, RoutedEventArgs e){
                await load();
            }
        }

        private sealed partial class BoostPage {
            /// <summary>
            /// The controls are read by GameChanged and Boost, and the profile for the selected
            /// game can overwrite them.
            /// </summary>
            public CheckBox power;
            public CheckBox autoStop;
            public ComboBox boostProfile;
            public ComboBox game;
            public TextBlock profileNote;
            /// <summary>
            /// Pairs each process checkbox with its process, and Boost passes the checked ones
            /// along.
            /// </summary>
            public List<Tuple<CheckBox,BoostProcess713>> checks;
            public Expander configure;
            public Button toggle;
            public TextBlock report;
            public MainWindow owner;

            /// <summary>
            /// A saved profile is matched by path, ignoring case, and a game with an empty path
            /// never matches. "maximum" maps to index 2, "balanced" to 1 and anything else to 0.
            /// When no profile matches, the controls are left as they are and the advice comes from
            /// a preset chosen by the game's name.
            /// </summary>
            public void GameChanged(object sender,SelectionChangedEventArgs e){
                BoostProcess713 selectedGame=game.SelectedItem as BoostProcess713;
                if(selectedGame==null)return;
                GameProfile715 profile=Games715.Load().FirstOrDefault(x=>selectedGame.Path.Length>0 && string.Equals(x.Path,selectedGame.Path,StringComparison.OrdinalIgnoreCase));
                if(profile!=null){
                    power.IsChecked=profile.Power;
                    autoStop.IsChecked=profile.AutoStop;
                    boostProfile.SelectedIndex=profile.BoostProfile=="maximum"?2:(profile.BoostProfile=="balanced"?1:0);
                }
                profileNote.Text=Games715.Advice(profile==null?Games715.Preset(selectedGame.Name):profile.Preset);
            }
            /// <summary>
            /// Every control value is captured before Task.Run, because WPF controls must be read
            /// on the UI thread. The Active value read at the start decides whether this click
            /// restores or enables.
            /// </summary>
            public async void Boost(object sender,RoutedEventArgs e){
                bool active=GameBoost713.Active;
                var selected=checks.Where(x=>x.Item1.IsChecked==true).Select(x=>x.Item2).ToList();
                BoostProcess713 selectedGame=game.SelectedItem as BoostProcess713;
                // The preset comes from the Tag of the selected TextBlock, and "maximum" is used
                // when the selected item is not a TextBlock.
                string boostPreset=boostProfile.SelectedItem is TextBlock?((TextBlock)boostProfile.SelectedItem).Tag.ToString():"maximum";
                bool usePower=power.IsChecked==true;
                try{
                    await System.Threading.Tasks.Task.Run(()=>{
                        if(active){
                            GameBoost713.Engine.Restore();
                        }else{
                            // If this check throws, the catch block shows the "unavailable" toast
                            // and returns before the report and page are updated.
                            GameBoost713.RequireFeature("game_boost");
                            GameProfile715 profile=selectedGame==null?null:Games715.Load().FirstOrDefault(x=>selectedGame.Path.Length>0 && string.Equals(x.Path,selectedGame.Path,StringComparison.OrdinalIgnoreCase));
                            // Power changes are requested only when the box is checked and the
                            // machine is not on battery. Priority defaults to true when no profile
                            // exists.
                            GameBoost713.Engine.Enable(usePower && !Games715.OnBattery(),selectedGame,selected,profile==null || profile.Priority,boostPreset);
                            GameBoost713.Engine.Metrics["game_mode"]=Games715.GameModeStatus();
                        }
                        // The status string uses Active as read after Restore or Enable, not the
                        // value captured before.
                        GameBoost713.Report(active?"boost_restore":"game_boost",GameBoost713.Active?"active":"restored",string.Join("\n",GameBoost713.Engine.Log));
                    });
                    if(!active){
                        // This path runs only when enabling. It waits 500 ms, then measures the
                        // selected processes and reports a second time.
                        await System.Threading.Tasks.Task.Delay(500);
                        await System.Threading.Tasks.Task.Run(()=>{
                            GameBoost713.Engine.MeasureAfter(selected);
                            GameBoost713.Report("game_boost","active",string.Join("\n",GameBoost713.Engine.Log));
                        });
                    }
                }catch(Exception x){
                    // A failed enable returns early, but a failed restore falls through, so the
                    // report and page still refresh.
                    if(!active){owner.Toast("Оптимизация недоступна",x.Message);return;}
                    owner.Toast("Не удалось восстановить",x.Message);
                }
                report.Text=string.Join("\n",GameBoost713.Engine.Log)+"\nФайл отчета: "+GameBoost713.ReportFile;
                configure.IsExpanded=false;
                owner.ShowOptimization();
            }
        }
    }
}

/*
 * Builds the WPF content of the drivers section in the main window. ShowDrivers is the entry
 * point: with no scan result, or while a scan runs, it draws the scan dial through ShowDriverScan.
 * Otherwise it draws a summary line and a tab row, and each tab click stores its label in
 * driversTab and rebuilds the whole page. The default tab filters DriverCandidates719.Updates by
 * category and search text and shows 60 rows at a time; the Manual Sources tab combines the
 * hardware-ID catalog list with manufacturer links, which open in the shell and are recorded
 * through Journal714.Record. EquipmentField and AddEquipment turn the hardware snapshot dictionary
 * into labeled text with unit conversions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

#nullable disable
namespace GarsaTor;

public sealed partial class MainWindow : Window
{
  /// <summary>
  /// Produces one "label: value" line. A key missing from the table keeps its own name as the
  /// label, and a null value becomes "Нет данных" with no unit conversion.
  /// </summary>
  private static string EquipmentField(string key, object value)
  {
    // The table is rebuilt on every call. Capacity and Size share the same label, and so do Name
    // and Model.
    Dictionary<string, string> labels = new Dictionary<string, string>()
    {
      {
        "Name",
        "Модель"
      },
      {
        "NumberOfCores",
        "Ядра"
      },
      {
        "NumberOfLogicalProcessors",
        "Потоки"
      },
      {
        "MaxClockSpeed",
        "Частота, МГц"
      },
      {
        "DriverVersion",
        "Драйвер"
      },
      {
        "VideoProcessor",
        "GPU"
      },
      {
        "Manufacturer",
        "Производитель"
      },
      {
        "PartNumber",
        "Модуль"
      },
      {
        "Capacity",
        "Объём"
      },
      {
        "Size",
        "Объём"
      },
      {
        "FreeSpace",
        "Свободно"
      },
      {
        "Speed",
        "Скорость"
      },
      {
        "ConfiguredClockSpeed",
        "Рабочая частота, МГц"
      },
      {
        "Product",
        "Плата"
      },
      {
        "Version",
        "Версия"
      },
      {
        "Model",
        "Модель"
      },
      {
        "InterfaceType",
        "Интерфейс"
      },
      {
        "MediaType",
        "Тип носителя"
      },
      {
        "Status",
        "Статус"
      },
      {
        "DeviceID",
        "Раздел"
      },
      {
        "FileSystem",
        "Файловая система"
      },
      {
        "DriveType",
        "Тип раздела"
      },
      {
        "AdapterType",
        "Тип адаптера"
      },
      {
        "NetConnectionStatus",
        "Код подключения Windows"
      },
      {
        "Caption",
        "Система"
      },
      {
        "BuildNumber",
        "Сборка"
      },
      {
        "TotalPhysicalMemory",
        "Всего памяти"
      },
      {
        "TotalVisibleMemorySize",
        "Доступный системе объём"
      },
      {
        "FreePhysicalMemory",
        "Свободно памяти"
      }
    };
    // Convert.ToString runs before the number check, so every value type is handled as text, and
    // only text that parses as a double can be converted to other units.
    string text = value == null ? "Нет данных" : Convert.ToString(value);
    double number;
    if (value != null && double.TryParse(text, out number))
    {
      // These four keys are divided by 2^30, so a byte count of 17179869184 becomes "16 ГБ",
      // rounded to one decimal place.
      if ((new string[4]
      {
        "Capacity",
        "Size",
        "FreeSpace",
        "TotalPhysicalMemory"
      }).Contains<string>(key))
        text = $"{Math.Round(number / 1073741824.0, 1)} ГБ";
      // These two keys are divided by 1048576 instead, so they are read as kilobyte counts:
      // 16777216 becomes "16 ГБ".
      if (key == "TotalVisibleMemorySize" || key == "FreePhysicalMemory")
        text = $"{Math.Round(number / 1048576.0, 1)} ГБ";
      // Speed is rescaled only from one million upward. For example, 1000000000 becomes "1000
      // Мбит/с", while 100000 stays as the plain number with no unit.
      if (key == "Speed" && number >= 1000000.0)
        text = $"{Math.Round(number / 1000000.0, 0)} Мбит/с";
    }
    // The label lookup falls back to the raw key, so new snapshot fields still display without a
    // table change.
    return (labels.ContainsKey(key) ? labels[key] : key) + ": " + text;
  }

  /// <summary>
  /// Adds nothing at all, not even the section title, when the snapshot has no "hardware" entry.
  /// </summary>
  private void AddEquipment(StackPanel body)
  {
    Dictionary<string, object> snapshot = ComputerContext714.Snapshot();
    if (!snapshot.ContainsKey("hardware"))
      return;
    body.Children.Add(this.SectionTitle("Компоненты вашего ПК", "Названия и параметры, которые вернула Windows. Отсутствующие сведения отмечены отдельно."));
    Dictionary<string, string> groupTitles = new Dictionary<string, string>()
    {
      {
        "processor",
        "Процессор"
      },
      {
        "graphics",
        "Видеокарты"
      },
      {
        "memory_modules",
        "Модули памяти"
      },
      {
        "motherboard",
        "Материнская плата"
      },
      {
        "physical_disks",
        "Накопители"
      },
      {
        "volumes",
        "Разделы дисков"
      },
      {
        "network",
        "Сетевые адаптеры"
      },
      {
        "audio",
        "Звуковые устройства"
      },
      {
        "windows",
        "Windows"
      },
      {
        "computer",
        "Модель компьютера"
      }
    };
    // If "hardware" holds some other type, no group alerts are drawn, but collection errors below
    // are still listed.
    if (snapshot["hardware"] is Dictionary<string, object> hardware)
    {
      foreach (KeyValuePair<string, object> keyValuePair in hardware)
      {
        List<string> values = new List<string>();
        // A string value also passes this test, but its characters are not dictionaries, so the
        // group ends up with the "Нет данных от Windows" text.
        if (keyValuePair.Value is IEnumerable items)
        {
          foreach (object item in items)
          {
            // Each device dictionary becomes one line with its fields joined by " · ", and the
            // group's devices are then joined by newlines into one alert.
            if (item is Dictionary<string, object> fields)
              values.Add(string.Join(" · ", fields.Select<KeyValuePair<string, object>, string>(x => MainWindow.EquipmentField(x.Key, x.Value))));
          }
        }
        // A group key missing from groupTitles is shown as its raw key. Groups appear in the order
        // the hardware dictionary enumerates them.
        body.Children.Add(this.SimpleAlert((groupTitles.ContainsKey(keyValuePair.Key) ? groupTitles[keyValuePair.Key] : keyValuePair.Key) ?? "", values.Count > 0 ? string.Join("\n", values) : "Нет данных от Windows", MainWindow.Accent));
      }
    }
    // A missing or non-enumerable "collection_errors" ends the method; otherwise each entry
    // becomes its own amber alert.
    IEnumerable errors = snapshot.ContainsKey("collection_errors") ? snapshot["collection_errors"] as IEnumerable : null;
    if (errors == null)
      return;
    foreach (object message in errors)
      body.Children.Add(this.SimpleAlert("Ограничение проверки", Convert.ToString(message), MainWindow.Amber));
  }

  /// <summary>
  /// Opens a URL only if it parses as an absolute URI with the https scheme. Any other input throws
  /// here and ends in the toast below.
  /// </summary>
  private void OpenCatalog(string url, string title)
  {
    try
    {
      Uri result;
      if (!Uri.TryCreate(url, UriKind.Absolute, out result) || !(result.Scheme == "https"))
        throw new InvalidOperationException("Нет HTTPS-адреса источника.");
      // UseShellExecute hands the URI to the system's registered handler instead of starting it as
      // an executable.
      Process.Start(new ProcessStartInfo()
      {
        FileName = result.AbsoluteUri,
        UseShellExecute = true
      });
      // The journal entry is written only after Process.Start returns, and installation_confirmed
      // is always false here.
      Journal714.Record("driver.catalog_opened", "completed", title, new Dictionary<string, object>()
      {
        {
          "url",
          result.AbsoluteUri
        },
        {
          "installation_confirmed",
          false
        }
      });
    }
    catch (Exception ex)
    {
      // Catches both the scheme check and shell failures. No journal entry exists for a failed
      // open.
      this.Toast("Каталог не открыт", ex.Message);
    }
  }

  /// <summary>
  /// Lists devices for a manual catalog lookup and offers two actions on the selected row: an
  /// automatic search-and-install, and opening the catalog page.
  /// </summary>
  private void AddDriverCatalog(StackPanel body)
  {
    body.Children.Add(this.Copy("Автоматическая проверка Windows Update (включая Optional) и проверенного каталога выполнена при полном сканировании. У Microsoft Update Catalog и большинства сайтов OEM в этой версии есть только ручной доступ: их содержимое не выдаётся за автоматически проверенные обновления.", 13.0));
    // Only records with at least one hardware ID are kept, which guarantees that HardwareIds[0]
    // exists in the catalog click handler. The order comes from DriverInventory716.Rank.
    List<DriverRecord> list = this.result.DriverRecords.Where<DriverRecord>(d => d.HardwareIds.Count > 0).OrderBy<DriverRecord, int>(DriverInventory716.Rank).ToList<DriverRecord>();
    ListBox listBox = new ListBox()
    {
      Height = 300.0,
      Background = MainWindow.B(MainWindow.C("#201F27")),
      Foreground = MainWindow.B(MainWindow.Text)
    };
    // Virtualization keeps only the visible rows materialized in the fixed 300-pixel list.
    VirtualizingPanel.SetIsVirtualizing(listBox, true);
    // Each record is wrapped in a CatalogDevice717 item, and the click handlers read Device back
    // from the selected item.
    listBox.ItemsSource = list.Select<DriverRecord, CatalogDevice717>(d => new CatalogDevice717()
    {
      Device = d
    }).ToList<CatalogDevice717>();
    body.Children.Add(listBox);
    // Searches Windows Update for the selected device only and installs what it offers; the
    // catalog button below stays the manual way.
    Button searchButton = SecondaryButton("Найти и установить для устройства", MainWindow.Green);
    searchButton.Margin = new Thickness(0.0, 10.0, 0.0, 10.0);
    // The async handler gives SearchAndInstall the record, the current result and the button
    // itself. With no selection, it only shows a toast.
    searchButton.Click += async (_, __) =>
    {
      CatalogDevice717 selectedItem = listBox.SelectedItem as CatalogDevice717;
      if (selectedItem == null)
        this.Toast("Выберите устройство", "Поиск выполняется по Hardware ID выбранного устройства.");
      else
        await this.SearchAndInstall(selectedItem.Device, this.result, searchButton);
    };
    body.Children.Add(searchButton);
    Button catalogButton = SecondaryButton("Открыть официальный Microsoft Update Catalog", MainWindow.Accent);
    catalogButton.Click += (_, __) =>
    {
      CatalogDevice717 selectedItem = listBox.SelectedItem as CatalogDevice717;
      if (selectedItem == null)
        this.Toast("Выберите устройство", "Справочная страница открывается по Hardware ID выбранного устройства.");
      else
        this.OpenCatalog("https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(selectedItem.Device.HardwareIds[0]), selectedItem.Device.DeviceName);
    };
    body.Children.Add(catalogButton);
  }

  /// <summary>
  /// Kept as a separate entry point; it simply redraws the drivers page.
  /// </summary>
  private void ShowDriverUpdates()
  {
    this.ShowDrivers();
  }

  /// <summary>
  /// Counts findings that DriverPermits713.ForComputer allows, after grouping by
  /// DriverPermits713.Identity. Three permitted findings where two share an identity give 2.
  /// </summary>
  private static int readyCount(ScanResult scan) => scan.Findings.Where<Finding>(f => DriverPermits713.ForComputer(f, scan)).GroupBy<Finding, string>(DriverPermits713.Identity).Count<IGrouping<string, Finding>>();

  /// <summary>
  /// Draws the scan page. When running is true, it shows a rotating dial, a disabled button, an
  /// indeterminate bar and different texts.
  /// </summary>
  private void ShowDriverScan(bool running)
  {
    StackPanel page = this.PremiumPage();
    StackPanel header = new StackPanel()
    {
      HorizontalAlignment = HorizontalAlignment.Center,
      Margin = new Thickness(0.0, 26.0, 0.0, 25.0),
      MaxWidth = 650.0
    };
    header.Children.Add(T(!running ? "Проверьте состояние драйверов" : "Поиск подходящих обновлений", 23.0, MainWindow.Text, FontWeights.SemiBold, HorizontalAlignment.Center));
    header.Children.Add(this.Copy("Устройства · Windows Update · проверенные источники", 13.0));
    Grid grid = new Grid()
    {
      Width = 320.0,
      Height = 320.0,
      Margin = new Thickness(0.0, 30.0, 0.0, 20.0)
    };
    Canvas canvas = new Canvas()
    {
      Width = 320.0,
      Height = 320.0,
      RenderTransformOrigin = new Point(0.5, 0.5)
    };
    // Draws 90 ticks, 4 degrees apart, from radius 139 to 151 around the canvas center (160, 160).
    // The first 25 ticks are red, which makes a 100-degree arc.
    for (int index = 0; index < 90; ++index)
    {
      double angle = (double) index * Math.PI * 2.0 / 90.0;
      Line line = new Line()
      {
        X1 = 160.0 + Math.Cos(angle) * 139.0,
        Y1 = 160.0 + Math.Sin(angle) * 139.0,
        X2 = 160.0 + Math.Cos(angle) * 151.0,
        Y2 = 160.0 + Math.Sin(angle) * 151.0,
        Stroke = MainWindow.B(MainWindow.C(index < 25 ? "#FF4A52" : "#49434C")),
        StrokeThickness = 3.0
      };
      canvas.Children.Add(line);
    }
    grid.Children.Add(canvas);
    // Rotation runs only during a scan and only when Windows client-area animation is enabled;
    // otherwise the dial stays still.
    if (running && SystemParameters.ClientAreaAnimation)
    {
      RotateTransform rotation = new RotateTransform();
      canvas.RenderTransform = rotation;
      // One full turn every 5 seconds, repeated until the page is replaced.
      rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0.0, 360.0, TimeSpan.FromSeconds(5.0))
      {
        RepeatBehavior = RepeatBehavior.Forever
      });
    }
    // A corner radius of half the 260-pixel width turns the border into a circle that sits inside
    // the tick ring.
    Border border = new Border()
    {
      Width = 260.0,
      Height = 260.0,
      CornerRadius = new CornerRadius(130.0),
      BorderThickness = new Thickness(3.0),
      BorderBrush = MainWindow.B(MainWindow.C("#FF363D")),
      Background = new RadialGradientBrush(MainWindow.C("#81131D"), MainWindow.C("#220C13")),
      Effect = new DropShadowEffect()
      {
        Color = MainWindow.C("#FF303C"),
        BlurRadius = 22.0,
        ShadowDepth = 0.0,
        Opacity = 0.3
      }
    };
    Button button = new Button();
    button.Content = running ? "ПОИСК…" : "СКАНИРОВАТЬ";
    button.FontSize = 21.0;
    button.FontWeight = FontWeights.SemiBold;
    button.Background = Brushes.Transparent;
    button.Foreground = Brushes.White;
    button.BorderThickness = new Thickness(0.0);
    // The button is disabled while running, so a second scan cannot be started from this page.
    button.IsEnabled = !running;
    button.ToolTip = "Начать реальную проверку устройств и обновлений";
    // Starts the same full scan that the "Полная проверка" button on the updates tab starts.
    button.Click += (_, __) => this.StartScan(new Action715(busy: true, drivers: true, prompt: true), true);
    border.Child = button;
    grid.Children.Add(border);
    header.Children.Add(grid);
    // scanStage is reassigned to this page's text block each time the scan page is built.
    this.scanStage = this.Copy(running ? "Windows собирает данные. Продолжительность зависит от компьютера и сети." : "Установка начнётся только после вашего выбора.", 13.0);
    this.scanStage.HorizontalAlignment = HorizontalAlignment.Center;
    header.Children.Add(this.scanStage);
    if (running)
    {
      // The same value serves as both left and right margin of the bar.
      double width = 25.0;
      header.Children.Add(new ProgressBar()
      {
        IsIndeterminate = true,
        Height = 4.0,
        Foreground = MainWindow.B(MainWindow.Red),
        Background = MainWindow.B(MainWindow.Panel2),
        Margin = new Thickness(width, 20.0, width, 15.0)
      });
      // The bar stays indeterminate because no completion fraction is available to show.
      header.Children.Add(this.Copy("Процент не показывается: Windows не сообщает точную долю завершения поиска.", 13.0));
    }
    page.Children.Add(header);
  }

  /// <summary>
  /// Shows one card per source from DriverSources715.For(this.result) inside an expander. The
  /// expanded argument sets only the initial state, and the Manual Sources tab passes true.
  /// </summary>
  private void AddDriverSources(StackPanel body, bool expanded = false)
  {
    StackPanel content = new StackPanel();
    content.Children.Add(T("Официальные страницы для этого оборудования", 21.0, MainWindow.Text, FontWeights.SemiBold));
    content.Children.Add(this.Copy("Это страницы подбора, а не подтверждённые обновления. Проверьте точную модель, ревизию платы, версию Windows и уже установленный драйвер. ElbeVio не запускает неподтверждённые пакеты автоматически.", 13.0));
    foreach (DriverSource715 driverSource in DriverSources715.For(this.result))
    {
      StackPanel stackPanel = new StackPanel();
      stackPanel.Children.Add(T(driverSource.Name, 17.0, MainWindow.Text, FontWeights.SemiBold));
      stackPanel.Children.Add(this.Copy(driverSource.Reason, 12.0));
      Button sourceButton = SecondaryButton("Открыть официальный подбор", MainWindow.Accent);
      sourceButton.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
      // Each handler captures its own driverSource, since a C# foreach variable is fresh on every
      // iteration.
      sourceButton.Click += (_, __) =>
      {
        try
        {
          // Unlike OpenCatalog, this URL is passed to the shell without the https check.
          Process.Start(new ProcessStartInfo()
          {
            FileName = driverSource.Url,
            UseShellExecute = true
          });
          // As in OpenCatalog, the journal entry follows a successful shell start and marks
          // installation_confirmed as false.
          Journal714.Record("driver.source_opened", "completed", driverSource.Name, new Dictionary<string, object>()
          {
            {
              "source_url",
              driverSource.Url
            },
            {
              "reason",
              driverSource.Reason
            },
            {
              "installation_confirmed",
              false
            }
          });
        }
        catch (Exception ex)
        {
          this.Toast("Источник не открыт", ex.Message);
        }
      };
      stackPanel.Children.Add(sourceButton);
      content.Children.Add(this.PremiumCard(stackPanel, "#1C1C25"));
    }
    body.Children.Add(new Expander()
    {
      Header = "Источники производителя · видеокарта, чипсет, сеть и звук",
      Content = content,
      IsExpanded = expanded,
      Foreground = MainWindow.B(MainWindow.Text),
      Margin = new Thickness(0.0, 16.0, 0.0, 15.0)
    });
  }

  /// <summary>
  /// Rebuilds the whole drivers page; every tab click calls it again, with the selected tab kept in
  /// driversTab.
  /// </summary>
  private void ShowDrivers()
  {
    // This check comes before any use of result, so every later branch can assume a finished scan
    // exists.
    if (this.result == null || this.scanBusy)
    {
      this.ShowDriverScan(this.scanBusy);
    }
    else
    {
      StackPanel page = this.PremiumPage();
      // Clearing findingChecks on each rebuild drops entries that belong to the elements of the
      // previous page.
      this.findingChecks.Clear();
      page.Children.Add(T("Драйверы вашего компьютера", 30.0, MainWindow.Text, FontWeights.SemiBold));
      // updates is computed once per rebuild, and the Update All, optional-install and render
      // closures all share that same list.
      var updates = DriverCandidates719.Updates(this.result);
      // Optional updates are not counted separately; they are derived as total minus recommended,
      // e.g. 9 updates with 6 recommended gives 3.
      int recommended = updates.Count<DriverCandidate719>(c => DriverDisplay718.Recommended(c.Package, this.result));
      page.Children.Add(this.Copy("Устройств: " + this.result.DriverRecords.Count + " · совместимых обновлений: " + updates.Count + " · рекомендуемых: " + recommended + " · необязательных: " + (updates.Count - recommended), 13.0));
      WrapPanel tabs = new WrapPanel()
      {
        Margin = new Thickness(0.0, 16.0, 0.0, 16.0)
      };
      // The tab labels are also the values stored in driversTab and compared below, so a label
      // change must be matched in those string comparisons.
      foreach (string tab in new string[6]
      {
        "Updates",
        "Установленные",
        "Актуальные",
        "Gaming Components",
        "Не удалось подобрать",
        "Manual Sources"
      })
      {
        Button button = SecondaryButton(tab, this.driversTab == tab ? MainWindow.Accent : MainWindow.Muted);
        button.Margin = new Thickness(0.0, 0.0, 10.0, 8.0);
        // The handler saves the tab and rebuilds the page from scratch, which also resets the
        // category, search text and paging of the updates view.
        button.Click += (_, __) =>
        {
          this.driversTab = tab;
          this.ShowDrivers();
        };
        tabs.Children.Add(button);
      }
      page.Children.Add(tabs);
      if (this.driversTab == "Актуальные")
      {
        // Keeps devices that DriverCandidates719.CurrentInCatalog reports as current against the
        // result; an empty list shows a notice instead.
        List<DriverRecord> list = this.result.DriverRecords.Where<DriverRecord>(d => DriverCandidates719.CurrentInCatalog(d, this.result)).ToList<DriverRecord>();
        page.Children.Add(this.Copy("Версия равна или новее проверенного пакета в каталоге ElbeVio. Это сравнение с известным пакетом, а не подтверждение проверки всех сайтов производителей.", 13.0));
        if (list.Count == 0)
          page.Children.Add(this.Empty("В каталоге нет достаточных данных для подтверждения актуальности. Все устройства остаются во вкладке «Установленные»."));
        foreach (DriverRecord driverRecord in list)
          page.Children.Add(this.SimpleAlert(driverRecord.DeviceName, driverRecord.Version + " · " + driverRecord.Provider + " · " + MainWindow.DisplayDate(driverRecord.Date), MainWindow.Green));
      }
      else if (this.driversTab == "Установленные")
      {
        this.ShowInstalled(page);
      }
      else
      {
        if (this.driversTab == "Manual Sources")
        {
          page.Children.Add(this.Copy("Здесь только подбор для обнаруженного оборудования. Эти страницы не считаются обновлениями и не входят в Update All.", 13.0));
          this.AddDriverCatalog(page);
          this.AddDriverSources(page, true);
        }
        else if (this.driversTab == "Gaming Components")
        {
          this.ShowGamingComponents(page);
        }
        else
        {
          if (this.driversTab == "Не удалось подобрать")
          {
            // Lists only findings whose AutomationMode is "auto_resolve".
            List<Finding> list = this.result.Findings.Where<Finding>(f => f.AutomationMode == "auto_resolve").ToList<Finding>();
            page.Children.Add(this.Copy("Эти устройства уже проверены автоматически через доступные каналы, но конкретный совместимый пакет не найден. Они не входят в Update All и не считаются устаревшими без версии кандидата.", 13.0));
            if (list.Count == 0)
              page.Children.Add(this.Empty("Все устройства либо получили конкретное обновление, либо не требуют ручного подбора."));
            foreach (Finding finding in list)
            {
              StackPanel stackPanel = new StackPanel();
              stackPanel.Children.Add(T(finding.Title, 18.0, MainWindow.Text, FontWeights.SemiBold));
              stackPanel.Children.Add(this.Copy("Hardware ID: " + finding.HardwareId + "\n" + finding.Subtitle, 13.0));
              // The button appears only for a non-blank SourceUrl, and OpenCatalog still rejects
              // anything that is not https.
              if (!string.IsNullOrWhiteSpace(finding.SourceUrl))
              {
                Button sourceButton = SecondaryButton("Открыть официальный источник", MainWindow.Accent);
                sourceButton.Click += (_, __) => this.OpenCatalog(finding.SourceUrl, finding.Title);
                stackPanel.Children.Add(sourceButton);
              }
              page.Children.Add(this.PremiumCard(stackPanel, "#1C1C25"));
            }
          }
          else
          {
            // Handles "Updates" and any other driversTab value not matched above.
            WrapPanel actions = new WrapPanel();
            Button button = SecondaryButton("Полная проверка", MainWindow.Accent);
            button.Click += (_, __) => this.StartScan(new Action715(busy: true, drivers: true, prompt: true), true);
            actions.Children.Add(button);
            Button all = PrimaryButton("Update All · " + recommended);
            // Update All is disabled when no update is recommended. On click it filters updates
            // again with DriverDisplay718.Recommended and passes the button to RunDriverSelection.
            all.IsEnabled = recommended > 0;
            all.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            all.Click += (_, __) => this.RunDriverSelection(all, updates.Where<DriverCandidate719>(c => DriverDisplay718.Recommended(c.Package, this.result)).Select<DriverCandidate719, Finding>(c => c.Package).ToList<Finding>());
            actions.Children.Add(all);
            Button optional = SecondaryButton("Установить всё, включая необязательные", MainWindow.Accent);
            optional.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            // Enabled whenever any update exists, but the list actually sent is narrowed by
            // DriverBatch720.Allowed when clicked.
            optional.IsEnabled = updates.Count > 0;
            // Packages for this computer only, and no beta, firmware or BIOS (DriverBatch720.Allowed).
            optional.Click += (_, __) => this.RunDriverSelection(optional, updates.Where<DriverCandidate719>(c => DriverBatch720.Allowed(c.Package, this.result, true)).Select<DriverCandidate719, Finding>(c => c.Package).ToList<Finding>());
            actions.Children.Add(optional);
            // WinGet, OEM-agent and auto-resolve items are not part of Update All: they are installed
            // from the page that lists every official channel ("Установить всё официальное").
            Button channels = SecondaryButton("Все официальные каналы", MainWindow.Green);
            channels.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            channels.Click += (_, __) => this.ShowUpdatesLegacy();
            actions.Children.Add(channels);
            page.Children.Add(actions);
            ComboBox categories = new ComboBox()
            {
              ItemsSource = new string[13]
              {
                "All",
                "Recommended",
                "Graphics / Gaming",
                "Chipset",
                "Network",
                "Audio",
                "Bluetooth",
                "Storage",
                "USB",
                "Input",
                "Laptop / OEM",
                "System",
                "Optional"
              },
              SelectedIndex = 0,
              Height = 35.0,
              Margin = new Thickness(0.0, 16.0, 0.0, 8.0)
            };
            page.Children.Add(categories);
            TextBox query = new TextBox()
            {
              Padding = new Thickness(10.0),
              Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
              ToolTip = "Поиск по устройству, версии, Hardware ID"
            };
            page.Children.Add(query);
            StackPanel rows = new StackPanel();
            page.Children.Add(rows);
            // shown is shared by render, the "more" button and both filter handlers. It counts how
            // many matching rows are displayed.
            int shown = 60;
            Action render = null;
            // render is first declared as null so that the lambda can call itself from the
            // "Показать ещё" handler.
            render = () =>
            {
              rows.Children.Clear();
              string category = Convert.ToString(categories.SelectedItem);
              string text = (query.Text ?? "").Trim();
              // Filtering reads the current combo item and the trimmed search text on every call,
              // so handlers only need to reset paging and call render.
              List<DriverCandidate719> visible = updates.Where<DriverCandidate719>(c => DriverDisplay718.Matches(c.Package, category, text, this.result)).ToList<DriverCandidate719>();
              // With no matches, DriverScanMessage explains whether the scan failed, sources were
              // missing or nothing was found.
              if (visible.Count == 0)
                rows.Children.Add(this.Empty(this.DriverScanMessage()));
              foreach (DriverCandidate719 candidate in visible.Take<DriverCandidate719>(shown))
                rows.Children.Add(this.DriverRow(candidate));
              // For example, 130 matches show 60 rows and a button; one click shows 120, and a
              // second click shows all 130 with no button.
              if (visible.Count <= shown)
                return;
              Button more = SecondaryButton("Показать ещё", MainWindow.Muted);
              more.Click += (_, __) =>
              {
                shown += 60;
                render();
              };
              rows.Children.Add(more);
            };
            // Changing the category or the text resets paging to 60, so a new filter always starts
            // from its first page.
            categories.SelectionChanged += (_, __) =>
            {
              shown = 60;
              render();
            };
            query.TextChanged += (_, __) =>
            {
              shown = 60;
              render();
            };
            render();
            // Source errors and the last Windows Update search error are shown after the rows as
            // amber alerts, whatever the filter shows.
            if (this.result.SourceErrors.Count > 0)
              page.Children.Add(this.SimpleAlert("Driver service unavailable · часть источников недоступна", string.Join("; ", this.result.SourceErrors.Select<KeyValuePair<string, string>, string>(e => e.Key + ": " + e.Value)), MainWindow.Amber));
            if (!string.IsNullOrEmpty(WindowsUpdateAgent.LastSearchError))
              page.Children.Add(this.SimpleAlert("Driver scan failed · Windows Update", WindowsUpdateAgent.LastSearchError, MainWindow.Amber));
          }
        }
      }
    }
  }

  /// <summary>
  /// Chooses the empty-list text by checking, in this order, no devices, a Windows Update search
  /// error, source errors, then candidates that need manual review.
  /// </summary>
  private string DriverScanMessage()
  {
    if (this.result.DriverRecords.Count == 0)
      return "Driver scan failed: Windows не вернула устройства. Повторите проверку.";
    if (!string.IsNullOrEmpty(WindowsUpdateAgent.LastSearchError))
      return "Driver scan failed: поиск Windows Update не завершён.";
    if (this.result.SourceErrors.Count > 0)
      return "Driver service unavailable: часть источников недоступна. Устройства доступны во вкладке «Установленные».";
    // Counts "windows_update" and "verified_package" findings whose DriverCandidates719.Match is
    // not installable; a count of zero gives the "nothing new found" message.
    int manualCount = this.result.Findings.Count<Finding>(f => (f.AutomationMode == "windows_update" || f.AutomationMode == "verified_package") && !DriverCandidates719.Match(f, this.result).Installable);
    return manualCount <= 0 ? "В проверенных каналах новых совместимых пакетов не найдено. Это не подтверждает актуальность всех версий на сайтах OEM. Устройства доступны во вкладке «Установленные»." : "Готовых совместимых пакетов нет. Кандидатов, требующих уточнения совместимости: " + manualCount + ". См. Manual Sources; устройства не скрыты.";
  }

  /// <summary>
  /// Blank or whitespace text becomes the "не предоставлена источником" placeholder.
  /// </summary>
  private static string DisplayValue(string text) => !string.IsNullOrWhiteSpace(text) ? text : "не предоставлена источником";

  private static string DisplayDate(string text)
  {
    // When the first eight characters are digits, they become a hyphenated date and the rest is
    // dropped, so "12345678xyz" becomes "1234-56-78"; any other non-blank text is returned
    // unchanged.
    return string.IsNullOrWhiteSpace(text) ? "не предоставлена" : (text.Length >= 8 && text.Take<char>(8).All<char>(char.IsDigit) ? text.Substring(0, 4) + "-" + text.Substring(4, 2) + "-" + text.Substring(6, 2) : text);
  }

  /// <summary>
  /// The gaming tab reuses ShowComponents with the same page panel.
  /// </summary>
  private void ShowGamingComponents(StackPanel body) => this.ShowComponents(body);
}

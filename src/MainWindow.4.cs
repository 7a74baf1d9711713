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
  /// Formats one hardware field as "label: value", with a translated label and, for known size and
  /// speed keys, a unit-scaled value.
  /// </summary>
  private static string EquipmentField714(string key, object value)
  {
    // Rebuilt on every call; several source keys map to the same label ("Модель", "Объём").
    Dictionary<string, string> dictionary = new Dictionary<string, string>()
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
    // Null becomes the "no data" text; otherwise the raw value is stringified so non-numeric
    // fields pass through unchanged.
    string text = value == null ? "Нет данных" : Convert.ToString(value);
    double number;
    // Only values that parse as numbers are rescaled; a key like "Capacity" whose text does not
    // parse keeps its raw text.
    if (value != null && double.TryParse(text, out number))
    {
      // These keys arrive in bytes, so dividing by 2^30 gives GB; e.g. 17179869184 becomes "16
      // ГБ".
      if (((IEnumerable<string>) new string[4]
      {
        "Capacity",
        "Size",
        "FreeSpace",
        "TotalPhysicalMemory"
      }).Contains<string>(key))
        text = $"{Math.Round(number / 1073741824.0, 1)} ГБ";
      // These two memory counters are in kilobytes, so dividing by 2^20 gives GB; e.g. 16777216
      // becomes "16 ГБ".
      if (key == "TotalVisibleMemorySize" || key == "FreePhysicalMemory")
        text = $"{Math.Round(number / 1048576.0, 1)} ГБ";
      // Speed below 1,000,000 stays as the raw number, so "Speed" values that are not bits per
      // second are left unscaled; 1000000000 becomes "1000 Мбит/с".
      if (key == "Speed" && number >= 1000000.0)
        text = $"{Math.Round(number / 1000000.0, 0)} Мбит/с";
    }
    // Unknown keys are shown under their own name rather than dropped; "Size" and "Capacity" share
    // one label.
    return (dictionary.ContainsKey(key) ? dictionary[key] : key) + ": " + text;
  }

  /// <summary>
  /// Renders one alert per hardware group from the computer snapshot, followed by one amber alert
  /// per collection error.
  /// </summary>
  private void AddEquipment714(StackPanel body)
  {
    Dictionary<string, object> dictionary = ComputerContext714.Snapshot();
    // With no "hardware" key nothing is rendered, not even the section title or the collection
    // errors.
    if (!dictionary.ContainsKey("hardware"))
      return;
    body.Children.Add((UIElement) this.SectionTitle("Компоненты вашего ПК", "Названия и параметры, которые вернула Windows. Отсутствующие сведения отмечены отдельно."));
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
    // A non-dictionary "hardware" value leaves only the title and the error alerts on the page.
    if (dictionary["hardware"] is Dictionary<string, object> hardware)
    {
      foreach (KeyValuePair<string, object> keyValuePair in hardware)
      {
        List<string> values = new List<string>();
        // Groups whose value is not enumerable, or whose items are not dictionaries, still get an
        // alert, showing the no-data text.
        if (keyValuePair.Value is IEnumerable items)
        {
          foreach (object obj in items)
          {
            if (obj is Dictionary<string, object> fields)
              values.Add(string.Join(" · ", fields.Select<KeyValuePair<string, object>, string>((Func<KeyValuePair<string, object>, string>) (x => MainWindow.EquipmentField714(x.Key, x.Value)))));
          }
        }
        body.Children.Add((UIElement) this.SimpleAlert((groupTitles.ContainsKey(keyValuePair.Key) ? groupTitles[keyValuePair.Key] : keyValuePair.Key) ?? "", values.Count > 0 ? string.Join("\n", (IEnumerable<string>) values) : "Нет данных от Windows", MainWindow.Accent));
      }
    }
    // Collection errors are optional; a missing key or a non-enumerable value ends rendering here.
    IEnumerable errors = dictionary.ContainsKey("collection_errors") ? dictionary["collection_errors"] as IEnumerable : (IEnumerable) null;
    if (errors == null)
      return;
    foreach (object message in errors)
      body.Children.Add((UIElement) this.SimpleAlert("Ограничение проверки", Convert.ToString(message), MainWindow.Amber));
  }

  /// <summary>
  /// Opens a source page in the default browser and journals it as opened, never as installed.
  /// </summary>
  private void OpenCatalog717(string url, string title)
  {
    try
    {
      Uri result;
      // Only absolute https addresses are launched; any other value becomes a toast instead of a
      // shell launch.
      if (!Uri.TryCreate(url, UriKind.Absolute, out result) || !(result.Scheme == "https"))
        throw new InvalidOperationException("Нет HTTPS-адреса источника.");
      // Shell execution hands the URL to the registered browser; any launch failure falls through
      // to the toast.
      Process.Start(new ProcessStartInfo()
      {
        FileName = result.AbsoluteUri,
        UseShellExecute = true
      });
      // "installation_confirmed" is false because opening a page proves nothing about an install.
      Journal714.Record("driver.catalog_opened", "completed", title, new Dictionary<string, object>()
      {
        {
          "url",
          (object) result.AbsoluteUri
        },
        {
          "installation_confirmed",
          (object) false
        }
      });
    }
    catch (Exception ex)
    {
      this.Toast("Каталог не открыт", ex.Message);
    }
  }

  private void AddDriverCatalog717(StackPanel body)
  {
    body.Children.Add((UIElement) this.Copy("Автоматическая проверка Windows Update (включая Optional) и проверенного каталога выполнена при полном сканировании. У Microsoft Update Catalog и большинства сайтов OEM в этой версии есть только ручной доступ: их содержимое не выдаётся за автоматически проверенные обновления.", 13.0));
    // Only devices with at least one Hardware ID are listed, so the catalog button can safely
    // index HardwareIds[0].
    List<DriverRecord> list = this.result.DriverRecords.Where<DriverRecord>((Func<DriverRecord, bool>) (d => d.HardwareIds.Count > 0)).OrderBy<DriverRecord, int>(new Func<DriverRecord, int>(DriverInventory716.Rank)).ToList<DriverRecord>();
    ListBox listBox = new ListBox()
    {
      Height = 300.0,
      Background = MainWindow.B(MainWindow.C("#201F27")),
      Foreground = MainWindow.B(MainWindow.Text)
    };
    // Virtualization keeps a long device list from creating a container for every item.
    VirtualizingPanel.SetIsVirtualizing((DependencyObject) listBox, true);
    listBox.ItemsSource = (IEnumerable) list.Select<DriverRecord, CatalogDevice717>((Func<DriverRecord, CatalogDevice717>) (d => new CatalogDevice717()
    {
      Device = d
    })).ToList<CatalogDevice717>();
    body.Children.Add((UIElement) listBox);
    // Searches Windows Update for the selected device only and installs what it offers; the
    // catalog button below stays the manual way.
    Button searchButton = SecondaryButton("Найти и установить для устройства", MainWindow.Green);
    searchButton.Margin = new Thickness(0.0, 10.0, 0.0, 10.0);
    searchButton.Click += (RoutedEventHandler) (async (param0, param1) =>
    {
      CatalogDevice717 selectedItem = listBox.SelectedItem as CatalogDevice717;
      if (selectedItem == null)
        this.Toast("Выберите устройство", "Поиск выполняется по Hardware ID выбранного устройства.");
      else
        await this.SearchAndInstall713(selectedItem.Device, this.result, searchButton);
    });
    body.Children.Add((UIElement) searchButton);
    Button catalogButton = SecondaryButton("Открыть официальный Microsoft Update Catalog", MainWindow.Accent);
    catalogButton.Click += (RoutedEventHandler) ((param0, param1) =>
    {
      CatalogDevice717 selectedItem = listBox.SelectedItem as CatalogDevice717;
      if (selectedItem == null)
        this.Toast("Выберите устройство", "Справочная страница открывается по Hardware ID выбранного устройства.");
      else
        this.OpenCatalog717("https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(selectedItem.Device.HardwareIds[0]), selectedItem.Device.DeviceName);
    });
    body.Children.Add((UIElement) catalogButton);
  }

  private void ShowUpdates712()
  {
    this.ShowDrivers719();
  }

  /// <summary>
  /// Counts distinct permitted findings by identity, so duplicate findings for one package count
  /// once.
  /// </summary>
  private static int readyCount716(ScanResult scan) => scan.Findings.Where<Finding>((Func<Finding, bool>) (f => DriverPermits713.ForComputer(f, scan))).GroupBy<Finding, string>(new Func<Finding, string>(DriverPermits713.Identity)).Count<IGrouping<string, Finding>>();

  /// <summary>
  /// Draws the scan landing page; when running, the button is disabled and the ring spins.
  /// </summary>
  private void ShowDriverScan713(bool running)
  {
    StackPanel page = this.PremiumPage();
    StackPanel header = new StackPanel()
    {
      HorizontalAlignment = HorizontalAlignment.Center,
      Margin = new Thickness(0.0, 26.0, 0.0, 25.0),
      MaxWidth = 650.0
    };
    header.Children.Add((UIElement) T(!running ? "Проверьте состояние драйверов" : "Поиск подходящих обновлений", 23.0, MainWindow.Text, FontWeights.SemiBold, HorizontalAlignment.Center));
    header.Children.Add((UIElement) this.Copy("Устройства · Windows Update · проверенные источники", 13.0));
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
    // 90 ticks spaced 4 degrees apart around centre (160,160) between radii 139 and 151; the first
    // 25 ticks are red.
    for (int index = 0; index < 90; ++index)
    {
      double num = (double) index * Math.PI * 2.0 / 90.0;
      Line line = new Line()
      {
        X1 = 160.0 + Math.Cos(num) * 139.0,
        Y1 = 160.0 + Math.Sin(num) * 139.0,
        X2 = 160.0 + Math.Cos(num) * 151.0,
        Y2 = 160.0 + Math.Sin(num) * 151.0,
        Stroke = MainWindow.B(MainWindow.C(index < 25 ? "#FF4A52" : "#49434C")),
        StrokeThickness = 3.0
      };
      canvas.Children.Add((UIElement) line);
    }
    grid.Children.Add((UIElement) canvas);
    // The spin only runs when Windows client-area animation is enabled, honouring the user's
    // reduced-motion setting.
    if (running && SystemParameters.ClientAreaAnimation)
    {
      RotateTransform element = new RotateTransform();
      canvas.RenderTransform = (Transform) element;
      // One turn every 5 seconds, repeated until the page is replaced.
      element.BeginAnimation(RotateTransform.AngleProperty, (AnimationTimeline) new DoubleAnimation(0.0, 360.0, (Duration) TimeSpan.FromSeconds(5.0))
      {
        RepeatBehavior = RepeatBehavior.Forever
      });
    }
    Border border = new Border()
    {
      Width = 260.0,
      Height = 260.0,
      CornerRadius = new CornerRadius(130.0),
      BorderThickness = new Thickness(3.0),
      BorderBrush = MainWindow.B(MainWindow.C("#FF363D")),
      Background = (Brush) new RadialGradientBrush(MainWindow.C("#81131D"), MainWindow.C("#220C13")),
      Effect = (Effect) new DropShadowEffect()
      {
        Color = MainWindow.C("#FF303C"),
        BlurRadius = 22.0,
        ShadowDepth = 0.0,
        Opacity = 0.3
      }
    };
    Button button = new Button();
    button.Content = (object) (running ? "ПОИСК…" : "СКАНИРОВАТЬ");
    button.FontSize = 21.0;
    button.FontWeight = FontWeights.SemiBold;
    button.Background = (Brush) Brushes.Transparent;
    button.Foreground = (Brush) Brushes.White;
    button.BorderThickness = new Thickness(0.0);
    button.IsEnabled = !running;
    button.ToolTip = (object) "Начать реальную проверку устройств и обновлений";
    // The same full-scan action as the "Полная проверка" button.
    button.Click += (RoutedEventHandler) ((param0, param1) => this.StartScan(new Action715(busy: true, drivers: true, prompt: true), true));
    border.Child = (UIElement) button;
    grid.Children.Add((UIElement) border);
    header.Children.Add((UIElement) grid);
    this.scanStage713 = this.Copy(running ? "Windows собирает данные. Продолжительность зависит от компьютера и сети." : "Установка начнётся только после вашего выбора.", 13.0);
    this.scanStage713.HorizontalAlignment = HorizontalAlignment.Center;
    header.Children.Add((UIElement) this.scanStage713);
    if (running)
    {
      double width = 25.0;
      Thickness thickness = new Thickness(width, 20.0, width, 15.0);
      header.Children.Add((UIElement) new ProgressBar()
      {
        // An indeterminate bar is used because no completion fraction is available, as the text
        // below states.
        IsIndeterminate = true,
        Height = 4.0,
        Foreground = MainWindow.B(MainWindow.Red),
        Background = MainWindow.B(MainWindow.Panel2),
        Margin = thickness
      });
      header.Children.Add((UIElement) this.Copy("Процент не показывается: Windows не сообщает точную долю завершения поиска.", 13.0));
    }
    page.Children.Add((UIElement) header);
  }

  /// <summary>
  /// Adds an expander listing vendor pages for the scanned hardware; these are lookups, never
  /// installable updates.
  /// </summary>
  private void AddDriverSources715(StackPanel body, bool expanded = false)
  {
    StackPanel content = new StackPanel();
    content.Children.Add((UIElement) T("Официальные страницы для этого оборудования", 21.0, MainWindow.Text, FontWeights.SemiBold));
    content.Children.Add((UIElement) this.Copy("Это страницы подбора, а не подтверждённые обновления. Проверьте точную модель, ревизию платы, версию Windows и уже установленный драйвер. ElbeVio не запускает неподтверждённые пакеты автоматически.", 13.0));
    foreach (DriverSource715 source in DriverSources715.For(this.result))
    {
      // Copied into a loop-local variable so each button's handler captures its own source.
      DriverSource715 driverSource = source;
      StackPanel stackPanel = new StackPanel();
      stackPanel.Children.Add((UIElement) T(driverSource.Name, 17.0, MainWindow.Text, FontWeights.SemiBold));
      stackPanel.Children.Add((UIElement) this.Copy(driverSource.Reason, 12.0));
      Button child = SecondaryButton("Открыть официальный подбор", MainWindow.Accent);
      child.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
      child.Click += (RoutedEventHandler) ((param0, param1) =>
      {
        try
        {
          // Unlike OpenCatalog717, this URL is passed to the shell without the https check.
          Process.Start(new ProcessStartInfo()
          {
            FileName = driverSource.Url,
            UseShellExecute = true
          });
          Journal714.Record("driver.source_opened", "completed", driverSource.Name, new Dictionary<string, object>()
          {
            {
              "source_url",
              (object) driverSource.Url
            },
            {
              "reason",
              (object) driverSource.Reason
            },
            {
              "installation_confirmed",
              (object) false
            }
          });
        }
        catch (Exception ex)
        {
          this.Toast("Источник не открыт", ex.Message);
        }
      });
      stackPanel.Children.Add((UIElement) child);
      content.Children.Add((UIElement) this.PremiumCard((UIElement) stackPanel, "#1C1C25"));
    }
    Thickness thickness = new Thickness(0.0, 16.0, 0.0, 15.0);
    body.Children.Add((UIElement) new Expander()
    {
      Header = (object) "Источники производителя · видеокарта, чипсет, сеть и звук",
      Content = (object) content,
      IsExpanded = expanded,
      Foreground = MainWindow.B(MainWindow.Text),
      Margin = thickness
    });
  }

  /// <summary>
  /// Rebuilds the whole drivers page; every tab click calls it again, with the selected tab kept in
  /// driversTab719.
  /// </summary>
  private void ShowDrivers719()
  {
    // Without a result, or while a scan is busy, the scan screen is shown in place of the tabs.
    if (this.result == null || this.scanBusy713)
    {
      this.ShowDriverScan713(this.scanBusy713);
    }
    else
    {
      StackPanel page = this.PremiumPage();
      // Cleared before rebuilding so checkboxes from the previous render do not linger.
      this.findingChecks.Clear();
      page.Children.Add((UIElement) T("Драйверы вашего компьютера", 30.0, MainWindow.Text, FontWeights.SemiBold));
      var updates = DriverCandidates719.Updates(this.result);
      // The recommended count drives both the summary and the Update All button, so both use the
      // same predicate.
      int num = updates.Count<DriverCandidate719>((Func<DriverCandidate719, bool>) (c => DriverDisplay718.Recommended(c.Package, this.result)));
      page.Children.Add((UIElement) this.Copy("Устройств: " + (object) this.result.DriverRecords.Count + " · совместимых обновлений: " + (object) updates.Count + " · рекомендуемых: " + (object) num + " · необязательных: " + (object) (updates.Count - num), 13.0));
      WrapPanel tabs = new WrapPanel()
      {
        Margin = new Thickness(0.0, 16.0, 0.0, 16.0)
      };
      foreach (string key in new string[6]
      {
        "Updates",
        "Установленные",
        "Актуальные",
        "Gaming Components",
        "Не удалось подобрать",
        "Manual Sources"
      })
      {
        // Copied per iteration so each click handler sets its own tab name.
        string tab = key;
        Button button = SecondaryButton(tab, this.driversTab719 == tab ? MainWindow.Accent : MainWindow.Muted);
        button.Margin = new Thickness(0.0, 0.0, 10.0, 8.0);
        button.Click += (RoutedEventHandler) ((param0, param1) =>
        {
          this.driversTab719 = tab;
          this.ShowDrivers719();
        });
        tabs.Children.Add((UIElement) button);
      }
      page.Children.Add((UIElement) tabs);
      if (this.driversTab719 == "Актуальные")
      {
        List<DriverRecord> list = this.result.DriverRecords.Where<DriverRecord>((Func<DriverRecord, bool>) (d => DriverCandidates719.CurrentInCatalog(d, this.result))).ToList<DriverRecord>();
        page.Children.Add((UIElement) this.Copy("Версия равна или новее проверенного пакета в каталоге ElbeVio. Это сравнение с известным пакетом, а не подтверждение проверки всех сайтов производителей.", 13.0));
        if (list.Count == 0)
          page.Children.Add((UIElement) this.Empty("В каталоге нет достаточных данных для подтверждения актуальности. Все устройства остаются во вкладке «Установленные»."));
        foreach (DriverRecord driverRecord in list)
          page.Children.Add((UIElement) this.SimpleAlert(driverRecord.DeviceName, driverRecord.Version + " · " + driverRecord.Provider + " · " + MainWindow.Date719(driverRecord.Date), MainWindow.Green));
      }
      else if (this.driversTab719 == "Установленные")
      {
        this.ShowInstalled7140(page);
      }
      else
      {
        if (this.driversTab719 == "Manual Sources")
        {
          page.Children.Add((UIElement) this.Copy("Здесь только подбор для обнаруженного оборудования. Эти страницы не считаются обновлениями и не входят в Update All.", 13.0));
          this.AddDriverCatalog717(page);
          this.AddDriverSources715(page, true);
        }
        else if (this.driversTab719 == "Gaming Components")
        {
          this.ShowGamingComponents719(page);
        }
        else
        {
          if (this.driversTab719 == "Не удалось подобрать")
          {
            // "auto_resolve" findings are the ones for which no specific package was matched.
            List<Finding> list = this.result.Findings.Where<Finding>((Func<Finding, bool>) (f => f.AutomationMode == "auto_resolve")).ToList<Finding>();
            page.Children.Add((UIElement) this.Copy("Эти устройства уже проверены автоматически через доступные каналы, но конкретный совместимый пакет не найден. Они не входят в Update All и не считаются устаревшими без версии кандидата.", 13.0));
            if (list.Count == 0)
              page.Children.Add((UIElement) this.Empty("Все устройства либо получили конкретное обновление, либо не требуют ручного подбора."));
            foreach (Finding f in list)
            {
              // Loop-local copy so each source button opens its own finding's URL.
              Finding finding = f;
              StackPanel stackPanel = new StackPanel();
              stackPanel.Children.Add((UIElement) T(finding.Title, 18.0, MainWindow.Text, FontWeights.SemiBold));
              stackPanel.Children.Add((UIElement) this.Copy("Hardware ID: " + finding.HardwareId + "\n" + finding.Subtitle, 13.0));
              if (!string.IsNullOrWhiteSpace(finding.SourceUrl))
              {
                Button child = SecondaryButton("Открыть официальный источник", MainWindow.Accent);
                child.Click += (RoutedEventHandler) ((param0, param1) => this.OpenCatalog717(finding.SourceUrl, finding.Title));
                stackPanel.Children.Add((UIElement) child);
              }
              page.Children.Add((UIElement) this.PremiumCard((UIElement) stackPanel, "#1C1C25"));
            }
          }
          else
          {
            WrapPanel actions = new WrapPanel();
            Button button = SecondaryButton("Полная проверка", MainWindow.Accent);
            button.Click += (RoutedEventHandler) ((param0, param1) => this.StartScan(new Action715(busy: true, drivers: true, prompt: true), true));
            actions.Children.Add((UIElement) button);
            Button all = PrimaryButton("Update All · " + (object) num);
            // Disabled when no recommended update exists, so an empty selection is never started.
            all.IsEnabled = num > 0;
            all.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            // The selection is computed when the button is clicked, from the same updates list the
            // page counted.
            all.Click += (RoutedEventHandler) ((param0, param1) => this.RunDriverSelection719(all, updates.Where<DriverCandidate719>((Func<DriverCandidate719, bool>) (c => DriverDisplay718.Recommended(c.Package, this.result))).Select<DriverCandidate719, Finding>((Func<DriverCandidate719, Finding>) (c => c.Package)).ToList<Finding>()));
            actions.Children.Add((UIElement) all);
            Button optional = SecondaryButton("Установить всё, включая необязательные", MainWindow.Accent);
            optional.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            optional.IsEnabled = updates.Count > 0;
            // Packages for this computer only, and no beta, firmware or BIOS (DriverBatch720.Allowed).
            optional.Click += (RoutedEventHandler) ((param0, param1) => this.RunDriverSelection719(optional, updates.Where<DriverCandidate719>((Func<DriverCandidate719, bool>) (c => DriverBatch720.Allowed(c.Package, this.result, true))).Select<DriverCandidate719, Finding>((Func<DriverCandidate719, Finding>) (c => c.Package)).ToList<Finding>()));
            actions.Children.Add((UIElement) optional);
            // WinGet, OEM-agent and auto-resolve items are not part of Update All: they are installed
            // from the page that lists every official channel ("Установить всё официальное").
            Button channels = SecondaryButton("Все официальные каналы", MainWindow.Green);
            channels.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            channels.Click += (RoutedEventHandler) ((param0, param1) => this.ShowUpdatesLegacy());
            actions.Children.Add((UIElement) channels);
            page.Children.Add((UIElement) actions);
            ComboBox categories = new ComboBox()
            {
              ItemsSource = (IEnumerable) new string[13]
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
            page.Children.Add((UIElement) categories);
            TextBox query = new TextBox()
            {
              Padding = new Thickness(10.0),
              Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
              ToolTip = (object) "Поиск по устройству, версии, Hardware ID"
            };
            page.Children.Add((UIElement) query);
            StackPanel rows = new StackPanel();
            page.Children.Add((UIElement) rows);
            // Rows are paged in steps of 60 to keep the page light; "Показать ещё" adds another
            // 60.
            int shown = 60;
            // Declared first so the lambda can call itself from the "more" button.
            Action render = (Action) null;
            render = (Action) (() =>
            {
              rows.Children.Clear();
              string category = Convert.ToString(categories.SelectedItem);
              // A null query is treated as empty; surrounding spaces are ignored.
              string text = (query.Text ?? "").Trim();
              List<DriverCandidate719> visible = updates.Where<DriverCandidate719>((Func<DriverCandidate719, bool>) (c => DriverDisplay718.Matches(c.Package, category, text, this.result))).ToList<DriverCandidate719>();
              if (visible.Count == 0)
                rows.Children.Add((UIElement) this.Empty(this.DriverScanMessage719()));
              foreach (DriverCandidate719 candidate in visible.Take<DriverCandidate719>(shown))
                rows.Children.Add((UIElement) this.DriverRow719(candidate));
              // The "more" button appears only while hidden matches remain.
              if (visible.Count <= shown)
                return;
              Button more = SecondaryButton("Показать ещё", MainWindow.Muted);
              more.Click += (RoutedEventHandler) ((param0, param1) =>
              {
                shown += 60;
                render();
              });
              rows.Children.Add((UIElement) more);
            });
            categories.SelectionChanged += (SelectionChangedEventHandler) ((param0, param1) =>
            {
              // A filter change starts paging over from the first 60.
              shown = 60;
              render();
            });
            query.TextChanged += (TextChangedEventHandler) ((param0, param1) =>
            {
              shown = 60;
              render();
            });
            render();
            if (this.result.SourceErrors.Count > 0)
              page.Children.Add((UIElement) this.SimpleAlert("Driver service unavailable · часть источников недоступна", string.Join("; ", this.result.SourceErrors.Select<KeyValuePair<string, string>, string>((Func<KeyValuePair<string, string>, string>) (e => e.Key + ": " + e.Value))), MainWindow.Amber));
            if (!string.IsNullOrEmpty(WindowsUpdateAgent.LastSearchError))
              page.Children.Add((UIElement) this.SimpleAlert("Driver scan failed · Windows Update", WindowsUpdateAgent.LastSearchError, MainWindow.Amber));
          }
        }
      }
    }
  }

  /// <summary>
  /// Picks the empty-list explanation, checking causes from the most basic (no devices) to the most
  /// specific.
  /// </summary>
  private string DriverScanMessage719()
  {
    if (this.result.DriverRecords.Count == 0)
      return "Driver scan failed: Windows не вернула устройства. Повторите проверку.";
    if (!string.IsNullOrEmpty(WindowsUpdateAgent.LastSearchError))
      return "Driver scan failed: поиск Windows Update не завершён.";
    if (this.result.SourceErrors.Count > 0)
      return "Driver service unavailable: часть источников недоступна. Устройства доступны во вкладке «Установленные».";
    // Counts automatic-channel findings whose match is not installable, so they can be reported as
    // needing manual checking.
    int num = this.result.Findings.Count<Finding>((Func<Finding, bool>) (f => (f.AutomationMode == "windows_update" || f.AutomationMode == "verified_package") && !DriverCandidates719.Match(f, this.result).Installable));
    return num <= 0 ? "В проверенных каналах новых совместимых пакетов не найдено. Это не подтверждает актуальность всех версий на сайтах OEM. Устройства доступны во вкладке «Установленные»." : "Готовых совместимых пакетов нет. Кандидатов, требующих уточнения совместимости: " + (object) num + ". См. Manual Sources; устройства не скрыты.";
  }

  private static string Value719(string text) => !string.IsNullOrWhiteSpace(text) ? text : "не предоставлена источником";

  /// <summary>
  /// Values whose first 8 characters are digits are read as yyyyMMdd, e.g. "20230115..." becomes
  /// "2023-01-15"; anything else is shown as is.
  /// </summary>
  private static string Date719(string text)
  {
    return string.IsNullOrWhiteSpace(text) ? "не предоставлена" : (text.Length >= 8 && text.Take<char>(8).All<char>(new Func<char, bool>(char.IsDigit)) ? text.Substring(0, 4) + "-" + text.Substring(4, 2) + "-" + text.Substring(6, 2) : text);
  }

  private void ShowGamingComponents719(StackPanel body) => this.ShowComponents720(body);
}

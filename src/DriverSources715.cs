/*
 * Picks official vendor download pages that fit a scanned PC, and sorts findings into coarse
 * categories. For runs independent, case-insensitive substring checks on the manufacturer, model,
 * processor, driver names and providers, graphics text and hardware ids. As a result, one PC can
 * collect several entries; for example, an AMD processor with an NVIDIA card yields both NVIDIA
 * and AMD links. Category labels a finding by keywords in its title and subtitle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarsaTor
{
    public static class DriverSources715
    {
        public static List<DriverSource715> For(ScanResult scan)
        {
            var result = new List<DriverSource715>();
            // A null scan gives an empty list, not null.
            if (scan == null) return result;
            // Every driver name and provider is joined with the graphics text into one string, so
            // a single search covers all of them.
            string context = string.Join(" ", scan.DriverRecords.Select(x => x.DeviceName + " " + x.Provider)) + " " + scan.Graphics;
            string hardwareIds = string.Join(" ", scan.HardwareIds);
            if (DriverCoverage712.ManufacturerMatches(scan.Manufacturer, "Gigabyte") && scan.Model.IndexOf("B550M K", StringComparison.OrdinalIgnoreCase) >= 0)
                result.Add(new DriverSource715 { Name = "GIGABYTE · B550M K и выбор ревизии", Url = "https://www.gigabyte.com/Motherboard/B550M-K-rev-10/support", Reason = "Обнаружена плата " + scan.Model + ". Ссылка открывает ревизию 1.0: до скачивания выберите свою REV 1.0 / 1.1 / 1.2 по маркировке платы. Драйверы чипсета, сети и звука подбирайте для точной ревизии и Windows; страница не подтверждает наличие новой версии." });
            // This check is separate from the Gigabyte one. A Gigabyte B550M K board with an AMD
            // processor gets both that entry and this AMD chipset entry.
            if (scan.Model.IndexOf("B550", StringComparison.OrdinalIgnoreCase) >= 0 && scan.Processor.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                result.Add(new DriverSource715 { Name = "AMD · драйверы чипсета B550", Url = "https://www.amd.com/en/support/downloads/drivers.html/chipsets/am4/b550.html", Reason = "Обнаружена платформа AMD B550. Официальная страница показывает совместимые пакеты; сравните установленную версию перед обновлением. Не устанавливайте APU-драйвер только по названию процессора." });
            if (context.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 || hardwareIds.IndexOf("VEN_10DE", StringComparison.OrdinalIgnoreCase) >= 0)
                result.Add(new DriverSource715 { Name = "NVIDIA · Game Ready / Studio", Url = "https://www.nvidia.com/en-us/drivers/", Reason = "Обнаружено оборудование NVIDIA. На сайте выберите точную модель и Windows; Game Ready предназначен для игр." });
            // This match is broad. "AMD" in the driver text or the processor, or a VEN_1002
            // hardware id, adds it, so the B550 case above also receives this second AMD link.
            if (context.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || hardwareIds.IndexOf("VEN_1002", StringComparison.OrdinalIgnoreCase) >= 0 || scan.Processor.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                result.Add(new DriverSource715 { Name = "AMD · Radeon и чипсет Ryzen", Url = "https://www.amd.com/en/support/download/drivers.html", Reason = "Обнаружена платформа AMD. Официальный подбор проверяет совместимую графику, чипсет и версию Windows." });
            if (context.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 || hardwareIds.IndexOf("VEN_8086", StringComparison.OrdinalIgnoreCase) >= 0)
                result.Add(new DriverSource715 { Name = "Intel · графика, Wi-Fi и Bluetooth", Url = "https://www.intel.com/content/www/us/en/support/detect.html", Reason = "Обнаружены устройства Intel. Driver & Support Assistant подбирает обновления для поддерживаемого оборудования; покрытие не включает все модели." });
            // Each pair holds a manufacturer name and its support page. MSI is listed under two
            // names that share one URL, and every pair is tested against the manufacturer, so more
            // than one entry may be added.
            foreach (string[] m in new[] { new[] {"ASUS","https://www.asus.com/support/download-center/"}, new[] {"MSI","https://www.msi.com/support/"}, new[] {"Micro-Star","https://www.msi.com/support/"}, new[] {"ASRock","https://www.asrock.com/support/"}, new[] {"Acer","https://www.acer.com/us-en/support/drivers-and-manuals"}, new[] {"Dell","https://www.dell.com/support/home/en-us?app=drivers"}, new[] {"HP","https://support.hp.com/us-en/drivers"}, new[] {"Lenovo","https://pcsupport.lenovo.com/us/en/"} })
                if (DriverCoverage712.ManufacturerMatches(scan.Manufacturer, m[0])) result.Add(new DriverSource715 { Name = m[0] + " · драйверы модели ПК", Url = m[1], Reason = "Модель: " + scan.Manufacturer + " " + scan.Model + ". Драйверы производителя ПК учитывают особенности звука, сети, питания и периферии этой модели." });
            return result;
        }

        public static string Category(Finding f)
        {
            // Title and subtitle are lowercased together, which is why all keywords are lowercase.
            // The checks run in order and the first hit wins, so "NVIDIA BIOS update" is firmware,
            // not graphics.
            string s = (f.Title + " " + f.Subtitle).ToLowerInvariant();
            if (s.Contains("firmware") || s.Contains("bios")) return "firmware";
            if (new[] { "display", "nvidia", "radeon", "graphics" }.Any(s.Contains)) return "graphics";
            // "net " needs a following space, so text that ends in "net" with nothing after it
            // does not match this entry.
            if (new[] { "net ", "network", "ethernet", "wi-fi", "wireless", "bluetooth" }.Any(s.Contains)) return "network";
            if (new[] { "audio", "media", "sound" }.Any(s.Contains)) return "audio";
            // Anything unmatched, including an empty title and subtitle, falls into "other".
            return "other";
        }
    }
}

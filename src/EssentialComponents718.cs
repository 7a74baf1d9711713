/*
 * Adds a fixed set of game runtime components to a scan's findings as manual, unselected entries
 * with their download pages. The public Add walks the list, and the private overload skips any
 * title already present, so a second call adds nothing.
 */
using System;
using System.Linq;

namespace GarsaTor
{
    public static class EssentialComponents718
    {
        public static void Add(ScanResult scan)
        {
            foreach (string y in new[] { "2010", "2012", "2013", "2015–2022" })
                foreach (string arch in new[] { "x86", "x64" })
                    if (arch != "x64" || Environment.Is64BitOperatingSystem)
                        Add(scan, "Microsoft Visual C++ " + y + " " + arch, "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist", "Microsoft");
            Add(scan, ".NET Desktop Runtime", "https://dotnet.microsoft.com/download/dotnet", "Microsoft");
            Add(scan, "DirectX legacy runtime", "https://www.microsoft.com/download/details.aspx?id=35", "Microsoft");
            Add(scan, "NVIDIA PhysX", "https://www.nvidia.com/en-us/drivers/physx/physx-9-23-1019-driver/", "NVIDIA");
            Add(scan, "OpenAL", "https://www.openal.org/downloads/", "OpenAL");
        }
        static void Add(ScanResult scan, string name, string url, string vendor)
        {
            // Duplicates are detected by exact, case-sensitive title match only.
            if (scan.Findings.Any(f => f.Title == name)) return;
            scan.Findings.Add(new Finding { Title = name, Source = vendor, Kind = "Component", AutomationMode = "manual", SourceUrl = url, Selected = false, Subtitle = "Компонент для игр, не драйвер. Используйте только по требованию игры; существующую среду не переустанавливайте без причины." });
        }
    }
}

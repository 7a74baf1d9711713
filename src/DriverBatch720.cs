using System.Linq;
namespace GarsaTor { public static class DriverBatch720 { public static bool Allowed(Finding f,ScanResult scan,bool optional){return DriverPermits713.ForComputer(f,scan)&&!(new[]{"beta","бета","firmware","bios"}.Any(x=>(f.Title+" "+f.Subtitle+" "+f.Severity).ToLowerInvariant().Contains(x)))&&(optional||DriverDisplay718.Recommended(f,scan));} } }

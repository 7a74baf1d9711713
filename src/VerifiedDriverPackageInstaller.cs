/*
 * Verifies and installs vendor driver packages, and also holds a system-restore and driver-export
 * helper plus data holders for a system health snapshot. CreateManifest checks a finding's hash
 * and signer pins, then writes them with the package path, arguments, version, hardware ID and
 * target OS as an eight-line Base64 manifest. Install reads that manifest back, checks the target
 * OS and the package location, and then takes one of two paths. EXE and MSI files are checked by
 * hash, Authenticode signer and optional version, then run. CAB files are expanded and their
 * matching INFs are added with pnputil. The snapshot classes keep defaults and -1 markers until
 * filled, and they flatten to dictionaries with snake_case keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaTor {
	public static class VerifiedDriverPackageInstaller {
		public static string CreateManifest(GarsaTor.Finding finding, string packageFile, string operationId)
		{
			// Validation happens before anything is written, so a manifest never exists without a
			// 64-hex SHA-256, a non-blank subject and a 40–128 hex thumbprint.
			if (!Regex.IsMatch(finding.PackageSha256 ?? "", "^[a-fA-F0-9]{64}$")
				|| string.IsNullOrWhiteSpace(finding.SignerSubject)
				|| !Regex.IsMatch(finding.SignerThumbprint ?? "", "^[a-fA-F0-9]{40,128}$"))
				throw new InvalidOperationException("Для автоматической OEM-установки нужны SHA-256, Subject и отпечаток подписи.");
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Packages");
			Directory.CreateDirectory(dir);
			// The GUID keeps names unique even when the same operationId is used twice.
			var manifest = Path.Combine(dir, "manifest-" + operationId + "-" + Guid.NewGuid().ToString("N") + ".txt");
			// Each field is Base64 of its UTF-8 bytes, so a newline inside a value cannot shift
			// the fixed line order: path, hash, subject, thumbprint, arguments, version, hardware
			// ID, target OS. Null optional fields are stored as empty strings.
			File.WriteAllLines(manifest, new[] {
				EncodeField(packageFile), EncodeField(finding.PackageSha256), EncodeField(finding.SignerSubject), EncodeField(finding.SignerThumbprint),
				EncodeField(finding.InstallArguments ?? ""), EncodeField(finding.ExpectedFileVersion ?? ""), EncodeField(finding.HardwareId ?? ""), EncodeField(finding.TargetOs ?? "")
			}, Encoding.UTF8);
			return manifest;
		}

		public static int Install(string manifest)
		{
			var lines = File.ReadAllLines(manifest, Encoding.UTF8);
			// Fewer than eight lines means the manifest was truncated or not made by
			// CreateManifest. Malformed Base64 throws FormatException in DecodeField.
			if (lines.Length < 8) throw new InvalidOperationException("Повреждён манифест установки.");
			// The OS and architecture check runs before any file checks, so a package meant for
			// another target is never touched.
			if (!DriverCandidates719.TargetMatches(DecodeField(lines[7]), DriverCandidates719.Architecture(), DriverCandidates719.WindowsBuild()))
				throw new InvalidOperationException("Windows / архитектура не совпадают с пакетом.");
			var file = DecodeField(lines[0]); var sha = DecodeField(lines[1]); var subject = DecodeField(lines[2]); var thumb = DecodeField(lines[3]);
			var args = DecodeField(lines[4]); var expectedVersion = lines.Length > 5 ? DecodeField(lines[5]) : "";
			var hardwareId = lines.Length > 6 ? DecodeField(lines[6]) : "";
			// The trailing separator stops a sibling folder such as "Packages2" from passing the
			// prefix test. GetFullPath on the file collapses ".." first, so
			// "%LOCALAPPDATA%\GarsaTor\Packages\..\x.exe" becomes "...\GarsaTor\x.exe" and is
			// rejected.
			var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Packages")) + Path.DirectorySeparatorChar;
			file = Path.GetFullPath(file);
			if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) throw new InvalidOperationException("Пакет находится вне защищённой папки ElbeVio.");
			var ext = Path.GetExtension(file).ToLowerInvariant();
			// CAB packages go to their own path before Verify. There only the CAB hash is checked,
			// and the signer is pinned on the extracted catalogs.
			if (ext == ".cab") return InstallCabInf(file, sha, subject, thumb, hardwareId);
			Verify(file, sha, subject, thumb);
			if (!string.IsNullOrWhiteSpace(expectedVersion)) {
				var fvi = FileVersionInfo.GetVersionInfo(file);
				// ProductVersion is preferred and FileVersion is the fallback. The match is an
				// exact string match without case, so "1.2" and "1.2.0" count as different.
				var actual = string.IsNullOrWhiteSpace(fvi.ProductVersion) ? fvi.FileVersion : fvi.ProductVersion;
				if (!string.Equals(actual, expectedVersion, StringComparison.OrdinalIgnoreCase))
					throw new InvalidOperationException("Версия OEM-пакета " + actual + " не совпала с закреплённой " + expectedVersion + ".");
			}
			// Shell operators and line breaks in the stored arguments are refused for both MSI and
			// EXE.
			if (args.IndexOfAny(new[] {'&','|','<','>','\r','\n'}) >= 0)
				throw new InvalidOperationException("Аргументы установки заблокированы политикой безопасности.");
			ProcessStartInfo psi;
			// For MSI, non-empty arguments replace the default "/qn /norestart" entirely rather
			// than being appended to it.
			if (ext == ".msi") psi = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"), Arguments = "/i \"" + file + "\" " + (string.IsNullOrWhiteSpace(args) ? "/qn /norestart" : args), UseShellExecute = false, CreateNoWindow = true };
			else if (ext == ".exe") psi = new ProcessStartInfo { FileName = file, Arguments = RequiredExeArguments(args), UseShellExecute = false, CreateNoWindow = true };
			else throw new InvalidOperationException("Автоматически разрешены только подписанные EXE, MSI и CAB/INF.");
			using (var p = Process.Start(psi)) {
				// The limit is one hour (3,600,000 ms). A failed Kill is ignored, and the timeout
				// is thrown either way.
				if (!p.WaitForExit(3600000)) { try { p.Kill(); } catch {} throw new TimeoutException("Установщик не завершился за 60 минут."); }
				// Codes 3010 and 1641 are the standard Windows installer success-with-reboot
				// codes. They are returned alongside 0 so the caller can see that a restart is
				// needed.
				if (p.ExitCode != 0 && p.ExitCode != 3010 && p.ExitCode != 1641) throw new InvalidOperationException("Установщик завершился с кодом " + p.ExitCode + ".");
				return p.ExitCode;
			}
		}

		/// <summary>
		/// An EXE has no safe default switches, so blank arguments stop the install instead of
		/// launching an interactive or unknown mode.
		/// </summary>
		static string RequiredExeArguments(string args)
		{
			if (string.IsNullOrWhiteSpace(args))
				throw new InvalidOperationException("Для EXE не заданы проверенные аргументы производителя. Автоматическая установка запрещена.");
			return args;
		}

		/// <summary>
		/// For a .cab file (any case) only the hash is checked. Other files also need the pinned
		/// signer.
		/// </summary>
		public static void VerifyDownload(string file, string expectedSha, string expectedSubject, string expectedThumb)
		{
			VerifyHash(file, expectedSha);
			if (!string.Equals(Path.GetExtension(file), ".cab", StringComparison.OrdinalIgnoreCase)) VerifySignature(file, expectedSubject, expectedThumb);
		}
		/// <summary>
		/// The order is hash first, then AuthenticodeVerifier must report trust, and then the
		/// signing certificate must match both pins. Any mismatch throws, and nothing is returned
		/// on success.
		/// </summary>
		public static void Verify(string file, string expectedSha, string expectedSubject, string expectedThumb)
		{
			string actualSha;
			using (var sha = SHA256.Create()) using (var s = File.OpenRead(file)) actualSha = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
			if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SHA-256 OEM-пакета не совпал.");
			if (!AuthenticodeVerifier.IsTrusted(file)) throw new InvalidOperationException("Подпись OEM-пакета недействительна.");
			using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file))) {
				// Spaces are removed from the thumbprint. The subject is compared trimmed and
				// without case, while the full distinguished name must still match exactly.
				var thumb = (cert.Thumbprint ?? "").Replace(" ", "");
				if (!string.Equals(cert.Subject.Trim(), expectedSubject.Trim(), StringComparison.OrdinalIgnoreCase) || !string.Equals(thumb, expectedThumb, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Закреплённый издатель OEM-пакета не совпал.");
			}
		}
		static void VerifyHash(string file, string expectedSha)
		{
			string actualSha;
			using (var sha = SHA256.Create()) using (var s = File.OpenRead(file)) actualSha = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
			if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SHA-256 OEM-пакета не совпал.");
		}
		static void VerifySignature(string file, string expectedSubject, string expectedThumb)
		{
			if (!AuthenticodeVerifier.IsTrusted(file)) throw new InvalidOperationException("Подпись OEM-пакета недействительна.");
			using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file))) {
				var thumb = (cert.Thumbprint ?? "").Replace(" ", "");
				if (!string.Equals(cert.Subject.Trim(), expectedSubject.Trim(), StringComparison.OrdinalIgnoreCase) || !string.Equals(thumb, expectedThumb, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Закреплённый издатель OEM-пакета не совпал.");
			}
		}
		/// <summary>
		/// Returns the combined pnputil result. The extraction folder sits inside the package
		/// folder and is deleted in finally whether the install succeeds or fails.
		/// </summary>
		static int InstallCabInf(string file, string sha, string subject, string thumb, string hardwareId)
		{
			VerifyHash(file, sha);
			if (string.IsNullOrWhiteSpace(hardwareId)) throw new InvalidOperationException("CAB/INF нельзя установить без точного Hardware ID.");
			var extract = Path.Combine(Path.GetDirectoryName(file), "cab-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(extract);
			try {
				// expand -F:* extracts every file in the cabinet, with a ten-minute limit.
				Run("expand.exe", "-F:* \"" + file + "\" \"" + extract + "\"", 600000);
				var infs = Directory.GetFiles(extract, "*.inf", SearchOption.AllDirectories);
				var cats = Directory.GetFiles(extract, "*.cat", SearchOption.AllDirectories);
				// At least one INF and one catalog must be present. Otherwise there would be no
				// signed catalog to pin the signer on.
				if (infs.Length == 0 || cats.Length == 0) throw new InvalidOperationException("CAB не содержит полный INF/CAT драйверный пакет.");
				var needle = HardwareNeedle(hardwareId);
				var matched = false;
				var selected = new List<string>();
				foreach (var inf in infs) {
					var data = File.ReadAllText(inf, Encoding.Default);
					// A single Firmware-class INF rejects the whole CAB, even if other INFs match
					// the hardware.
					if (Regex.IsMatch(data, "(?im)^\\s*Class\\s*=\\s*Firmware\\s*$"))
						throw new InvalidOperationException("Автоустановка firmware/BIOS через CAB запрещена.");
					Regex.Replace(data.ToUpperInvariant(), "\\s+", "");
					// Tokens come from splitting on commas and line breaks, dropping any ";"
					// comment and trimming spaces and quotes. For example, "%Dev% = Inst,
					// PCI\VEN_8086&DEV_1234 ; x" gives the token "PCI\VEN_8086&DEV_1234", which
					// matches that hardware ID case-insensitively.
					var ids = data.Split(new[] {',','\r','\n'});
					if (System.Linq.Enumerable.Any(ids, token => {
						var clean = token.Split(new[] {';'})[0].Trim();
						return string.Equals(clean.Trim(new[] {'"'}), hardwareId, StringComparison.OrdinalIgnoreCase);
					})) { matched = true; selected.Add(inf); }
				}
				if (!matched) throw new InvalidOperationException("Hardware ID компьютера не найден внутри INF-пакета.");
				// Every extracted catalog must carry the pinned signer, not only those belonging
				// to the selected INFs.
				foreach (var cat in cats) VerifySignature(cat, subject, thumb);
				// The overall result starts at 259 and stays there only if every pnputil run
				// returned 259. A 0 replaces it, and a reboot code makes it 3010, which nothing
				// later lowers. For example, results 259, 0, 3010 give 259, then 0, then 3010.
				int overall = 259;
				foreach (var inf in selected) {
					int ec = Run("pnputil.exe", "/add-driver \"" + inf + "\" /install", 3600000);
					if (ec != 0 && ec != 259 && ec != 3010 && ec != 1641)
						throw new InvalidOperationException("PnPUtil завершился с кодом " + ec);
					if (ec == 3010 || ec == 1641) overall = 3010;
					else if (ec == 0 && overall != 3010) overall = 0;
				}
				if (overall != 0 && overall != 259 && overall != 3010 && overall != 1641)
					throw new InvalidOperationException("PnPUtil завершился с кодом " + overall + ".");
				return overall;
			} finally { try { Directory.Delete(extract, true); } catch {} }
		}
		/// <summary>
		/// Uppercases the ID and removes all whitespace, so " pci\ven_1 " becomes "PCI\VEN_1".
		/// </summary>
		static string HardwareNeedle(string id) { return Regex.Replace((id ?? "").ToUpperInvariant(), "\\s+", ""); }
		/// <summary>
		/// Returns the raw exit code and leaves judging it to the caller. It throws only if the
		/// process cannot be started or the timeout passes.
		/// </summary>
		static int Run(string file, string args, int timeout)
		{
			using (var p = Process.Start(new ProcessStartInfo { FileName = file, Arguments = args, UseShellExecute = false, CreateNoWindow = true })
				?? throw new InvalidOperationException("Windows не запустила " + file + ".")) {
				if (!p.WaitForExit(timeout)) { try { p.Kill(); } catch {} throw new TimeoutException(file + " не завершился вовремя."); }
				return p.ExitCode;
			}
		}
		static string EncodeField(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
		/// <summary>
		/// An empty field decodes back to an empty string.
		/// </summary>
		static string DecodeField(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
	}

	public static class NativeTasks {
		/// <summary>
		/// Calls CreateRestorePoint on the WMI SystemRestore class in root\default. A missing
		/// output or ReturnValue is treated as failure code 1, and any non-zero code throws.
		/// </summary>
		public static void CreateRestorePoint()
		{
			var scope = new ManagementScope(@"\\localhost\root\default");
			scope.Connect();
			using (var cls = new ManagementClass(scope, new ManagementPath("SystemRestore"), null))
			using (var input = cls.GetMethodParameters("CreateRestorePoint")) {
				input["Description"] = "ElbeVio checkpoint"; input["RestorePointType"] = 12; input["EventType"] = 100;
				using (var output = cls.InvokeMethod("CreateRestorePoint", input, null)) {
					var code = output == null || output["ReturnValue"] == null ? 1U : Convert.ToUInt32(output["ReturnValue"]);
					if (code != 0) throw new InvalidOperationException("Windows не создала точку восстановления. Код: " + code + ". Проверьте, включена ли защита системы.");
				}
			}
		}
		/// <summary>
		/// Exports drivers with pnputil "/export-driver *" into the folder, creating it first. It
		/// waits with no time limit and throws on a non-zero exit code.
		/// </summary>
		public static void BackupDrivers(string destination)
		{
			Directory.CreateDirectory(destination);
			var psi = new ProcessStartInfo {
				FileName = "pnputil.exe",
				Arguments = "/export-driver * \"" + destination + "\"",
				UseShellExecute = false,
				CreateNoWindow = false
			};
			var p = Process.Start(psi);
			p.WaitForExit();
			if (p.ExitCode != 0) throw new InvalidOperationException("Windows не смогла экспортировать драйверы. Код: " + p.ExitCode);
		}
	}


	/// <summary>
	/// Holds one disk's details, with display defaults until filled. ToDictionary maps the fields
	/// to snake_case keys.
	/// </summary>
	public sealed class CareDiskInsight75 {
		public string Model = "Накопитель";
		public string InterfaceType = "—";
		public string MediaType = "—";
		public string Status = "Unknown";
		public bool FailurePredicted;
		public string Forecast = "Данных для прогноза недостаточно";
		public Dictionary<string, object> ToDictionary() { return new Dictionary<string, object> {
			{"model",Model},{"interface",InterfaceType},{"media",MediaType},{"status",Status},{"failure_predicted",FailurePredicted},{"forecast",Forecast}}; }
	}

	/// <summary>
	/// Holds one startup entry. ImpactScore and the Impact text are separate fields, and nothing
	/// here keeps them in step.
	/// </summary>
	public sealed class CareStartupInsight75 {
		public string Name = "Программа";
		public string Command = "";
		public string Location = "";
		public string Impact = "Низкое";
		public int ImpactScore;
		public Dictionary<string, object> ToDictionary() { return new Dictionary<string, object> {
			{"name",Name},{"command",Command},{"location",Location},{"impact_score",ImpactScore},{"impact",Impact}}; }
	}

	/// <summary>
	/// The list references are readonly but their contents can change. Numeric fields that start at
	/// -1 mean "not measured", and the summaries print a dash or a placeholder for them.
	/// </summary>
	public sealed class CareInsightsSnapshot75 {
		public readonly List<CareDiskInsight75> Disks = new List<CareDiskInsight75>();
		public readonly List<CareStartupInsight75> Startup = new List<CareStartupInsight75>();
		public readonly List<string> LegacyRuntimes = new List<string>();
		public readonly List<string> GraphicsAdapters = new List<string>();
		public readonly List<string> Recommendations = new List<string>();
		public int? HealthScore;
		public string HealthLabel = "Нет данных";
		public string Forecast = "Система стабильна по доступным данным Windows";
		public bool BatteryPresent;
		public int BatteryCharge = -1;
		public long BatteryDesignCapacity;
		public long BatteryFullCapacity;
		public int BatteryCycles = -1;
		public double BatteryWearPercent = -1;
		public int AppCrashes;
		public int AppHangs;
		public int UnexpectedShutdowns;
		public int BlueScreens;
		public int KernelPowerEvents;
		public long PulseLatencyMs = -1;
		public long GatewayLatencyMs = -1;
		public double DpcLoadPercent = -1;
		public int AudioDevices;
		public int AudioDeviceErrors;
		public long GraphicsQueryMs = -1;
		public int DotNetRelease;
		public string DotNetState = "Не определено";
		public string DirectXVersion = "Не определено";
		public string GraphicsServices = "Не определено";
		public string HealthText {
			// A null score shows as "Нет данных". For example, 82 shows as "82 / 100".
			get { return HealthScore.HasValue ? HealthScore.Value + " / 100" : "Нет данных"; }
		}
		/// <summary>
		/// ToArray copies each list when this is called, so later changes to the snapshot do not
		/// show up in a dictionary already built.
		/// </summary>
		public Dictionary<string, object> ToDictionary() { return new Dictionary<string, object> {
			{"health_score",HealthScore},{"health_label",HealthLabel},{"forecast",Forecast},
			{"disks",Disks.Select(x=>x.ToDictionary()).ToArray()},
			{"battery",new Dictionary<string, object>{{"present",BatteryPresent},{"charge_percent",BatteryCharge},{"design_capacity",BatteryDesignCapacity},{"full_capacity",BatteryFullCapacity},{"cycles",BatteryCycles},{"wear_percent",BatteryWearPercent}}},
			{"startup",Startup.Select(x=>x.ToDictionary()).ToArray()},
			{"latency",new Dictionary<string,object>{{"pulse_ms",PulseLatencyMs},{"gateway_ms",GatewayLatencyMs},{"dpc_load_percent",DpcLoadPercent},{"audio_devices",AudioDevices},{"audio_errors",AudioDeviceErrors},{"graphics_query_ms",GraphicsQueryMs}}},
			{"stability",new Dictionary<string, object>{{"app_crashes",AppCrashes},{"app_hangs",AppHangs},{"unexpected_shutdowns",UnexpectedShutdowns},{"blue_screens",BlueScreens},{"kernel_power",KernelPowerEvents}}},
			{"runtimes",new Dictionary<string, object>{{"dotnet_release",DotNetRelease},{"dotnet_state",DotNetState},{"legacy",LegacyRuntimes.ToArray()}}},
			{"graphics",new Dictionary<string, object>{{"adapters",GraphicsAdapters.ToArray()},{"services",GraphicsServices},{"directx",DirectXVersion}}},
			{"recommendations",Recommendations.ToArray()}
		}; }
		public string BatterySummary() {
			if(!BatteryPresent)return "Стационарный ПК или батарея не предоставила данные";
			// Wear is rounded to one decimal, so 23.456 prints as "23.5% износа".
			var wear=BatteryWearPercent>=0?Math.Round(BatteryWearPercent,1)+"% износа":"износ не определён";
			// Capacity is shown only when both the design and full values are positive, and it is
			// formatted as "full / design mWh".
			var cap=BatteryDesignCapacity>0&&BatteryFullCapacity>0?BatteryFullCapacity+" / "+BatteryDesignCapacity+" mWh":"ёмкость не предоставлена";
			return "заряд "+(BatteryCharge>=0?BatteryCharge+"%":"—")+" · "+wear+" · "+cap+" · циклы "+(BatteryCycles>=0?BatteryCycles.ToString():"—");
		}
		public string StabilitySummary() { return "сбои приложений "+AppCrashes+" · зависания "+AppHangs+" · аварийные перезагрузки "+UnexpectedShutdowns+" · BSOD "+BlueScreens; }
		/// <summary>
		/// A negative Pulse latency prints as "нет ответа", while negative gateway and DPC values
		/// print as a dash.
		/// </summary>
		public string LatencySummary() { return "Pulse "+(PulseLatencyMs>=0?PulseLatencyMs+" мс":"нет ответа")+" · шлюз "+(GatewayLatencyMs>=0?GatewayLatencyMs+" мс":"—")+" · DPC "+(DpcLoadPercent>=0?Math.Round(DpcLoadPercent,1)+"%":"—")+" · аудио ошибок "+AudioDeviceErrors; }
	}
}

/*
 * Decides whether an update is due, checks a downloaded package, and swaps the new executable in
 * for the installed one. EnsureCurrentVersion compares the announced LicenseClient.LatestVersion
 * with AppVersion and opens the update window when it is newer. VerifyDownloadedPackage checks
 * trust, the SHA-256 hash, the version and, in Authenticode mode, the pinned signer. ApplyUpdate
 * runs from the new copy: it copies its own executable over the target, keeps a ".previous"
 * backup, and starts the target with "--update-complete". On failure it restores the backup and
 * starts the target with "--update-recovery". CleanupAfterUpdate then deletes the backup and
 * leftover downloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;

namespace GarsaTor
{
    public static class ClientUpdater
    {
        public static bool EnsureCurrentVersion()
        {
            // An empty latest version or one not newer than the installed version counts as current. Returning
            // false tells the caller that an update dialog was shown instead.
            if (string.IsNullOrWhiteSpace(LicenseClient.LatestVersion) || Compare(LicenseClient.LatestVersion, LicenseClient.AppVersion) <= 0) return true;
            // ShowUpdate returns false once the dialog closes, whatever happened inside it.
            return ShowUpdate();
        }
        /// <summary>The update dialog stands apart so that the version check also runs where WPF can't load (the tests under Mono).</summary>
        static bool ShowUpdate()
        {
            var progress = new UpdateProgressWindow(true);
            // The dialog is owned by the main window only when that window is visible; otherwise
            // it opens without an owner.
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible) progress.Owner = Application.Current.MainWindow;
            progress.ShowDialog(); return false;
        }
        public static void CleanupAfterUpdate()
        {
            // The backup name is the running path plus ".previous", the same name ApplyUpdate
            // gives its backup.
            try { string current = Process.GetCurrentProcess().MainModule.FileName; string previous = current + ".previous"; if (File.Exists(previous)) File.Delete(previous); } catch { }
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Updates");
                if (!Directory.Exists(folder)) return;
                string current = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
                // The file now running is skipped because it cannot be deleted while it runs. The
                // try around each file keeps one locked file from stopping the rest.
                foreach (string file in Directory.GetFiles(folder, "ElbeVio-*.exe")) { try { if (!string.Equals(Path.GetFullPath(file), current, StringComparison.OrdinalIgnoreCase)) File.Delete(file); } catch { } }
                // The folder is removed only when no file or subfolder is left in it.
                if (Directory.GetFiles(folder).Length == 0 && Directory.GetDirectories(folder).Length == 0) Directory.Delete(folder);
            }
            catch { }
        }
        public static void ApplyUpdate(string target, int processId, string expectedVersion)
        {
            string backup = "";
            string tempPath = "";
            // This flag is set only once the checks pass. A failure in the waiting or validation
            // steps therefore does not relaunch anything.
            bool replacedOrAttempted = false;
            try
            {
                UpdateLog.Write("apply.begin", "target=" + target + "; expected=" + expectedVersion + "; old_pid=" + processId);
                // A processId of zero or less skips the wait for the old copy.
                if (processId > 0)
                {
                    Process old = null;
                    try { old = Process.GetProcessById(processId); }
                    catch (ArgumentException) { old = null; }
                    if (old != null)
                    {
                        using (old)
                        {
                            // The wait lasts at most 30 seconds before the update is abandoned
                            // with an IOException.
                            if (!old.WaitForExit(30000)) throw new IOException("Старая копия ещё работает. Закройте её и повторите обновление.");
                        }
                    }
                }

                // The new version's source is the executable of this running process.
                string current = Process.GetCurrentProcess().MainModule.FileName;
                target = Path.GetFullPath(target);
                if (!string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Целевой файл обновления должен иметь расширение EXE.");
                if (!File.Exists(target)) throw new InvalidOperationException("Установленная копия ElbeVio не найдена.");
                var installedIdentity = FileVersionInfo.GetVersionInfo(target);
                // The target passes if either ProductName or FileDescription equals "ElbeVio".
                if (installedIdentity.ProductName != "ElbeVio" && installedIdentity.FileDescription != "ElbeVio") throw new InvalidOperationException("Целевой файл не является ElbeVio.");
                // A target that is a reparse point, such as a symbolic link, is refused.
                if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Обновление через ссылку запрещено.");
                if (Compare(installedIdentity.ProductVersion, expectedVersion) >= 0) throw new InvalidOperationException("Уже установлена такая же или более новая версия.");

                replacedOrAttempted = true;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                tempPath = target + ".new";
                backup = target + ".previous";
                // Leftovers from an earlier attempt are removed; if that fails, the overwriting
                // copy below still replaces the ".new" file.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                try { if (File.Exists(backup)) File.Delete(backup); } catch { }
                // The ".new" file is created next to the target so the following replace or move
                // stays within one folder.
                File.Copy(current, tempPath, true);
                // A read-only flag carried over from the source would block the later replace, so
                // it is cleared.
                File.SetAttributes(tempPath, File.GetAttributes(tempPath) & ~FileAttributes.ReadOnly);
                if ((File.GetAttributes(target) & FileAttributes.ReadOnly) != 0) File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
                // The else branch covers a target that vanished after the earlier existence check.
                if (File.Exists(target))
                {
                    // File.Replace swaps the files and keeps the old one as the backup, ignoring
                    // metadata merge errors. When it is unsupported or fails with an IOException,
                    // two moves do the same job.
                    try { File.Replace(tempPath, target, backup, true); }
                    catch (PlatformNotSupportedException) { File.Move(target, backup); File.Move(tempPath, target); }
                    catch (IOException) { File.Move(target, backup); File.Move(tempPath, target); }
                }
                else File.Move(tempPath, target);

                string installedVersion = FileVersionInfo.GetVersionInfo(target).ProductVersion ?? "";
                // A mismatch here goes to the catch block, which restores the backup.
                if (Compare(installedVersion, expectedVersion) != 0) throw new InvalidOperationException("После замены обнаружена версия " + installedVersion + ", ожидалась " + expectedVersion + ".");
                UpdateLog.Write("apply.replaced", "installed=" + installedVersion + "; backup=" + backup);
                // The expected version is passed in quotes after "--update-complete".
                var process = Process.Start(new ProcessStartInfo { FileName = target, Arguments = "--update-complete \"" + expectedVersion + "\"", UseShellExecute = true });
                if (process == null) throw new InvalidOperationException("Windows не запустила новую версию после замены.");
                UpdateLog.Write("apply.launched", "pid=" + process.Id);
            }
            catch (Exception error)
            {
                UpdateLog.Write("apply.failed", error.ToString());
                // Only when a backup exists: whatever sits at the target is deleted, and the
                // backup is moved back.
                try { if (File.Exists(backup)) { if (File.Exists(target)) File.Delete(target); File.Move(backup, target); } } catch { }
                MessageBox.Show("Автоматическая замена не завершена:\n" + error.Message + "\n\nСтарая версия восстановлена, если это было возможно.", "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Error);
                // Whichever file now sits at the target, restored or new, is started with
                // "--update-recovery", but only if replacement had begun.
                try { if (replacedOrAttempted && File.Exists(target)) Process.Start(new ProcessStartInfo { FileName = target, Arguments = "--update-recovery", UseShellExecute = true }); } catch { }
            }
        }
        /// <summary>
        /// When both strings parse as versions, they compare numerically: "1.10" is greater than
        /// "1.9". Otherwise they fall back to an ordinal, case-insensitive string comparison.
        /// </summary>
        static int Compare(string a, string b)
        {
            var left = Normalize(a); var right = Normalize(b);
            if (left == null || right == null) return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            return left.CompareTo(right);
        }
        static Version Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Text from the first '-' or '+' onward is dropped, so "2.3.1-beta" becomes "2.3.1". A
            // sign at position 0 is kept and then fails to parse.
            string text = value.Trim(); int suffix = text.IndexOfAny(new[] { '-', '+' }); if (suffix > 0) text = text.Substring(0, suffix);
            Version parsed; if (!Version.TryParse(text, out parsed)) return null;
            return new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        }
        public static void VerifyDownloadedPackage(string file)
        {
            UpdateTrust.VerifyPackage(file);
            // The expected hash must be exactly 64 hex characters before any file is hashed.
            if (!Regex.IsMatch(LicenseClient.UpdateSha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidOperationException("Сервер передал некорректный SHA-256.");
            // The hash is rendered as lowercase hex without dashes, the same format the regex
            // accepts.
            string actual; using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(file)) actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actual, LicenseClient.UpdateSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SHA-256 не совпал. Подменённый или повреждённый файл удалён.");
            string packageVersion = FileVersionInfo.GetVersionInfo(file).ProductVersion ?? "";
            // The package must carry exactly the version the server announced.
            if (Compare(packageVersion, LicenseClient.LatestVersion) != 0) throw new InvalidOperationException("Файл имеет версию " + packageVersion + ", а сервер объявил " + LicenseClient.LatestVersion + ". Публикация остановлена.");
            // Any mode other than "authenticode" finishes verification here.
            if (!string.Equals(LicenseClient.UpdateVerificationMode, "authenticode", StringComparison.OrdinalIgnoreCase)) return;
            if (string.IsNullOrWhiteSpace(LicenseClient.UpdateSignerSubject) || string.IsNullOrWhiteSpace(LicenseClient.UpdateSignerThumbprint)) throw new InvalidOperationException("Для режима Authenticode сервер не указал сертификат.");
            if (!AuthenticodeVerifier.IsTrusted(file)) throw new InvalidOperationException("Цифровая подпись обновления недействительна.");
            X509Certificate2 certificate;
            // CreateFromSignedFile throws for an unsigned file, and that is reported as a missing
            // signature.
            try { certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)); }
            catch { throw new InvalidOperationException("Обновление не имеет цифровой подписи."); }
            using (var signer = certificate)
            {
                // The thumbprint is compared upper-cased, with spaces removed, and
                // case-insensitively.
                string thumbprint = (signer.Thumbprint ?? "").Replace(" ", "").ToUpperInvariant();
                // Both the trimmed subject and the thumbprint must match the pinned values; a
                // mismatch in either one rejects the package.
                if (!string.Equals(signer.Subject.Trim(), LicenseClient.UpdateSignerSubject.Trim(), StringComparison.OrdinalIgnoreCase) || !string.Equals(thumbprint, LicenseClient.UpdateSignerThumbprint, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Издатель обновления не совпадает с закреплённым сертификатом.");
            }
        }
    }
}

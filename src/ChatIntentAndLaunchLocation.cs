/*
 * Two helpers: ChatIntent715 decides from a chat message whether diagnostics are being asked for,
 * and ClientLaunchLocation713 decides whether the client executable can run where it is or needs a
 * copy in a writable working folder. PrepareWorkingCopy drives the second: it checks temp
 * location, read-only state and folder writability, and only when needed makes a verified copy.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace GarsaTor
{
    public static class ChatIntent715
    {
        public static bool NeedsDiagnostics(string text)
        {
            // Case-insensitive search for any listed Russian or English keyword anywhere in the
            // text; null is treated as empty and yields false. Short Latin terms use word
            // boundaries, so "pc" inside a longer word does not match.
            return Regex.IsMatch(text ?? "", "(?i)(компьютер|\\bпк\\b|\\bpc\\b|\\bcpu\\b|\\bgpu\\b|\\bram\\b|\\bfps\\b|фпс|драйвер|видеокарт|процессор|оператив|памят|свободн.*мест|диагност|анализ.*(систем|игр|желез)|проверь|проверить|тормоз|лагает|перегрев|температур|ошибк|звук|wi-fi|вай.?фай|не работает|мой.*(диск|систем|ноутбук)|my (computer|laptop)|diagnos|game boost)");
        }
    }

    public static class ClientLaunchLocation713
    {
        private static bool IsWithin(string file, string root)
        {
            // A trailing separator is appended to both so that, for example, C:\Temp2\x does not
            // count as being inside C:\Temp, while C:\Temp itself does.
            var folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return (Path.GetFullPath(file).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A copy is needed when the file lies under the temporary root or carries the read-only
        /// attribute.
        /// </summary>
        public static bool NeedsWorkingCopy(string file, string temporaryRoot)
        {
            return IsWithin(file, temporaryRoot) || (File.GetAttributes(file) & FileAttributes.ReadOnly) != 0;
        }

        private static bool CanWriteFolder(string folder)
        {
            // A random name with CreateNew avoids clashing with an existing file, and
            // DeleteOnClose removes the probe when the stream closes. Only access and IO errors
            // mean not writable; other exceptions propagate.
            var probe = Path.Combine(folder, ".pulse-write-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var s = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    s.WriteByte(0);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        private static string Hash(string file)
        {
            // Base64 SHA-256 of the file contents, used to compare the original with its copy.
            using (var sha = SHA256.Create()) using (var s = File.OpenRead(file)) return Convert.ToBase64String(sha.ComputeHash(s));
        }

        public static string PrepareWorkingCopy(string file, string workingRoot, string temporaryRoot)
        {
            file = Path.GetFullPath(file); workingRoot = Path.GetFullPath(workingRoot);
            // Returns null when the file can be used in place, which callers must handle.
            if (!NeedsWorkingCopy(file, temporaryRoot) && CanWriteFolder(Path.GetDirectoryName(file))) return null;
            // The working root is rejected when it lies inside the temporary root, or, once
            // created, when it is a reparse point.
            if (IsWithin(workingRoot, temporaryRoot)) throw new IOException("Рабочая папка должна находиться вне временной папки Windows.");
            Directory.CreateDirectory(workingRoot);
            if ((File.GetAttributes(workingRoot) & FileAttributes.ReparsePoint) != 0) throw new IOException("Рабочая папка не должна быть ссылкой.");
            // Each call gets a fresh run-<guid> folder, so earlier copies are never overwritten;
            // the copy is always named ElbeVio.exe and its attributes are reset to Normal.
            var folder = Path.Combine(workingRoot, "run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var copy = Path.Combine(folder, "ElbeVio.exe");
            File.Copy(file, copy, false); File.SetAttributes(copy, FileAttributes.Normal);
            // Content hashes must match and the new folder must be writable, otherwise an
            // IOException is thrown instead of returning the copy.
            if (Hash(file) != Hash(copy) || !CanWriteFolder(folder)) throw new IOException("Не удалось подготовить доступную для замены копию клиента.");
            return copy;
        }
    }
}

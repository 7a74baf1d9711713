/*
 * Checks a driver catalog entry before automatic installation and yields one readable message for
 * each rule it breaks, so an empty sequence means the entry passed. Being an iterator, nothing
 * runs until the caller enumerates it, and every applicable message is produced rather than
 * stopping at the first. Which checks apply depends on the exact AutomationMode string, compared
 * case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarsaTor {
    public static class DriverSafetyPolicy {
        public static IEnumerable<string> Validate(Finding item) {
            if (item == null) {
                // A null item yields only this message, and yield break stops before any member is
                // read.
                yield return "Empty catalog item.";
                yield break;
            }
            if (string.IsNullOrWhiteSpace(item.PublicId) || !item.PublicId.StartsWith("DRV-", StringComparison.OrdinalIgnoreCase))
                yield return item.Title + ": отсутствует постоянный DRV-ID.";
            if (item.AutomationMode == "verified_package") {
                // Requires exactly 64 hex digits, the length of a SHA-256 digest; a null value is
                // treated as empty and fails.
                if (!Regex.IsMatch(item.PackageSha256 ?? "", "^[a-fA-F0-9]{64}$"))
                    yield return item.Title + ": нет закреплённого SHA-256.";
                if (string.IsNullOrWhiteSpace(item.SignerSubject) || !Regex.IsMatch(item.SignerThumbprint ?? "", "^[a-fA-F0-9]{40,128}$"))
                    yield return item.Title + ": не закреплена цифровая подпись издателя.";
                if (string.IsNullOrWhiteSpace(item.HardwareId))
                    yield return item.Title + ": пакет драйвера не связан с точным Hardware ID.";
            }
            if (item.AutomationMode == "windows_update" && string.IsNullOrWhiteSpace(item.UpdateIdentity))
                yield return "Windows Update item has no identity.";
            if (item.AutomationMode == "oem_agent" && !new[] { "dell_dcu", "hp_hpia", "lenovo_tvsu" }.Contains(item.OemAgentKey, StringComparer.OrdinalIgnoreCase))
                yield return item.Title + ": OEM-агент не входит в разрешённый список.";
            // The package ID is read from OemAgentKey and must be 3 to 120 characters starting
            // with a letter or digit, so "Vendor.Tool" passes and ".Tool" fails.
            if (item.AutomationMode == "winget_package" && !Regex.IsMatch(item.OemAgentKey ?? "", "^[A-Za-z0-9][A-Za-z0-9._+\\-]{2,119}$"))
                yield return item.Title + ": отсутствует точный Package ID.";
            // Any mode outside this list, including null or a differently cased name that the
            // checks above did not apply to, is refused even when those checks passed.
            if (!new[] { "windows_update", "oem_agent", "verified_package", "auto_resolve", "winget_package" }.Contains(item.AutomationMode))
                yield return item.Title + ": канал автоустановки запрещён.";
        }
    }
}

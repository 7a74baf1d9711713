/*
 * Searches for and installs driver updates through the Windows Update Agent COM objects, reaching
 * every property and method by name through reflection. Search runs a query for uninstalled,
 * non-hidden drivers and turns each result into a WindowsUpdateItem; when the search only partly
 * succeeds it sets LastSearchError. Install repeats the same query, keeps the updates whose
 * UpdateID was selected, then downloads and installs them as one collection. It stores per-update
 * outcomes in LastOutcomes and the reboot flag in LastRebootRequired for the caller to read
 * afterwards. Explain turns an HRESULT and a result code into a user message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace GarsaTor
{
    // Windows Update Agent is a documented COM API, used here through late binding.
    public static class WindowsUpdateAgent
    {
        private const BindingFlags Get = BindingFlags.GetProperty;
        private const BindingFlags Set = BindingFlags.SetProperty;
        private const BindingFlags Call = BindingFlags.InvokeMethod;

        public static List<WindowsUpdateItem> Search()
        {
            // Cleared on each call so a warning from an earlier search isn't reported again.
            LastSearchError = "";
            var found = new List<WindowsUpdateItem>();
            object session = NewCom("Microsoft.Update.Session");
            object searcher = Invoke(session, "CreateUpdateSearcher", Call);
            // Setting Online is attempted but its failure is ignored; the search then runs with
            // the searcher's default.
            try { Invoke(searcher, "Online", Set, true); } catch { }
            object result = Invoke(searcher, "Search", Call, "IsInstalled=0 and IsHidden=0 and Type='Driver'");
            int rc = Convert.ToInt32(Invoke(result, "ResultCode", Get));
            // Result codes 2 and 3 are the API's succeeded and succeeded-with-errors. Any other
            // code stops the search with an exception, while 3 continues with a warning.
            if (rc != 2 && rc != 3) throw new InvalidOperationException("Windows Update не завершил поиск, код результата: " + rc);
            if (rc == 3) LastSearchError = "Windows Update вернул частичный результат. Часть источников могла быть недоступна.";
            object updates = Invoke(result, "Updates", Get);
            int updateCount = Convert.ToInt32(Invoke(updates, "Count", Get));
            for (int i = 0; i < updateCount; i++)
            {
                object update = Invoke(updates, "Item", Get, i);
                string title = Convert.ToString(Invoke(update, "Title", Get));
                object categories = Invoke(update, "Categories", Get);
                var catNames = new List<string>();
                int categoryCount = Convert.ToInt32(Invoke(categories, "Count", Get));
                for (int c = 0; c < categoryCount; c++)
                {
                    object cat = Invoke(categories, "Item", Get, c);
                    catNames.Add(Convert.ToString(Invoke(cat, "Name", Get)));
                }
                var item = new WindowsUpdateItem { Title = title, Categories = String.Join(",", catNames.ToArray()) };
                // Each optional property is read in its own try. A missing or failing property
                // leaves only that field at its default and doesn't drop the update.
                try { object identity = Invoke(update, "Identity", Get); item.UpdateId = Convert.ToString(Invoke(identity, "UpdateID", Get)); } catch { }
                try { item.HardwareId = Convert.ToString(Invoke(update, "DriverHardwareID", Get)); } catch { }
                try { item.Manufacturer = Convert.ToString(Invoke(update, "DriverManufacturer", Get)); } catch { }
                try { item.Model = Convert.ToString(Invoke(update, "DriverModel", Get)); } catch { }
                try { item.DriverClass = Convert.ToString(Invoke(update, "DriverClass", Get)); } catch { }
                try { item.BrowseOnly = Convert.ToBoolean(Invoke(update, "BrowseOnly", Get)); } catch { }
                try { item.AutoSelectOnWebSites = Convert.ToBoolean(Invoke(update, "AutoSelectOnWebSites", Get)); } catch { }
                try { item.IsAssigned = Convert.ToBoolean(Invoke(update, "IsAssigned", Get)); } catch { }
                // An update is optional when it is browse-only, or when it is neither
                // auto-selected nor assigned. For example, BrowseOnly false, AutoSelectOnWebSites
                // false and IsAssigned true gives false.
                item.IsOptional = item.BrowseOnly || (!item.AutoSelectOnWebSites && !item.IsAssigned);
                // The date is written in invariant yyyy-MM-dd form, independent of thread culture;
                // if it can't be read, Date stays unset.
                try { item.Date = Convert.ToDateTime(Invoke(update, "DriverVerDate", Get)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); } catch { }
                item.Version = DriverCandidates719.VersionFromTitle(title);
                item.IsDriver = true;
                found.Add(item);
            }
            return found;
        }

        public static string Explain(int hr, int code)
        {
            // Casting to uint makes a negative HRESULT print as eight hex digits: hr = -2147024891
            // becomes 0x80070005, which also matches the first case below.
            string hex = "0x" + ((uint)hr).ToString("X8");
            string plain;
            if ((uint)hr == 0x80070005) plain = "Windows отказала в доступе. Проверьте разрешение администратора и политику компьютера.";
            else if ((uint)hr == 0x80070422) plain = "Необходимая служба Windows отключена. Проверьте Центр обновления Windows.";
            else if ((uint)hr == 0x80070070) plain = "Недостаточно свободного места. Освободите место и повторите проверку.";
            else if ((uint)hr == 0x80240016) plain = "Другая установка выполняется или ожидается перезагрузка. Завершите её и повторите проверку.";
            else if ((uint)hr == 0x80240017) plain = "Пакет больше не применим к этому ПК. Выполните новый поиск.";
            else plain = "Windows не подтвердила установку. Подробный код сохранён; проверьте Центр обновления Windows.";
            return plain + " HRESULT " + hex + ", результат " + code + ".";
        }

        public static bool LastRebootRequired { get; private set; }
        /// <summary>
        /// Install replaces this list instead of clearing it, so a list obtained before a later
        /// Install keeps the earlier outcomes.
        /// </summary>
        private static List<WindowsUpdateOutcome> lastOutcomes = new List<WindowsUpdateOutcome>();
        public static List<WindowsUpdateOutcome> LastOutcomes { get { return lastOutcomes; } }

        public static int Install(IEnumerable<string> selectedIdentities)
        {
            LastRebootRequired = false;
            lastOutcomes = new List<WindowsUpdateOutcome>();
            // Ids are compared case-insensitively and duplicates collapse, so the count checked
            // below is the number of distinct ids.
            var selected = new HashSet<string>(selectedIdentities, StringComparer.OrdinalIgnoreCase);
            object session = NewCom("Microsoft.Update.Session");
            object searcher = Invoke(session, "CreateUpdateSearcher", Call);
            try { Invoke(searcher, "Online", Set, true); } catch { }
            // The search is repeated instead of reusing Search results, so only updates still
            // applicable now can be matched.
            object result = Invoke(searcher, "Search", Call, "IsInstalled=0 and IsHidden=0 and Type='Driver'");
            object updates = Invoke(result, "Updates", Get);
            object coll = NewCom("Microsoft.Update.UpdateColl");
            int available = Convert.ToInt32(Invoke(updates, "Count", Get));
            int accepted = 0;
            for (int i = 0; i < available; i++)
            {
                object update = Invoke(updates, "Item", Get, i);
                string title = Convert.ToString(Invoke(update, "Title", Get));
                string id = "";
                try { object identity = Invoke(update, "Identity", Get); id = Convert.ToString(Invoke(identity, "UpdateID", Get)); } catch { }
                if (!selected.Contains(id)) continue;
                try
                {
                    bool acceptedEula = Convert.ToBoolean(Invoke(update, "EulaAccepted", Get));
                    if (!acceptedEula) Invoke(update, "AcceptEula", Call);
                }
                catch { }
                Invoke(coll, "Add", Call, update);
                accepted++;
            }
            // Every selected id must still be found, or nothing is downloaded. With an empty
            // selection this check passes (0 equals 0) and the next line throws instead.
            if (accepted != selected.Count)
                throw new InvalidOperationException("Часть выбранных UpdateIdentity больше не применима. Повторите сканирование; установка не начата.");
            if (accepted == 0) throw new InvalidOperationException("Выбранные обновления больше не доступны. Выполните новое сканирование.");
            object downloader = Invoke(session, "CreateUpdateDownloader", Call);
            Invoke(downloader, "Updates", Set, coll);
            object download = Invoke(downloader, "Download", Call);
            int downloadCode = Convert.ToInt32(Invoke(download, "ResultCode", Get));
            // Per-update download results are checked before the overall code. One failed package
            // throws with its own HRESULT even when the overall result is 3.
            for (int i = 0; i < accepted; i++)
            {
                object d = Invoke(download, "GetUpdateResult", Call, i);
                int dc = Convert.ToInt32(Invoke(d, "ResultCode", Get));
                if (dc != 2)
                {
                    int dhr = Convert.ToInt32(Invoke(d, "HResult", Get));
                    throw new InvalidOperationException("Загрузка пакета: " + Explain(dhr, dc));
                }
            }
            if (downloadCode != 2 && downloadCode != 3)
                throw new InvalidOperationException("Windows Update не смог загрузить пакеты. Код результата: " + downloadCode + ".");
            // The same collection is installed, so index i in the install results refers to the
            // same update as coll.Item(i).
            object installer = Invoke(session, "CreateUpdateInstaller", Call);
            Invoke(installer, "Updates", Set, coll);
            object install = Invoke(installer, "Install", Call);
            // The overall install code is only logged; the return value counts per-update
            // successes.
            int code = Convert.ToInt32(Invoke(install, "ResultCode", Get));
            try { LastRebootRequired = Convert.ToBoolean(Invoke(install, "RebootRequired", Get)); } catch { }
            int confirmed = 0;
            for (int i = 0; i < accepted; i++)
            {
                object coreItem = Invoke(coll, "Item", Get, i);
                string title = Convert.ToString(Invoke(coreItem, "Title", Get));
                string id = "";
                try { object identity = Invoke(coreItem, "Identity", Get); id = Convert.ToString(Invoke(identity, "UpdateID", Get)); } catch { }
                int updateCode = 0; int updateHr = 0;
                // If a per-update result can't be read, its code and HResult stay 0 and the
                // outcome is recorded anyway.
                try { object updateResult = Invoke(install, "GetUpdateResult", Call, i); updateCode = Convert.ToInt32(Invoke(updateResult, "ResultCode", Get)); updateHr = Convert.ToInt32(Invoke(updateResult, "HResult", Get)); } catch { }
                var outcome = new WindowsUpdateOutcome { UpdateId = id, Title = title, ResultCode = updateCode, HResult = updateHr };
                lastOutcomes.Add(outcome);
                if (outcome.Succeeded) confirmed++;
            }
            UpdateLog.Write("windows_update.result", "result=" + code + "; confirmed=" + confirmed + "; reboot=" + LastRebootRequired);
            // Returns how many outcomes report Succeeded. This can be fewer than were installed,
            // and LastOutcomes holds the details for each one.
            return confirmed;
        }

        /// <summary>
        /// Passing true for throwOnError makes an unregistered ProgID throw instead of passing null
        /// to CreateInstance.
        /// </summary>
        private static object NewCom(string progId) { return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true)); }
        /// <summary>
        /// Only Search sets this: it is empty after a full success and holds a warning text after a
        /// partial one.
        /// </summary>
        public static string LastSearchError = "";
        private static object Invoke(object target, string member, BindingFlags flags, params object[] args)
        {
            // Late-bound call on the COM object's runtime type; the invariant culture keeps
            // argument conversion independent of locale.
            return target.GetType().InvokeMember(member, flags, null, target, args, CultureInfo.InvariantCulture);
        }
    }
}

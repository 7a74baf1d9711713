/*
 * Keeps the interface language, Russian or English, in a text file in local app data, read once by
 * the static constructor. Text chooses between the two strings given at a call site, so code-built
 * text follows Current at once. Apply walks an already built window and rewrites the Russian text
 * of text blocks and button contents. Translate tries an exact match in En, then substitutes every
 * Loose phrase it finds. An empty Current means no choice yet, which EnsureFirstRunLanguage
 * resolves with a dialog; Set and Toggle save the choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarsaTor
{
    /// <summary>Optional first-run language selection and visible UI translation.</summary>
    public static class PulseLocalization
    {
        /// <summary>
        /// The directory may not exist yet; Set creates it before writing.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","language.txt");
        public static string Current { get; private set; }
        static PulseLocalization() { Load(); }
        private static void Load()
        {
            // A missing or unreadable file yields empty, meaning no choice yet.
            try{Current=File.Exists(SettingsPath)?File.ReadAllText(SettingsPath,System.Text.Encoding.UTF8).Trim():"";}catch{Current="";}
            // Any other content, e.g. "de-DE" or a stray word, also counts as no choice, so the
            // first-run dialog appears again.
            if(Current!="en-US"&&Current!="ru-RU")Current="";
        }
        public static bool English{get{return Current=="en-US";}}
        /// <summary>
        /// An empty Current counts as Russian, so text produced before the first-run choice is
        /// Russian.
        /// </summary>
        public static string Text(string ru,string en){return English?en:ru;}
        public static void EnsureFirstRunLanguage()
        {
            if(Current!="")return;
            // Yes selects English; any other result selects Russian.
            var result=MessageBox.Show("Choose the interface language.\n\nYes — English\nNo — Русский","ElbeVio — Language / Язык",MessageBoxButton.YesNo,MessageBoxImage.Question);
            Set(result==MessageBoxResult.Yes?"en-US":"ru-RU");
        }
        public static void Toggle()
        {
            // Only Current changes and windows already built keep their text, which is why a
            // restart is suggested; the notice itself is shown in the new language.
            Set(English?"ru-RU":"en-US");
            MessageBox.Show(Text("Язык изменён. Перезапустите ElbeVio, чтобы обновить все открытые окна.","Language changed. Restart ElbeVio to refresh all open windows."),"ElbeVio",MessageBoxButton.OK,MessageBoxImage.Information);
        }
        public static void Set(string language)
        {
            // Anything other than "en-US" is stored as "ru-RU". The write is best effort, so if it
            // fails the choice lasts only for this run.
            Current=language=="en-US"?"en-US":"ru-RU";
            try{Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));File.WriteAllText(SettingsPath,Current,System.Text.Encoding.UTF8);}catch{}
        }
        /// <summary>
        /// Does nothing in Russian, since the source texts are Russian. Recursion follows the
        /// visual tree, so elements not yet in it, such as templated content that has not been
        /// applied, are not reached.
        /// </summary>
        public static void Apply(DependencyObject root)
        {
            if(!English||root==null)return;
            var w=root as Window;
            // Only titles containing the dash separator are touched, and only that one phrase is
            // replaced.
            if(w!=null&&w.Title.Contains(" — "))w.Title=w.Title.Replace("динамическая автоустановка драйверов","safe driver installation");
            var tb=root as TextBlock;
            // A data-bound text, or one built from several inlines, links or formatting, is left
            // as it is, since assigning Text would replace the binding or the inlines.
            if(tb!=null&&!System.Windows.Data.BindingOperations.IsDataBound(tb,TextBlock.TextProperty)&&tb.Inlines.Count<=1&&!(tb.Inlines.FirstInline is System.Windows.Documents.Span))tb.Text=Translate(tb.Text);
            var button=root as Button;
            if(button!=null)
            {
                // Plain string content goes through Translate, while a TextBlock label goes
                // through TranslateDecorated.
                if(button.Content is string)button.Content=Translate((string)button.Content);
                var label=button.Content as TextBlock;
                if(label!=null)label.Text=TranslateDecorated(label.Text);
            }
            int count=VisualTreeHelper.GetChildrenCount(root);
            for(int i=0;i<count;i++)Apply(VisualTreeHelper.GetChild(root,i));
        }
        private static KeyValuePair<string,string> Pair(string ru,string en){return new KeyValuePair<string,string>(ru,en);}
        /// <summary>
        /// An exact match wins. Otherwise every Loose phrase is replaced in array order, so order
        /// matters: "Создать отчёт" becomes "Create report" before the bare "Создать" rule could
        /// turn it into "Create отчёт".
        /// </summary>
        private static string Translate(string value)
        {
            if(value==null)return value;
            string result;
            if(En.TryGetValue(value,out result))return result;
            foreach(var pair in Loose)
                if(value.IndexOf(pair.Key,StringComparison.Ordinal)>=0)value=value.Replace(pair.Key,pair.Value);
            return value;
        }
        /// <summary>
        /// For labels ending in three spaces followed by an En key, only that trailing key is
        /// swapped and the prefix and spaces are kept, e.g. "X   Драйверы" becomes "X   Drivers".
        /// Other labels fall back to Translate.
        /// </summary>
        private static string TranslateDecorated(string value)
        {
            if(string.IsNullOrWhiteSpace(value))return value;
            foreach(var pair in En)
                if(value.EndsWith("   "+pair.Key,StringComparison.Ordinal))return value.Substring(0,value.Length-pair.Key.Length)+pair.Value;
            return Translate(value);
        }
        /// <summary>
        /// Whole-string translations compared ordinally, so case and surrounding spaces must match
        /// exactly.
        /// </summary>
        private static readonly Dictionary<string,string> En=new Dictionary<string,string>(StringComparer.Ordinal)
        {
            {"Центр ПК","PC Center"},{"Драйверы","Drivers"},{"Оборудование","Hardware"},{"Диагностика","Diagnostics"},
            {"Обслуживание","Maintenance"},{"Безопасность","Security"},{"История","History"},{"Поддержка","Support"},
            {"Новости","News"},{"Игры","Games"},{"Аккаунт","Account"},{"Сканировать","Scan"},{"Готово","Ready"},
            {"ВЫБРАТЬ","SELECT"},{"Установить","Install"},{"Установить всё официальное","Install all official"},
            {"Админ-панель","Admin console"},{"БЕЗОПАСНЫЙ РЕЖИМ","SAFE MODE"},{"Язык интерфейса","Interface language"},
            {"Изменить язык","Change language"},{"Фоновая служба Windows","Windows background service"},
            {"Установить службу","Install service"},{"Анализ запущенных игр","Running game analysis"},
            {"Обновить анализ","Refresh analysis"},{"Запущенные игры не найдены.","No running games were found."}
        };
        /// <summary>
        /// Substring replacements applied in this order, with a longer phrase listed before any
        /// shorter one it contains.
        /// </summary>
        private static readonly KeyValuePair<string,string>[] Loose=new[]{
            Pair("Аккаунт и безопасность сеансов","Account and session security"),
            Pair("Лицензия навсегда привязана к этому компьютеру; перенос выполняет администратор","The license is bound to this PC; an administrator approves transfers"),
            Pair("ПОЛЬЗОВАТЕЛЬ","USER"),Pair("ТАРИФ","PLAN"),Pair("ВЕРСИЯ","VERSION"),Pair("ID компьютера","Computer ID"),
            Pair("Возможности тарифа","Plan features"),Pair("Управление устройствами и лицензией","Manage devices and license"),
            Pair("Завершить другие сеансы","Sign out other sessions"),Pair("Поддержка и отчёты","Support and reports"),
            Pair("Специалист онлайн","Online specialist"),Pair("Полный диагностический отчёт","Full diagnostic report"),
            Pair("Новое обращение","New support request"),Pair("Личный кабинет и сеансы","Account portal and sessions"),
            Pair("Новости и уведомления","News and notifications"),Pair("Новых публикаций нет","No new posts"),
            Pair("Проверка выполняется раз в минуту","Checked once per minute"),Pair("Состояние компьютера","Computer health"),
            Pair("Официальные обновления","Official updates"),Pair("Установить всё официальное","Install all official"),
            Pair("Ничего не выбрано","Nothing selected"),Pair("Проблемы устройств","Device issues"),
            Pair("КЛЮЧЕВЫЕ ДРАЙВЕРЫ","KEY DRIVERS"),Pair("Безопасная очистка","Safe cleanup"),
            Pair("Точка восстановления","Restore point"),Pair("Резервная копия драйверов","Driver backup"),
            Pair("Создать отчёт","Create report"),Pair("Открыть журнал","Open log"),Pair("Рекомендуется","Recommended"),
            Pair("Необязательно","Optional"),Pair("Критическое","Critical"),Pair("Проверено","Verified"),Pair("Установлено","Installed"),
            Pair("Ошибка","Error"),Pair("Отменено","Cancelled"),Pair("Осталось примерно","Estimated time left"),Pair("Проверяем","Checking"),
            Pair("Скачивание","Downloading"),Pair("Установка","Installing"),Pair("Готово","Ready"),Pair("Открыть","Open"),
            Pair("Создать","Create"),Pair("Обновить","Refresh"),Pair("Завершить","Sign out"),
            Pair("без ограничения","unlimited"),Pair("минут","minutes"),Pair("дней","days")
        };
    }
}

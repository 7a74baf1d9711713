/*
 * Tracks which news items each account has been notified about or has read, stored as a JSON file
 * per account. Alongside it is a one-time release tour window that pages through four feature
 * cards. NewsState712 loads to an empty state when the file is missing or unreadable, and each
 * Mark call saves at once, going through a temporary file. The tour shows only while its marker
 * file is absent. The marker is written when the user leaves the last page, and the window then
 * closes with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GarsaTor
{
    public sealed class NewsState712
    {
        /// <summary>
        /// Ids in Read are also put in Notified by MarkRead, so a read item never counts as
        /// un-notified.
        /// </summary>
        public List<string> Notified=new List<string>(),Read=new List<string>();
        /// <summary>
        /// When set, this folder replaces the default folder under local application data.
        /// </summary>
        public static string TestFolder;
        /// <summary>
        /// The path is recomputed on each access from the current account id; for example, account
        /// id 42 gives news-state-42.json, so switching accounts switches files.
        /// </summary>
        static string StatePath=>Path.Combine(TestFolder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor"),"news-state-"+LicenseClient.AccountId+".json");
        /// <summary>
        /// Uses the "id" entry if present, otherwise "slug"; a row with neither key makes the
        /// dictionary indexer throw.
        /// </summary>
        public static string Key(Dictionary<string,object> row)=>row.ContainsKey("id")?Convert.ToString(row["id"]):Convert.ToString(row["slug"]);
        public static NewsState712 Load()
        {try{return File.Exists(StatePath)?new JavaScriptSerializer().Deserialize<NewsState712>(File.ReadAllText(StatePath)):new NewsState712();}catch{return new NewsState712();}}
        /// <summary>
        /// Writing to a .tmp file first keeps the existing state file intact if serialization or
        /// the write fails; a leftover .tmp from an earlier run is simply overwritten.
        /// </summary>
        public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(StatePath));var temporary=StatePath+".tmp";File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(this));
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead.
            if(File.Exists(StatePath))File.Replace(temporary,StatePath,null);else File.Move(temporary,StatePath);}
        public bool ShouldNotify(string id)=>!Notified.Contains(id)&&!Read.Contains(id);
        /// <summary>
        /// Saves on every call, even when the id was already present; IO exceptions from Save reach
        /// the caller.
        /// </summary>
        public void MarkNotified(string id){if(!Notified.Contains(id))Notified.Add(id);Save();}
        public void MarkRead(string id){if(!Read.Contains(id))Read.Add(id);if(!Notified.Contains(id))Notified.Add(id);Save();}
    }
    public sealed class ReleaseTourWindow:Window
    {
        /// <summary>
        /// The marker does not depend on the account, so once it is written the tour is skipped for
        /// every account on this Windows user.
        /// </summary>
        static readonly string Marker=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","tour-7.13.6.seen");
        /// <summary>
        /// In each row the first string is the card title and the rest are bullets; the rows hold
        /// 5, 5, 5 and 6 strings, giving four pages.
        /// </summary>
        static readonly string[][] Features=new []{
            new[]{"Начните с состояния ПК","Четыре составляющие оценки, каждая объясняется","Свободное место, устройства, обновления и перезагрузка","Неизвестные показатели не заменяются выдуманным баллом","Запустите «Проверить компьютер» на главной странице"},
            new[]{"Драйверы по делу","Сначала показываются подходящие подтверждённые обновления","Проверяйте выбранные пакеты и источник перед установкой","Пробный доступ: по умолчанию до 5 начатых установок","Остаток лимита и результат видны в приложении"},
            new[]{"Подготовьте компьютер к игре","Выберите процесс запущенной игры","При необходимости включите производительное питание","Отметьте только те приложения, которые можно закрыть","Автовосстановление настроек после выхода из игры"},
            new[]{"Работа в фоне — под вашим контролем","Закрытие главного окна сворачивает ElbeVio к часам","Обновления и уведомления продолжают проверяться","Для остановки откройте меню значка → «Выйти полностью»","Состояние отдельной Windows-службы видно во вкладке «Служба»","Помощник и поддержка доступны без скачивания модели"}};
        /// <summary>
        /// page is the index into Features of the card currently shown.
        /// </summary>
        readonly Grid pages=new Grid();readonly TextBlock counter=new TextBlock();readonly Button next=new Button();int page;
        public static bool ShouldShow()=>!File.Exists(Marker);
        public ReleaseTourWindow()
        {
            PremiumTheme.Apply(this);Title="Что нового в ElbeVio 7.13";Width=900;Height=650;MinWidth=720;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;
            Background=B("#17151F");Foreground=System.Windows.Media.Brushes.White;
            var root=new Grid{Margin=new Thickness(34)};root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Content=root;
            var header=new Grid();header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            var titleStack=new StackPanel();titleStack.Children.Add(new TextBlock{Text="ELBEVIO 7.13",Foreground=B("#C2A7EF"),FontSize=12,FontWeight=FontWeights.Bold});
            titleStack.Children.Add(new TextBlock{Text="Ваш новый центр компьютера",FontSize=38,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,9,0,6)});
            titleStack.Children.Add(new TextBlock{Text="Четыре коротких шага: состояние, драйверы, игры и фоновая работа.",Foreground=B("#9DAEC8"),FontSize=14});
            header.Children.Add(titleStack);counter.Foreground=B("#91A6C5");counter.VerticalAlignment=VerticalAlignment.Top;counter.FontSize=13;Grid.SetColumn(counter,1);header.Children.Add(counter);
            root.Children.Add(header);
            pages.Margin=new Thickness(0,28,0,24);Grid.SetRow(pages,1);root.Children.Add(pages);
            var bottom=new Grid();bottom.ColumnDefinitions.Add(new ColumnDefinition());bottom.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            var provenance=new TextBlock{Text="Без обхода подписи · без скрытых установок · с журналом результата",Foreground=B("#7F93B2"),VerticalAlignment=VerticalAlignment.Center};
            bottom.Children.Add(provenance);next.Content="Продолжить";next.Width=170;next.Height=46;next.Cursor=System.Windows.Input.Cursors.Hand;next.Foreground=System.Windows.Media.Brushes.White;next.Background=B("#8E67BB");next.BorderThickness=new Thickness(0);next.FontWeight=FontWeights.SemiBold;next.Click+=Next;Grid.SetColumn(next,1);
            bottom.Children.Add(next);Grid.SetRow(bottom,2);root.Children.Add(bottom);
            ShowPage();
            // The window starts fully transparent and fades in over 280 ms once loaded.
            Opacity=0;Loaded+=(s,e)=>BeginAnimation(OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0,1,TimeSpan.FromMilliseconds(280)));
        }
        void ShowPage()
        {
            // The previous card is discarded and a new one is built for each page.
            pages.Children.Clear();var entry=Features[page];
            var card=new Border{Padding=new Thickness(28),CornerRadius=new CornerRadius(24),BorderBrush=B("#2B4264"),BorderThickness=new Thickness(1),Background=new System.Windows.Media.LinearGradientBrush(C("#30263D"),C("#211B2C"),35)};
            var stack=new StackPanel();stack.Children.Add(new TextBlock{Text=entry[0],FontSize=27,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,16)});
            // The title is skipped by string comparison with entry[0], so a bullet with the same
            // text as the title would be skipped too. Only the first bullet gets the alternate
            // mark background.
            bool first=true;foreach(var line in entry)if(line!=entry[0]){var row=new Grid{Margin=new Thickness(0,6,0,6)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(38)});row.ColumnDefinitions.Add(new ColumnDefinition());
                    var mark=new Border{Width=28,Height=28,CornerRadius=new CornerRadius(9),Background=B(first?"#2A315E":"#123C3B"),Child=new TextBlock{Text="✓",Foreground=B("#61E7CF"),HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,FontWeight=FontWeights.Bold}};row.Children.Add(mark);
                    var text=new TextBlock{Text=line,FontSize=16,Foreground=B("#DDE7F6"),VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap};Grid.SetColumn(text,1);row.Children.Add(text);stack.Children.Add(row);first=false;}
            // For example, page 0 shows "1 / 4". The button label changes on the last page, where
            // Next closes the window instead of advancing.
            card.Child=stack;pages.Children.Add(card);counter.Text=(page+1)+" / "+Features.Length;next.Content=page==Features.Length-1?"Открыть ElbeVio":"Дальше";
            // The card slides in from 25 px to the right over 260 ms while fading in over 220 ms.
            card.RenderTransform=new System.Windows.Media.TranslateTransform(25,0);card.Opacity=0;card.BeginAnimation(OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0,1,TimeSpan.FromMilliseconds(220)));
            ((System.Windows.Media.TranslateTransform)card.RenderTransform).BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,new System.Windows.Media.Animation.DoubleAnimation(25,0,TimeSpan.FromMilliseconds(260)));
        }
        void Next(object sender,RoutedEventArgs e)
        {
            // Advancing stops at the last index; only a click on the last page reaches the marker
            // write.
            if(page<Features.Length-1){page++;ShowPage();return;}
            // The marker holds a UTC round-trip timestamp. Failures are ignored, so the tour still
            // closes but will show again on the next check.
            try{Directory.CreateDirectory(Path.GetDirectoryName(Marker));File.WriteAllText(Marker,DateTime.UtcNow.ToString("O"));}catch{}
            // Setting DialogResult requires the window to have been opened with ShowDialog; it
            // also closes the dialog, and Close follows.
            DialogResult=true;Close();
        }
        /// <summary>
        /// Parses strings such as "#17151F" through ColorConverter; B wraps the result in a new
        /// brush on every call.
        /// </summary>
        static System.Windows.Media.Color C(string value)=>(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value);
        static SolidColorBrush B(string value)=>new SolidColorBrush(C(value));
    }
}

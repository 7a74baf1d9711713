/*
 * Hosts a single support window where the user chats with a specialist, attaches files or
 * screenshots, grants time-limited permission scopes and approves requested diagnostic actions one
 * at a time. A DispatcherTimer drives the work. It starts a conversation when none exists, then
 * calls PollAsync for new messages, conversation status and the remote-session record, and
 * PollActionsAsync for queued actions once consent is consented or active. PollAsync feeds
 * SetConversationClosed and UpdateRemote, which decide what the composer and consent controls
 * allow. Each action goes through a Yes/No dialog in HandleActionAsync, runs on a worker thread in
 * ExecuteAction, and reports every state change back to the server. A generation counter and
 * per-call captured ids keep late replies from an earlier conversation out of the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;


namespace GarsaTor
{
    /// <summary>
    /// The whole layout is built in code by Build. The controls are fields so the polling, consent
    /// and closing methods can change their text, visibility and enabled state after construction.
    /// </summary>
    public sealed class LiveSupportWindow : Window
    {
 /// <summary>
 /// Used only by ParseScopes to turn the scope JSON arrays in the remote-session record into string
 /// arrays. The length limit is raised to 8 MiB (8 × 1024 × 1024 characters).
 /// </summary>
 static readonly JavaScriptSerializer Json = new JavaScriptSerializer
        {
            MaxJsonLength = 8 * 1024 * 1024
        };
        /// <summary>
        /// The one open instance that ShowSingleton reuses. OnClosed sets it back to null, so the
        /// next ShowSingleton call builds a fresh window.
        /// </summary>
        static LiveSupportWindow current;
        readonly StackPanel messages = new StackPanel();
        readonly ScrollViewer messageScroll = new ScrollViewer();
        readonly TextBox compose = new TextBox();
        readonly TextBlock connection = new TextBlock();
        readonly TextBlock specialist = new TextBlock();
        readonly Border consentCard = new Border();
        readonly CheckBox diagnostics = new CheckBox();
        readonly CheckBox safeActions = new CheckBox();
        readonly CheckBox quickAssist = new CheckBox();
        readonly Button consentButton = new Button();
        readonly Button revokeButton = new Button();
        readonly Button sendButton = new Button();
        readonly Button attachButton = new Button();
        readonly Button shotButton = new Button();
        readonly Button newTicketButton = new Button();
        readonly ComboBox category = new ComboBox();
        /// <summary>
        /// Ticks every 5 seconds normally. PollAsync lengthens the interval after failures and
        /// restores 5 seconds after a successful poll.
        /// </summary>
        readonly DispatcherTimer pollTimer = new DispatcherTimer();
        /// <summary>
        /// Ids of remote actions already taken up by this window. They are added before the user is
        /// prompted, so a tick that fires while a dialog is open does not prompt twice for the same
        /// id. NewTicket clears the set.
        /// </summary>
        readonly HashSet<int> handledActions = new HashSet<int>();
        /// <summary>
        /// Zero or less means no conversation exists yet. The timer tick and StartAsync treat that
        /// as "start one", and every sending and attaching path returns early.
        /// </summary>
        int conversationId;
        /// <summary>
        /// Highest message id shown so far, sent as after_id so each poll only returns newer
        /// messages. It is reset to 0 when a new ticket starts.
        /// </summary>
        int lastMessageId;
        /// <summary>
        /// Key and state of the server's remote-session record as last seen by UpdateRemote. Empty
        /// strings mean no session. Consent, Revoke and OnClosed send this key, and
        /// PollActionsAsync only fetches actions while the state is consented or active.
        /// </summary>
        string remoteSessionKey = "";
        string remoteState = "";
        /// <summary>
        /// Re-entrancy guard for PollAsync. Timer ticks, Send, Consent, Revoke and the attach
        /// handlers can all start a poll, and only one may run at a time.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set while a message upload is in flight. Send uses it to ignore double clicks, and
        /// SetConversationClosed and NewTicket use it to keep the send button and ticket reset
        /// consistent.
        /// </summary>
        bool sending;
        /// <summary>
        /// Incremented by NewTicket. A poll remembers the value it started with and drops its
        /// result if the value has changed, so replies about the old conversation never reach the
        /// new one.
        /// </summary>
        int conversationGeneration;
        /// <summary>
        /// Set while StartAsync awaits the server, so overlapping ticks or NewTicket cannot create
        /// two conversations.
        /// </summary>
        bool starting;
        /// <summary>
        /// Set once in OnClosed. Every async path checks it after an await so nothing touches the
        /// UI or prompts the user after the window has closed.
        /// </summary>
        bool closing;
        bool conversationClosed;
        /// <summary>
        /// Count of consecutive failed polls, capped at 6. It sets the backoff interval in
        /// PollAsync and is reset to 0 on the next success.
        /// </summary>
        int pollFailures;
        /// <summary>
        /// Brings the existing window forward, restoring it if minimized and showing it if hidden,
        /// instead of opening a second one. Only the first call creates the window.
        /// </summary>
        public static void ShowSingleton()
        {
            if (current != null)
            {
                if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
                if (!current.IsVisible) current.Show();
                current.Activate();
                return;
            }
            current = new LiveSupportWindow();
            current.Show();
        }

        public LiveSupportWindow()
        {
            Title = "ElbeVio — специалист онлайн";
            Width = 1040;
            Height = 720;
            MinWidth = 900;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brush("#101116");
            Foreground = System.Windows.Media.Brushes.White;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            // Theme is applied before Build, so the controls created there are added after it.
            PremiumTheme.Apply(this);
            Build();
            pollTimer.Interval = TimeSpan.FromSeconds(5);
            // Each tick either starts a conversation or polls messages first and then actions. The
            // awaits run in order, so the action poll sees the remote state that the message poll
            // just wrote.
            pollTimer.Tick += async (s, e) =>
            {
 // Skips the whole tick while the license client asks for a pause in requests or after the window
 // has closed.
 if (closing || DateTime.UtcNow < LicenseClient.RequestPauseUntilUtc) return;
                // A failed StartAsync leaves conversationId at 0, so this line retries creation on
                // every later tick until it succeeds.
                if (conversationId <= 0) { await StartAsync(); return; }
                await PollAsync();
                await PollActionsAsync();
            };
            // The timer starts before the first StartAsync, so a tick can arrive while that call
            // is still awaiting. The starting flag makes such a tick return at once.
            Loaded += async (s, e) => { pollTimer.Start(); await StartAsync(); };
            Closed += OnClosed;
        }

        /// <summary>
        /// Ends the window's session. The key is copied before the fields are cleared, so the
        /// revoke request still names the session that was active. With no session there is nothing
        /// to revoke.
        /// </summary>
        async void OnClosed(object sender, EventArgs e)
        {
            closing = true;
            pollTimer.Stop();
            current = null;
            string key = remoteSessionKey;
            remoteSessionKey = "";
            remoteState = "";
            if (string.IsNullOrWhiteSpace(key)) return;
            try
            {
 // Any failure of the revoke call or of the history entry is swallowed, because the window is
 // already gone and has nowhere to report it.
 await Task.Run(() => LicenseClient.ApiPost("/support/remote/revoke", new Dictionary<string, object> { { "session_key", key } }));
                HistoryStore.Add("support_consent", "revoked", "window_closed");
            }
            catch {}
        }

        /// <summary>
        /// Lays out a header row of 78 px and a body. The body has a chat column on the left
        /// (messages plus composer) and a fixed 330 px scrolling side panel on the right with help
        /// cards, the category picker, the consent card and the assistant controls.
        /// </summary>
        void Build()
        {
            Grid root = new Grid { Background = Brush("#101116") };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(78) });
            root.RowDefinitions.Add(new RowDefinition());
            Content = root;
            Grid top = new Grid { Margin = new Thickness(28, 17, 28, 12) };
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel title = new StackPanel();
            title.Children.Add(new TextBlock { Text = "СПЕЦИАЛИСТ ELBEVIO", Foreground = Brush("#92DBB8"), FontSize = 10, FontWeight = FontWeights.Bold });
            title.Children.Add(new TextBlock { Text = "Онлайн-поддержка", FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 0) });
            top.Children.Add(title);
            StackPanel status = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            specialist.Text = "Соединение…";
            specialist.FontWeight = FontWeights.SemiBold;
            connection.Text = "Защищённый канал";
            connection.Foreground = Brush("#9D9BAE");
            connection.FontSize = 11;
            status.Children.Add(specialist);
            status.Children.Add(connection);
            Grid.SetColumn(status, 1);
            top.Children.Add(status);
            root.Children.Add(top);

            Grid body = new Grid { Margin = new Thickness(28, 0, 28, 28) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            Grid.SetRow(body, 1);
            root.Children.Add(body);
            Grid left = new Grid { Margin = new Thickness(0, 0, 14, 0) };
            left.RowDefinitions.Add(new RowDefinition());
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The messages panel lives inside this scroller. AddMessage scrolls it to the end
            // after each new bubble.
            messageScroll.Content = messages;
            messageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            messageScroll.Background = Brush("#0E1624");
            messageScroll.Padding = new Thickness(18);
            left.Children.Add(messageScroll);
            Grid composer = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            composer.ColumnDefinitions.Add(new ColumnDefinition());
            composer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            composer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
            composer.RowDefinitions.Add(new RowDefinition());
            composer.RowDefinitions.Add(new RowDefinition());
            compose.Height = 68;
            compose.AcceptsReturn = true;
            compose.TextWrapping = TextWrapping.Wrap;
            compose.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            compose.Background = Brush("#111B2D");
            compose.Foreground = System.Windows.Media.Brushes.White;
            compose.BorderBrush = Brush("#2A3A55");
            compose.Padding = new Thickness(12);
            // The text box spans both composer rows, so the file and snapshot buttons stack beside
            // it and the send button fills the third column at the same 68 px height.
            Grid.SetRowSpan(compose, 2);
            composer.Children.Add(compose);
            attachButton.Content = "Файл";
            StyleButton(attachButton, "#263C5B");
            attachButton.Height = 31;
            attachButton.Margin = new Thickness(8, 0, 0, 3);
            attachButton.Click += AttachFile;
            Grid.SetColumn(attachButton, 1);
            composer.Children.Add(attachButton);
            shotButton.Content = "Снимок";
            StyleButton(shotButton, "#263C5B");
            shotButton.Height = 31;
            shotButton.Margin = new Thickness(8, 3, 0, 0);
            shotButton.Click += AttachScreenshot;
            Grid.SetColumn(shotButton, 1);
            Grid.SetRow(shotButton, 1);
            composer.Children.Add(shotButton);
            sendButton.Content = "Отправить";
            StyleButton(sendButton, "#B7A0F4");
            sendButton.Height = 68;
            sendButton.Margin = new Thickness(10, 0, 0, 0);
            sendButton.Click += Send;
            Grid.SetColumn(sendButton, 2);
            Grid.SetRowSpan(sendButton, 2);
            composer.Children.Add(sendButton);
            Grid.SetRow(composer, 1);
            left.Children.Add(composer);
            body.Children.Add(left);

            ScrollViewer rightScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel right = new StackPanel();
            rightScroll.Content = right;
            Grid.SetColumn(rightScroll, 1);
            body.Children.Add(rightScroll);
            right.Children.Add(Card("Как это работает", "Специалист видит сообщения и отправленную вами диагностику. Доступ к действиям включается только после вашей галочки и автоматически завершается по таймеру сервера.", "#92DBB8"));
            StackPanel ticketPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 10) };
            ticketPanel.Children.Add(new TextBlock { Text = "КАТЕГОРИЯ ОБРАЩЕНИЯ", Foreground = Brush("#9D9BAE"), FontSize = 10, FontWeight = FontWeights.Bold });
            // Each entry is "code · label". StartAsync sends only the part before the first space,
            // so "license · …" becomes "license".
            string[] categories = {
                "general · Другое",
                "drivers · Драйверы",
                "update · Обновление ElbeVio",
                "license · Лицензия и оплата",
                "performance · Производительность",
                "windows · Ошибки Windows",
                "security · Безопасность"
            };
            foreach (string item in categories) category.Items.Add(item);
            category.SelectedIndex = 0;
            category.Height = 38;
            category.Margin = new Thickness(0, 7, 0, 0);
            ticketPanel.Children.Add(category);
            right.Children.Add(ticketPanel);
            newTicketButton.Content = "Создать новое обращение";
            StyleButton(newTicketButton, "#B7A0F4");
            // The new-ticket button sits in a third, auto-height composer row under the text box
            // and all three buttons. It stays collapsed until SetConversationClosed shows it for a
            // closed conversation.
            newTicketButton.Visibility = Visibility.Collapsed;
            newTicketButton.Margin = new Thickness(0, 0, 0, 12);
            newTicketButton.Click += NewTicket;
            Grid.SetColumnSpan(newTicketButton, 3);
            Grid.SetRow(newTicketButton, 2);
            composer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            composer.Children.Add(newTicketButton);
            consentCard.Background = Brush("#101927");
            consentCard.BorderBrush = Brush("#263651");
            consentCard.BorderThickness = new Thickness(1);
            consentCard.CornerRadius = new CornerRadius(16);
            consentCard.Padding = new Thickness(18);
            consentCard.Margin = new Thickness(0, 12, 0, 12);
            StackPanel consent = new StackPanel();
            consentCard.Child = consent;
            consent.Children.Add(new TextBlock { Text = "ВРЕМЕННОЕ СОГЛАСИЕ", Foreground = Brush("#FFB84D"), FontSize = 10, FontWeight = FontWeights.Bold });
            consent.Children.Add(new TextBlock { Text = "Помощь с компьютером", FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 7) });
            consent.Children.Add(new TextBlock { Text = "Вы сами выбираете доступ. Каждое действие всё равно потребует отдельного подтверждения.", Foreground = Brush("#9D9BAE"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 13) });
            // All three scope boxes start disabled. Only UpdateRemote enables the scopes a pending
            // request actually asks for.
            SetupCheck(diagnostics, "Диагностика и отчёты");
            SetupCheck(safeActions, "Безопасные действия");
            SetupCheck(quickAssist, "Запуск Microsoft Quick Assist");
            consent.Children.Add(diagnostics); consent.Children.Add(safeActions); consent.Children.Add(quickAssist);
            consentButton.Content = "Разрешить временно";
            StyleButton(consentButton, "#B7A0F4");
            consentButton.Margin = new Thickness(0, 12, 0, 7);
            consentButton.Click += Consent;
            consent.Children.Add(consentButton);
            revokeButton.Content = "Остановить доступ";
            StyleButton(revokeButton, "#44242D");
            revokeButton.Click += Revoke;
            // Hidden until UpdateRemote sees a remote session in any state. It is hidden again
            // whenever the session disappears.
            revokeButton.Visibility = Visibility.Collapsed;
            consent.Children.Add(revokeButton);
            right.Children.Add(consentCard);
            // This button opens the remote-help tool directly, without any consent step, unlike
            // the open_quick_assist action requested by a specialist.
            Button quick = Button("Открыть Quick Assist", "#21473E"); quick.Margin = new Thickness(0, 0, 0, 12);
            quick.Click += (s, e) => LaunchQuickAssist();
            right.Children.Add(quick);
            // When ticked, the last health assessment is converted into a context dictionary and
            // sent with the question. When unticked, the context is null.
            CheckBox includePcAi = new CheckBox { Content = "Передать ИИ результаты проверки и оборудование", IsChecked = true, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 0, 10) };
            right.Children.Add(includePcAi);
            right.Children.Add(new TextBlock { Text = "Выбранный внешний провайдер получит вопрос и отмеченный контекст. Запрос и ответ доступны администрации. Сначала выполните проверку в Центре ПК.", Foreground = Brush("#9AA8C2"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            Button assistant = Button("Pulse AI · разобрать проблему", "#45347A");
            assistant.Margin = new Thickness(0, 0, 0, 12);
            // Uses the composer text as the question, or a default request to analyse the PC check
            // when the box is empty. The composer is not cleared. The button stays disabled until
            // the answer or error is shown, and the heading depends on whether the assistant
            // reports its last mode as "ai".
            assistant.Click += async (s, e) => { assistant.IsEnabled = false; AddSystem("Pulse AI готовит разбор по приложенным данным…", "#7C9CFF"); try { string question = compose.Text.Trim(); if (string.IsNullOrWhiteSpace(question)) question = "Разбери результаты проверки моего ПК: факты, возможные причины и рекомендации по приоритету."; Dictionary<string, object> pcContext = includePcAi.IsChecked == true ? ComputerContext714.Health(ElbeVioCore.HealthAssessment.Last) : null; var answer = await PulseAi.Ask(new List<Dictionary<string, string>> { new Dictionary<string, string> { {"role","user"}, {"content",question} } }, pcContext); AddSystem((PulseAi.LastMode == "ai" ? "Pulse AI\n" : "Справка ElbeVio\n") + answer, "#AFC3FF"); } catch (Exception ex) { AddSystem(ex.Message, "#FF647C"); } finally { assistant.IsEnabled = true; } };
            right.Children.Add(assistant);
            right.Children.Add(Card("Конфиденциальность", "ElbeVio не предоставляет скрытый или постоянный доступ. Пароли, коды активации и файлы не передаются автоматически. Вы можете остановить помощь в любой момент.", "#7C5CFF"));
        }

        /// <summary>
        /// Creates a server conversation for the chosen category and then polls it once. On failure
        /// the status labels show the error and conversationId stays 0, so the next timer tick
        /// calls this again.
        /// </summary>
        async Task StartAsync()
        {
            // Returns early if a start is already running, the window is closing, or a
            // conversation already exists. This makes repeated calls from ticks and NewTicket
            // harmless.
            if (starting || closing || conversationId > 0) return;
            starting = true;
            try
            {
                connection.Text = "Создаём защищённый диалог…";
                string selectedCategory = Convert.ToString(category.SelectedItem);
                // Strips the display label. For example, "drivers · Драйверы" gives "drivers". A
                // value without a space is sent unchanged.
                if (selectedCategory.Contains(" ")) selectedCategory = selectedCategory.Substring(0, selectedCategory.IndexOf(' '));
                Dictionary<string, object> result = await Task.Run(() => LicenseClient.ApiPost("/support/conversations/start", new Dictionary<string, object>
                {
                    { "device_hash", LicenseClient.DeviceHash() },
                    { "subject", "Помощь с компьютером " + Environment.MachineName },
                    { "category", selectedCategory },
                    { "priority", "normal" },
                    { "context", new Dictionary<string, object> { { "device_name", Environment.MachineName }, { "windows", Environment.OSVersion.VersionString }, { "app_version", LicenseClient.AppVersion }, { "plan", LicenseClient.Plan }, { "device_id_short", LicenseClient.DeviceHash().Substring(0, 16) } } }
                }));
                // The window may have closed during the request. The new id is then dropped so no
                // UI is updated.
                if (closing) return;
                conversationId = Convert.ToInt32(result["conversation_id"]);
                connection.Text = "Диалог #" + conversationId + " · шифрование HTTPS";
                // Loads any messages and the remote-session state right away instead of waiting up
                // to 5 seconds for the next tick.
                await PollAsync();
            }
            catch (Exception ex)
            {
                // Errors during closing are ignored. Otherwise the error text is shown together
                // with a note that a retry will follow.
                if (!closing)
                {
                    specialist.Text = "Сервер поддержки недоступен";
                    connection.Text = ex.Message + " · повтор через несколько секунд";
                }
            }
            finally
            {
                starting = false;
            }
        }

        /// <summary>
        /// Sends the trimmed composer text to the current conversation. It is a no-op with no
        /// conversation, empty text, a closed conversation or a send already in flight.
        /// </summary>
        async void Send(object sender, RoutedEventArgs e)
        {
 string body = compose.Text.Trim();
            // The target is captured before the await, so the message goes to the conversation
            // that was open when the button was clicked even if NewTicket runs meanwhile.
            int target = conversationId;
            if (target <= 0 || body.Length == 0 || conversationClosed || sending) return;
            sending = true;
            sendButton.IsEnabled = false;
            try
            {
                await Task.Run(() => LicenseClient.ApiPost("/support/messages/send", new Dictionary<string, object>
                {
                    { "conversation_id", target },
                    { "body", body }
                }));
                // Clears the composer only if the conversation is unchanged and the user has not
                // edited the text during the upload. New typing is never lost.
                if (target == conversationId && compose.Text.Trim() == body) compose.Clear();
                await PollAsync();
            }
            catch (Exception ex)
            {
                // The composer is left as it was, so the user can retry with the same text.
                AddSystem("Сообщение не отправлено; текст сохранён: " + ex.Message, "#FF647C");
            }
            finally
            {
                sending = false;
                // The button is re-enabled only if a conversation exists and is still open,
                // because a poll during the send may have closed it.
                sendButton.IsEnabled = !conversationClosed && conversationId > 0;
            }
            await PollAsync();
        }

        /// <summary>
        /// Lets the user pick a file and uploads it to the current conversation. Errors, including
        /// the size limit, appear in a message box.
        /// </summary>
        async void AttachFile(object sender, RoutedEventArgs e)
        {
            if (conversationId <= 0 || conversationClosed) return;
            int target = conversationId;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Прикрепить файл к обращению",
                Filter = "Разрешённые файлы|*.png;*.jpg;*.jpeg;*.webp;*.txt;*.pdf;*.zip|Все файлы|*.*"
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var info = new FileInfo(dialog.FileName);
                // The size is checked before reading, so files over 5 MiB (5,242,880 bytes) are
                // never loaded into memory.
                if (info.Length > 5 * 1024 * 1024) throw new InvalidOperationException("Файл превышает 5 МБ.");
                byte[] bytes = File.ReadAllBytes(dialog.FileName);
                // Encoding and upload run on a worker thread with the conversation id captured
                // before the dialog opened. The MIME type comes from the extension only, not from
                // the content.
                await Task.Run(() => UploadBytes(target, info.Name, MimeFor(info.Extension), bytes));
                await PollAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Warns that the image may contain personal data and captures the primary screen only
        /// after an explicit Yes.
        /// </summary>
        async void AttachScreenshot(object sender, RoutedEventArgs e)
        {
            if (conversationId <= 0 || conversationClosed) return;
            int target = conversationId;
            if (MessageBox.Show("Снимок может содержать личную информацию. Отправить изображение текущего экрана специалисту?", "Отправка снимка", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                byte[] bytes = CaptureScreen();
                // The file name carries the local time to the second, for example
                // screenshot-20240101-093000.jpg.
                await Task.Run(() => UploadBytes(target, "screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jpg", "image/jpeg", bytes));
                await PollAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the bytes as Base64 inside the JSON body, which makes the payload about a third
        /// larger. A 3-byte input becomes 4 characters, so a 5 MiB file becomes about 7 MB of text.
        /// It can run off the UI thread because it touches no controls.
        /// </summary>
        Dictionary<string, object> UploadBytes(int target, string name, string mime, byte[] bytes)
        {
            return LicenseClient.ApiPost("/support/attachments", new Dictionary<string, object>
            {
                { "conversation_id", target },
                { "file_name", name },
                { "mime_type", mime },
                { "content_base64", Convert.ToBase64String(bytes) }
            });
        }

        /// <summary>
        /// Matching ignores case, so ".JPG" gives "image/jpeg". A null, empty or unlisted extension
        /// falls back to "application/octet-stream".
        /// </summary>
        static string MimeFor(string extension)
        {
            extension = (extension ?? "").ToLowerInvariant();
            if (extension == ".png") return "image/png";
            if (extension == ".jpg" || extension == ".jpeg") return "image/jpeg";
            if (extension == ".webp") return "image/webp";
            if (extension == ".txt") return "text/plain";
            if (extension == ".pdf") return "application/pdf";
            if (extension == ".zip") return "application/zip";
            return "application/octet-stream";
        }

        /// <summary>
        /// Captures only the primary monitor at its full bounds as a 24-bit image and returns it
        /// JPEG-encoded. Other monitors are not included.
        /// </summary>
        static byte[] CaptureScreen()
        {
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            if (screen == null) throw new InvalidOperationException("Основной экран не найден.");
            var bounds = screen.Bounds;
            using (var bitmap = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                // Copies from the screen's top-left, which can be negative or offset in
                // multi-monitor setups, into the bitmap starting at its origin.
                graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Fetches messages newer than lastMessageId and the conversation, specialist and
        /// remote-session status, then updates the chat, the closed state and the consent controls.
        /// Failures switch the timer to exponential backoff.
        /// </summary>
        async Task PollAsync()
        {
            // Only one poll runs at a time. Callers that hit the busy flag simply skip, and the
            // next tick catches up.
            if (closing || busy || conversationId <= 0) return;
            busy = true;
            int target = conversationId;
            // The conversation, generation and cursor are snapshotted before the await, so the
            // reply can later be checked against the state it was requested for.
            int generation = conversationGeneration;
            int after = lastMessageId;
            try
            {
                var result = await Task.Run(() => LicenseClient.ApiGet("/support/conversations/poll?conversation_id=" + target + "&after_id=" + after));
                // Drops the reply if the window closed or a new ticket started during the request.
                // Without this, old messages or a closed status would land in the new
                // conversation.
                if (closing || generation != conversationGeneration || target != conversationId) return;
                object rawMessages;
                if (result.TryGetValue("messages", out rawMessages) && rawMessages is System.Collections.IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        var message = item as Dictionary<string, object>;
                        if (message == null) continue;
                        // Messages are appended in the order the server lists them. The cursor
                        // keeps the largest id seen, so an out-of-order list still advances
                        // correctly.
                        int id = Convert.ToInt32(message["id"]);
                        AddMessage(Convert.ToString(message["sender_role"]), Convert.ToString(message.ContainsKey("sender_name") ? message["sender_name"] : ""), Convert.ToString(message["body"]), Convert.ToString(message["created_at"]));
                        lastMessageId = Math.Max(lastMessageId, id);
                    }
                }
                var conv = result.ContainsKey("conversation") ? result["conversation"] as Dictionary<string, object> : null;
                // A missing conversation object or status counts as "open". Only the word
                // "closed", in any letter case, closes the ticket.
                string convStatus = conv != null && conv.ContainsKey("status") ? Convert.ToString(conv["status"]) : "open";
                SetConversationClosed(string.Equals(convStatus, "closed", StringComparison.OrdinalIgnoreCase), conv != null && conv.ContainsKey("close_reason") ? Convert.ToString(conv["close_reason"]) : "");
                // With a count of zero the label shows that the request is waiting in the queue. A
                // closed ticket overrides both texts.
                int onlineSpecialists = result.ContainsKey("specialists_online") ? Convert.ToInt32(result["specialists_online"]) : 0;
                specialist.Text = conversationClosed ? "Обращение закрыто · архив" :
                    (onlineSpecialists > 0 ? "Специалистов онлайн: " + onlineSpecialists : "Запрос в очереди");
                var remote = result.ContainsKey("remote_session") ? result["remote_session"] as Dictionary<string, object> : null;
                // A closed conversation passes null, which clears the session fields and disables
                // consent even if the server still reports a session.
                UpdateRemote(conversationClosed ? null : remote);
                // A successful poll resets the backoff and the interval returns to 5 seconds.
                pollFailures = 0;
                pollTimer.Interval = TimeSpan.FromSeconds(5);
            }
            catch (Exception ex)
            {
                if (!closing)
                {
                    // The interval is 5 × 2^failures seconds, capped at 60. One failure gives 10
                    // s, two give 20 s, three give 40 s, and four or more give 60 s. The counter
                    // stops at 6, so it cannot grow without bound.
                    pollFailures = Math.Min(6, pollFailures + 1);
                    pollTimer.Interval = TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, pollFailures)));
                    connection.Text = "Переподключение через " + Math.Round(pollTimer.Interval.TotalSeconds) + " сек.: " + ex.Message;
                }
            }
            finally
            {
                // A poll from an earlier generation leaves busy alone. NewTicket has already
                // cleared the flag, and a newer poll may have set it again.
                if (generation == conversationGeneration) busy = false;
            }
        }

        /// <summary>
        /// Applies the closed or open state to the composer and ticket controls on every poll. The
        /// category picker is enabled only while closed, so the user can choose a category for the
        /// next ticket.
        /// </summary>
        void SetConversationClosed(bool closed, string reason)
        {
            bool wasClosed = conversationClosed;
            conversationClosed = closed;
            compose.IsReadOnly = closed;
            // The send button stays off while a send is in flight, even for an open conversation,
            // so a poll cannot re-enable it during an upload.
            sendButton.IsEnabled = !closed && !sending;
            attachButton.IsEnabled = !closed;
            shotButton.IsEnabled = !closed;
            category.IsEnabled = closed;
            newTicketButton.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
            // The notice and the session reset happen only on the open-to-closed transition, so
            // repeated polls of a closed ticket do not add the message again.
            if (closed && !wasClosed)
            {
                remoteSessionKey = "";
                remoteState = "";
                UpdateRemote(null);
                AddSystem("Обращение закрыто" + (String.IsNullOrWhiteSpace(reason) ? "." : ": " + reason) + " Архив сохранён; писать в него больше нельзя.", "#FFB84D");
            }
        }

        /// <summary>
        /// Starts a fresh conversation after the current one has closed, and is ignored otherwise
        /// or while starting or sending. It resets all per-conversation state before calling
        /// StartAsync with the newly selected category.
        /// </summary>
        async void NewTicket(object sender, RoutedEventArgs e)
        {
            if (!conversationClosed || starting || sending) return;
            // Bumping the generation makes any poll still in flight discard its reply. Clearing
            // busy lets the new conversation's first poll run without waiting for that stale
            // request.
            conversationGeneration++;
            busy = false;
            // Called while conversationClosed is still true, so it clears the session key and
            // state and resets the consent controls.
            UpdateRemote(null);
            compose.Clear();
            conversationId = 0;
            lastMessageId = 0;
            conversationClosed = false;
            // Action ids belong to the old conversation. Clearing them also means an id the server
            // reuses would be prompted again.
            handledActions.Clear();
            messages.Children.Clear();
            compose.IsReadOnly = false;
            sendButton.IsEnabled = true;
            attachButton.IsEnabled = true;
            shotButton.IsEnabled = true;
            category.IsEnabled = true;
            newTicketButton.Visibility = Visibility.Collapsed;
            // If creation fails, conversationId stays 0 and the timer retries it.
            await StartAsync();
        }

        /// <summary>
        /// Rebuilds the consent card from the server's remote-session record, or from null when
        /// there is none or the ticket is closed. A requested session enables only the scopes it
        /// asks for. Any other state shows the consented scopes read-only with the expiry time.
        /// </summary>
        void UpdateRemote(Dictionary<string, object> remote)
        {
            // Every call starts from all-unchecked and disabled checkboxes. Leftover state from a
            // previous session can never carry into consent; only the ticks the user set for the
            // same still-pending request survive the poll.
            bool pending = remote != null && !conversationClosed && remoteState == "requested" && Convert.ToString(remote["state"]) == "requested" && Convert.ToString(remote["session_key"]) == remoteSessionKey;
            // The user's ticks are read before the reset below. They survive only when both the
            // stored and the incoming state are "requested" with the same session key.
            bool[] ticked = { pending && diagnostics.IsChecked == true, pending && safeActions.IsChecked == true, pending && quickAssist.IsChecked == true };
            diagnostics.IsChecked = false;
            safeActions.IsChecked = false;
            quickAssist.IsChecked = false;
            diagnostics.IsEnabled = false;
            safeActions.IsEnabled = false;
            quickAssist.IsEnabled = false;
            // With no session, the stored key and state are cleared, so Consent, Revoke and
            // PollActionsAsync all become no-ops.
            if (remote == null || conversationClosed)
            {
                remoteSessionKey = "";
                remoteState = "";
                consentButton.IsEnabled = false;
                consentButton.Content = "Ожидается запрос специалиста";
                revokeButton.Visibility = Visibility.Collapsed;
                return;
            }
            // Stored unconditionally, so any state the server reports, including ones other than
            // requested, consented or active, becomes the current remoteState.
            remoteSessionKey = Convert.ToString(remote["session_key"]);
            remoteState = Convert.ToString(remote["state"]);
            var requested = ParseScopes(remote.ContainsKey("requested_scopes_json") ? remote["requested_scopes_json"] : null);
            // Only the "requested" state leaves the boxes editable. Every other state shows the
            // consented scopes with the boxes disabled.
            if (remoteState == "requested")
            {
                diagnostics.IsEnabled = requested.Contains("diagnostics");
                safeActions.IsEnabled = requested.Contains("safe_actions");
                quickAssist.IsEnabled = requested.Contains("quick_assist");
                // A tick is kept only if the scope is still requested. If the user ticked
                // diagnostics and the next request drops it, the box comes back disabled and
                // unticked.
                diagnostics.IsChecked = ticked[0] && diagnostics.IsEnabled; safeActions.IsChecked = ticked[1] && safeActions.IsEnabled; quickAssist.IsChecked = ticked[2] && quickAssist.IsEnabled;
                consentButton.IsEnabled = true;
                consentButton.Content = "Разрешить временно";
                revokeButton.Visibility = Visibility.Visible;
            }
            else
            {
                // For example, a consented list of ["diagnostics"] ticks only the first box, while
                // all three stay disabled.
                var consented = ParseScopes(remote.ContainsKey("consented_scopes_json") ? remote["consented_scopes_json"] : null);
                consentButton.IsEnabled = false;
                consentButton.Content = "Доступ активен до " + Convert.ToString(remote["expires_at"]);
                revokeButton.Visibility = Visibility.Visible;
                diagnostics.IsChecked = consented.Contains("diagnostics");
                safeActions.IsChecked = consented.Contains("safe_actions");
                quickAssist.IsChecked = consented.Contains("quick_assist");
            }
        }

        /// <summary>
        /// Parses a JSON string array into a case-sensitive set and skips blank items. For example,
        /// '["diagnostics","","safe_actions"]' gives two entries. A non-string, blank or malformed
        /// value gives an empty set.
        /// </summary>
        static HashSet<string> ParseScopes(object raw)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            string text = raw as string;
            if (string.IsNullOrWhiteSpace(text)) return result;
            try
            {
                string[] items = Json.Deserialize<string[]>(text) ?? new string[0];
                foreach (string item in items) if (!string.IsNullOrWhiteSpace(item)) result.Add(item);
            }
            catch {}
            return result;
        }

        /// <summary>
        /// Sends the ticked scopes for the pending session after a confirmation dialog, records the
        /// consent locally and polls so the card switches to its active state.
        /// </summary>
        async void Consent(object sender, RoutedEventArgs e)
        {
            if (remoteState != "requested") return;
            var scopes = new List<string>();
            // Checking IsEnabled as well as IsChecked means a scope the request does not include
            // is never sent, even if its box is somehow ticked.
            if (diagnostics.IsEnabled && diagnostics.IsChecked == true) scopes.Add("diagnostics");
            if (safeActions.IsEnabled && safeActions.IsChecked == true) scopes.Add("safe_actions");
            if (quickAssist.IsEnabled && quickAssist.IsChecked == true) scopes.Add("quick_assist");
            if (scopes.Count == 0) { MessageBox.Show("Выберите хотя бы одно разрешение.", "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (MessageBox.Show("Разрешить выбранные функции поддержки на ограниченное время?\n\nВы сможете остановить доступ в любой момент.", "Временное согласие", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The session key is read when the request is built, after the confirmation
                // dialog, so it reflects the latest poll rather than the state at click time.
                await Task.Run(() => LicenseClient.ApiPost("/support/remote/consent", new Dictionary<string, object>
                {
                    { "session_key", remoteSessionKey },
                    { "device_hash", LicenseClient.DeviceHash() },
                    { "scopes", scopes.ToArray() }
                }));
                HistoryStore.Add("support_consent", "server policy", string.Join(",", scopes));
                await PollAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Asks the server to end the current session and records the revocation. The local key is
        /// cleared only after the request succeeds, so a failed revoke can be retried.
        /// </summary>
        async void Revoke(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(remoteSessionKey)) return;
            try
            {
                await Task.Run(() => LicenseClient.ApiPost("/support/remote/revoke", new Dictionary<string, object> { { "session_key", remoteSessionKey } }));
                HistoryStore.Add("support_consent", "revoked", "user");
                remoteSessionKey = "";
                remoteState = "";
                // The poll fetches the server's view. If the session still exists there,
                // UpdateRemote restores the key and state.
                await PollAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Fetches remote actions queued for this device and handles each new id in turn, one after
        /// another. Errors from the fetch itself are swallowed, and the next tick tries again.
        /// </summary>
        async Task PollActionsAsync()
        {
            // The && binds tighter than ||, so this returns when closing, when the ticket is
            // closed, or when the state is neither "consented" nor "active".
            if (closing || conversationClosed || remoteState != "consented" && remoteState != "active") return;
            try
            {
 // Actions are requested per device hash, not per conversation.
 var result = await Task.Run(() => LicenseClient.ApiGet("/support/remote/actions?device_hash=" + LicenseClient.DeviceHash()));
                object raw;
                if (!result.TryGetValue("actions", out raw)) return;
                var list = raw as System.Collections.IEnumerable;
                if (list == null) return;
                if (closing) return;
                foreach (object item in list)
                {
                    var action = item as Dictionary<string, object>;
                    if (action == null || closing) continue;
                    int id = Convert.ToInt32(action["id"]);
                    // The id is marked before the await on HandleActionAsync. Because the Yes/No
                    // dialog runs a nested message loop, timer ticks keep firing during it, and
                    // this mark stops them from prompting again for the same action.
                    if (handledActions.Contains(id)) continue;
                    handledActions.Add(id);
                    try
                    {
                        // If handling throws, the id is removed from the set so the action is
                        // offered again on a later poll. If the window is closing, the loop stops.
                        await HandleActionAsync(id, Convert.ToString(action["action_type"]), Convert.ToString(action.ContainsKey("agent_name") ? action["agent_name"] : "Специалист"));
                    }
                    catch { handledActions.Remove(id); if (closing) return; }
                }
            }
            catch {}
        }

        /// <summary>
        /// Asks the user to allow one action, reports declined or approved, runs the action on a
        /// worker thread and reports completed with its result or failed with the error message.
        /// </summary>
        async Task HandleActionAsync(int id, string type, string agent)
        {
            if (closing) return;
            string friendly = FriendlyAction(type);
            // The prompt shows the readable title and the raw ACTION-id, so the user can match it
            // with what the specialist says in the chat.
            var result = MessageBox.Show(agent + " запрашивает действие:\n\n" + friendly + "\nACTION-" + id + "\n\nРазрешить один раз?", "Запрос специалиста", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (closing) return;
            // A refusal is reported to the server as declined, with a user_declined reason, and
            // nothing runs.
            if (result != MessageBoxResult.Yes) { await SendActionState(id, "declined", new Dictionary<string, object> { { "reason", "user_declined" } }); return; }
            // Approval is reported before execution, so the server sees the action as approved
            // while long operations such as elevated ones are still running.
            await SendActionState(id, "approved", new Dictionary<string, object>());
            Exception error = null;
 Dictionary<string, object> data = null;
            try
            {
 // The action runs off the UI thread. A failure in reporting completed is caught here too and
 // reported as failed.
 data = await Task.Run(() => ExecuteAction(type, id));
                await SendActionState(id, "completed", data);
                HistoryStore.Add("support_action", type, "ACTION-" + id + " completed");
            }
            catch (Exception ex) { error = ex; }
            if (error != null)
            {
                await SendActionState(id, "failed", new Dictionary<string, object> { { "error", error.Message } });
                // The dialog comes after the failed state is sent, so the server is updated even
                // if the user leaves the dialog open.
                MessageBox.Show("Действие не выполнено:\n" + error.Message, "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps each allowed action type to a read-only probe, a local file, an elevated helper run
        /// or the opening of a system tool, and returns a result dictionary for the server. Any
        /// other type throws, which HandleActionAsync reports as failed. It runs on a worker
        /// thread.
        /// </summary>
        Dictionary<string, object> ExecuteAction(string type, int id)
        {
            if (type == "scan")
            {
                ScanResult scan = SystemScanner.Scan();
                AdvancedSnapshot advanced = AdvancedAnalyzer.Analyze();
                return new Dictionary<string, object> { { "drivers", scan.Drivers.Count }, { "problems", scan.ProblemDevices }, { "health_score", advanced.HealthScore }, { "errors", advanced.ErrorEvents } };
            }
            if (type == "report")
            {
                ScanResult scan = SystemScanner.Scan();
                AdvancedSnapshot advanced = AdvancedAnalyzer.Analyze();
                // The report goes into an "ElbeVio" folder under the user's Documents folder,
                // created if needed, with one file per action id.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElbeVio");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "Support-ACTION-" + id + ".txt");
                // A local copy of the report is written before the server upload. If the upload
                // throws, the file stays in Documents\ElbeVio.
                File.WriteAllText(path, "ELBEVIO SUPPORT REPORT\r\nACTION-" + id + "\r\n" + scan.Manufacturer + " " + scan.Model + "\r\n" + scan.Windows + "\r\nHealth: " + advanced.HealthScore + "%\r\nErrors: " + advanced.ErrorEvents + "\r\n\r\nDRIVERS\r\n" + string.Join("\r\n", scan.Drivers), System.Text.Encoding.UTF8);
                // The fuller hardware fields go to the server, while the local file holds a
                // shorter text summary.
                var saved = LicenseClient.ApiPost("/reports", new Dictionary<string, object> { { "device_hash", LicenseClient.DeviceHash() }, { "consent_version", "6.0-support-session" }, { "report", new Dictionary<string, object> { { "action_id", id }, { "device_name", Environment.MachineName }, { "manufacturer", scan.Manufacturer }, { "model", scan.Model }, { "windows", scan.Windows }, { "bios", scan.Bios }, { "processor", scan.Processor }, { "graphics", scan.Graphics }, { "memory", scan.Memory }, { "storage", scan.Storage }, { "health_score", advanced.HealthScore }, { "error_events", advanced.ErrorEvents }, { "disk_health", advanced.DiskHealth }, { "drivers", scan.Drivers.ToArray() }, { "problems", scan.Problems.ToArray() } } } });
                return new Dictionary<string, object> {
                    { "path", path },
                    { "drivers", scan.Drivers.Count },
                    { "server_report_id", saved.ContainsKey("report_id") ? saved["report_id"] : 0 }
                };
            }
            if (type == "device_status")
            {
                ScanResult scan = SystemScanner.Scan();
                return new Dictionary<string, object> {
                    { "drivers", scan.Drivers.Count },
                    { "problems", scan.ProblemDevices },
                    { "summary", scan.Problems.Count == 0 ? "Проблемные устройства не обнаружены." : string.Join("; ", scan.Problems.Take(30)) }
                };
            }
            if (type == "storage_health")
            {
                AdvancedSnapshot advanced = AdvancedAnalyzer.Analyze();
                // Lists only ready fixed drives. Free bytes are divided by 2^30 and rounded to one
                // decimal, so 53,687,091,200 bytes shows as 50 ГБ.
                string drives = string.Join("; ", DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed).Select(x => x.Name + " свободно " + Math.Round(x.AvailableFreeSpace / 1073741824.0, 1) + " ГБ"));
                return new Dictionary<string, object> { { "disk_health", advanced.DiskHealth }, { "disk_free_percent", advanced.DiskFreePercent }, { "summary", drives } };
            }
            if (type == "network_snapshot")
            {
                // Only adapters that are up are named, at most 30, each with its interface type.
                var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up).Select(x => x.Name + " (" + x.NetworkInterfaceType + ")").Take(30);
                AdvancedSnapshot advanced = AdvancedAnalyzer.Analyze();
                return new Dictionary<string, object> { { "latency_ms", advanced.NetworkLatencyMs }, { "summary", string.Join("; ", adapters) } };
            }
            if (type == "service_status")
            {
                int running = 0, stopped = 0;
                List<string> autoStopped = new List<string>();
                // Counts services by WMI state. States other than Running and Stopped, such as
                // paused, fall into neither count. An automatic service that is stopped is listed
                // by display name, with the summary showing at most 20.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,DisplayName,State,StartMode FROM Win32_Service"))
                foreach (ManagementObject service in searcher.Get())
                {
                    // This local shadows nothing of the window. It holds one service's state
                    // string.
                    string current = Convert.ToString(service["State"]);
                    if (current == "Running") running++; else if (current == "Stopped") stopped++;
                    string mode = Convert.ToString(service["StartMode"]);
                    if (mode == "Auto" && current == "Stopped") autoStopped.Add(Convert.ToString(service["DisplayName"]));
                }
                return new Dictionary<string, object> { { "services_running", running }, { "services_stopped", stopped }, { "summary", autoStopped.Count == 0 ? "Автоматические службы без явных остановок." : "Остановлены автоматические: " + string.Join("; ", autoStopped.Take(20)) } };
            }
            if (type == "capture_screenshot")
            {
                // The screenshot goes to whatever conversation is current when the action runs,
                // not to the one where the action was requested.
                int target = conversationId;
                byte[] bytes = CaptureScreen();
                var uploaded = UploadBytes(target, "support-action-" + id + ".jpg", "image/jpeg", bytes);
                return new Dictionary<string, object> { { "attachment_id", uploaded.ContainsKey("attachment_id") ? uploaded["attachment_id"] : 0 }, { "bytes", bytes.Length }, { "summary", "Снимок экрана отправлен в текущий чат после отдельного подтверждения пользователя." } };
            }
            if (type == "driver_inventory")
            {
                ScanResult scan = SystemScanner.Scan();
                AdvancedSnapshot advanced = AdvancedAnalyzer.Analyze();
                // The driver ids are prepared before syncing and before the records are read, so
                // each returned entry carries its driver_id. The list is capped at 300 entries,
                // while count gives the full number.
                DriverIdentity.Prepare(scan);
                CloudSync.SyncInventory(scan, advanced);
                return new Dictionary<string, object> { { "count", scan.DriverRecords.Count }, { "drivers", scan.DriverRecords.Take(300).Select(x => new Dictionary<string, object> { { "driver_id", x.PublicId }, { "device", x.DeviceName }, { "provider", x.Provider }, { "version", x.Version }, { "class", x.DeviceClass }, { "signed", x.IsSigned } }).ToArray() }, { "summary", "Полный список драйверов с DRV-ID синхронизирован с админкой и сохранён в ACTION-" + id + "." } };
            }
            if (type == "windows_update_scan")
            {
                ScanResult scan = SystemScanner.Scan();
                DriverIdentity.Prepare(scan);
                CloudSync.SyncDriverItems(scan);
                // Keeps only driver findings whose automation mode is windows_update, at most 300.
                // Nothing is installed.
                var updates = scan.Findings.Where(x => x.Kind == "Driver" && x.AutomationMode == "windows_update").Take(300).Select(x => new Dictionary<string, object> { { "driver_id", x.PublicId }, { "title", x.Title }, { "update_identity", x.UpdateIdentity }, { "hardware_id", x.HardwareId }, { "source", x.Source } }).ToArray();
                return new Dictionary<string, object> { { "count", updates.Length }, { "updates", updates }, { "summary", "Найдено совместимых драйверов Windows Update: " + updates.Length + ". DRV-ID синхронизированы, установка не запускалась." } };
            }
            if (type == "oem_agent_status")
            {
                return new Dictionary<string, object> { { "dell_dcu", OemDriverAgent.IsInstalled("dell_dcu") }, { "hp_hpia", OemDriverAgent.IsInstalled("hp_hpia") }, { "lenovo_tvsu", OemDriverAgent.IsInstalled("lenovo_tvsu") }, { "summary", "Проверено наличие и готовность официальных OEM-агентов. Установка не запускалась." } };
            }
            if (type == "graphics_report")
            {
                var advanced = AdvancedAnalyzer.Analyze();
                // GPU load is rounded to one decimal. The other values are passed on as the
                // analyzer reports them.
                return new Dictionary<string, object> { { "graphics", advanced.GraphicsState }, { "driver_version", advanced.GraphicsDriver }, { "gpu_load_percent", Math.Round(advanced.GpuLoadPercent, 1) }, { "nvidia_service", advanced.NvidiaServiceState }, { "unsigned_drivers", advanced.UnsignedDriverCount }, { "summary", "Снимок графической подсистемы создан без изменения настроек." } };
            }
            if (type == "performance_snapshot")
            {
                var advanced = AdvancedAnalyzer.Analyze();
                return new Dictionary<string, object> { { "cpu_load_percent", Math.Round(advanced.CpuLoadPercent, 1) }, { "memory_used_percent", Math.Round(advanced.MemoryUsedPercent, 1) }, { "gpu_load_percent", Math.Round(advanced.GpuLoadPercent, 1) }, { "disk_active_percent", Math.Round(advanced.DiskActivePercent, 1) }, { "disk_free_percent", advanced.DiskFreePercent }, { "cpu_temperature", advanced.CpuTemperature }, { "health_score", advanced.HealthScore }, { "summary", "Одноразовый снимок нагрузки; постоянное наблюдение не включалось." } };
            }
            if (type == "error_summary")
            {
                var advanced = AdvancedAnalyzer.Analyze();
                return new Dictionary<string, object> { { "errors", advanced.ErrorEvents }, { "warnings", advanced.WarningEvents }, { "critical", advanced.CriticalEvents }, { "automatic_services_stopped", advanced.AutomaticServicesStopped }, { "recommendations", advanced.Recommendations.Take(20).ToArray() }, { "summary", "Сводка журнала Windows и рекомендаций сформирована." } };
            }
            if (type == "signed_driver_audit")
            {
                var scan = SystemScanner.Scan();
                DriverIdentity.Prepare(scan);
                var advanced = AdvancedAnalyzer.Analyze();
                // At most 150 unsigned records are listed. The count comes from the analyzer, so
                // it can differ from the length of this list.
                var unsigned = scan.DriverRecords.Where(x => !x.IsSigned).Take(150).Select(x => new Dictionary<string, object> { { "driver_id", x.PublicId }, { "device", x.DeviceName }, { "provider", x.Provider }, { "version", x.Version } }).ToArray();
                return new Dictionary<string, object> { { "unsigned_count", advanced.UnsignedDriverCount }, { "drivers", unsigned }, { "summary", "Проверка подписей выполнена. Ничего не отключено и не установлено." } };
            }
            if (type == "cleanup_preview")
            {
                var advanced = AdvancedAnalyzer.Analyze();
                // Reports only the file count and byte total of possible cleanup, flagged as a
                // preview.
                return new Dictionary<string, object> { { "files", advanced.CleanupFiles }, { "bytes", advanced.CleanupBytes }, { "preview_only", true } };
            }
            if (type == "restore_point")
            {
                // Reruns this program elevated with a flag and blocks the worker thread until it
                // exits. A failure or timeout throws and is reported as failed.
                RunElevatedAndWait("--restore");
                return new Dictionary<string, object> { { "completed", true } };
            }
            if (type == "driver_backup")
            {
                // The folder name carries the local time to the minute, so two backups in the same
                // minute share a folder.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElbeVio", "DriverBackup-" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
                RunElevatedAndWait("--backup \"" + folder + "\"");
                return new Dictionary<string, object> { { "completed", true }, { "path", folder } };
            }
            if (type == "open_windows_update")
            {
                // Opened through the shell with a settings URI. Only the opening is reported, not
                // what the user does there.
                Process.Start("ms-settings:windowsupdate");
                return new Dictionary<string, object> { { "opened", true } };
            }
            if (type == "open_device_manager")
            {
                Process.Start("devmgmt.msc");
                return new Dictionary<string, object> { { "opened", true } };
            }
            if (type == "open_quick_assist")
            {
                LaunchQuickAssist();
                return new Dictionary<string, object> { { "opened", true }, { "provider", "Microsoft Quick Assist" } };
            }
            // Any type not handled above ends here, including types that FriendlyAction knows.
            throw new InvalidOperationException("Действие не входит в безопасный список.");
        }

        /// <summary>
        /// Starts the current executable again with the runas verb, which triggers the elevation
        /// prompt, and waits up to 1,200,000 ms (20 minutes). Start failure, timeout or a nonzero
        /// exit code each throw with a descriptive message.
        /// </summary>
        static void RunElevatedAndWait(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo { FileName = Process.GetCurrentProcess().MainModule.FileName, Arguments = arguments, Verb = "runas", UseShellExecute = true });
            // A using on a null reference is allowed, so the null check can live inside the block
            // and the process is still disposed when it exists.
            using (process)
            {
                if (process == null) throw new InvalidOperationException("Не удалось запустить системную операцию.");
                if (!process.WaitForExit(1200000)) throw new TimeoutException("Системная операция не завершилась за 20 минут.");
                if (process.ExitCode != 0) throw new InvalidOperationException("Системная операция завершилась с кодом " + process.ExitCode + ".");
            }
        }

        /// <summary>
        /// Tries the executable first and falls back to the protocol URI if that start throws. If
        /// the fallback also fails, its exception reaches the caller.
        /// </summary>
        static void LaunchQuickAssist()
        {
            try { Process.Start("quickassist.exe"); }
            catch { Process.Start("ms-quick-assist:"); }
        }

        /// <summary>
        /// Builds the title table on each call and falls back to the raw type string, so an unknown
        /// action still shows something in the prompt.
        /// </summary>
        static string FriendlyAction(string type)
        {
            Dictionary<string, string> titles = new Dictionary<string, string>
            {
                { "scan", "Полное сканирование системы" }, { "report", "Создать диагностический отчёт" },
                { "device_status", "Собрать список проблемных устройств" }, { "storage_health", "Проверить состояние и свободное место дисков" },
                { "network_snapshot", "Собрать состояние сетевых адаптеров" }, { "service_status", "Проверить состояние системных служб" },
                { "capture_screenshot", "Сделать и отправить снимок текущего экрана" }, { "driver_inventory", "Получить список драйверов с DRV-ID" },
                { "windows_update_scan", "Проверить драйверы Windows Update без установки" }, { "oem_agent_status", "Проверить готовность Dell/HP/Lenovo-агентов" },
                { "graphics_report", "Собрать отчёт о графике и NVIDIA" }, { "performance_snapshot", "Сделать снимок нагрузки CPU, GPU, RAM и дисков" },
                { "error_summary", "Собрать ошибки Windows и рекомендации" }, { "signed_driver_audit", "Проверить цифровые подписи драйверов" }, { "restore_point", "Создать точку восстановления" },
                { "driver_backup", "Сделать резервную копию драйверов" }, { "cleanup_preview", "Показать объём безопасной очистки" },
                { "open_windows_update", "Открыть Windows Update" }, { "open_device_manager", "Открыть Диспетчер устройств" },
                { "open_quick_assist", "Открыть Microsoft Quick Assist" }
            };
            return titles.ContainsKey(type) ? titles[type] : type;
        }

        /// <summary>
        /// Posts one state change for an action. It is used for declined, approved, completed and
        /// failed. Exceptions reach the caller, and HandleActionAsync does not catch them for
        /// declined or approved.
        /// </summary>
        static async Task SendActionState(int id, string state, Dictionary<string, object> result)
        {
            await Task.Run(() => LicenseClient.ApiPost("/support/remote/action-result", new Dictionary<string, object>
            {
                { "action_id", id },
                { "state", state },
                { "result", result }
            }));
        }

        /// <summary>
        /// Adds a chat bubble. Messages with role "user" are aligned right with a violet tint, and
        /// every other role is aligned left.
        /// </summary>
        void AddMessage(string role, string name, string body, string time)
        {
            bool user = role == "user";
            Border bubble = new Border
            {
                MaxWidth = 560,
                HorizontalAlignment = user ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
                Background = Brush(user ? "#282550" : "#162238"),
                BorderBrush = Brush(user ? "#51478A" : "#2B3D5C"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(15),
                Padding = new Thickness(13),
                Margin = new Thickness(0, 5, 0, 5)
            };
            StackPanel stack = new StackPanel();
            // When the sender name is blank, the header shows "Вы" for the user's own messages and
            // the raw role for any other message.
            stack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(name) ? (user ? "Вы" : role) : name, Foreground = Brush("#9EADD0"), FontSize = 10, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 3) });
            stack.Children.Add(new TextBlock { Text = time, Foreground = Brush("#70809D"), FontSize = 9 });
            bubble.Child = stack;
            messages.Children.Add(bubble);
            // The scroll is queued on the dispatcher so it runs after layout has measured the new
            // bubble. An immediate call could stop short of the last message.
            Dispatcher.BeginInvoke(new Action(() => messageScroll.ScrollToEnd()));
        }

        /// <summary>
        /// Adds a centred notice in the given colour. Unlike AddMessage it does not scroll, so a
        /// notice may appear below the visible area.
        /// </summary>
        void AddSystem(string text, string color)
        {
            messages.Children.Add(new TextBlock { Text = text, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(10) });
        }

        /// <summary>
        /// Builds a static information card with a coloured title and wrapped muted body text,
        /// using the same border styling as the consent card.
        /// </summary>
        static Border Card(string title, string body, string accent)
        {
            Border card = new Border { Background = Brush("#101927"), BorderBrush = Brush("#263651"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(18) };
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, Foreground = Brush(accent), FontSize = 16, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = body, Foreground = Brush("#9AA8C2"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0), LineHeight = 17 });
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Leaves the box disabled. UpdateRemote is the only place that enables it.
        /// </summary>
        static void SetupCheck(CheckBox box, string text)
        {
            box.Content = text;
            box.Foreground = System.Windows.Media.Brushes.White;
            box.Margin = new Thickness(0, 5, 0, 5);
            box.IsEnabled = false;
        }

        /// <summary>
        /// A method with the same name as the WPF type. It creates a button and applies the shared
        /// style.
        /// </summary>
        static Button Button(string text, string color)
        {
            Button button = new Button { Content = text };
            StyleButton(button, color);
            return button;
        }

        /// <summary>
        /// Sets a default height of 44. Callers such as the composer buttons override it
        /// afterwards.
        /// </summary>
        static void StyleButton(Button button, string color)
        {
            button.Height = 44; button.Padding = new Thickness(10, 2, 10, 2);
            button.Background = Brush(color); button.Foreground = System.Windows.Media.Brushes.White;
            button.BorderThickness = new Thickness(0); button.FontWeight = FontWeights.SemiBold;
            button.Cursor = System.Windows.Input.Cursors.Hand;
        }

        /// <summary>
        /// Creates a new brush on every call from a colour string such as "#101116". A string that
        /// cannot be parsed throws.
        /// </summary>
        static System.Windows.Media.SolidColorBrush Brush(string value)
        {
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
        }
    }
}

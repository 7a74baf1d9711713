/*
 * Builds a fixed-size support-request form in code and sends it through
 * LicenseClient.OpenTicketAsync. Send refuses an empty subject or text after trimming, then
 * disables its button and awaits the server. On failure it shows the reason and enables the button
 * again, keeping the window open. On success it records the result in HistoryStore, shows it in a
 * message box and closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarsaTor {
/// <summary>
/// New support request: subject, category and text go to the server as a ticket. The window closes
/// only when the server has created it; an empty subject or text is refused before sending.
/// </summary>
public sealed class SupportTicketWindow:Window{
 /// <summary>
 /// Each pair is the display name shown in the list and the code sent to the server. Items are
 /// added in array order, so the list index matches the array index.
 /// </summary>
 static readonly string[][] Categories={new[]{"Общий вопрос","general"},new[]{"Драйверы и устройства","drivers"},new[]{"Лицензия и аккаунт","license"},new[]{"Игры и Game Boost","games"},new[]{"Сеть и Wi-Fi","network"}};
 private readonly TextBox subject=new TextBox(), text=new TextBox(); private readonly ComboBox category=new ComboBox(); private readonly TextBlock status=new TextBlock();
 public SupportTicketWindow(){Title="ElbeVio — новое обращение";Width=560;Height=560;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
  Background=Brush("#101116");Foreground=Brushes.White;FontFamily=new FontFamily("Segoe UI");
  var p=new StackPanel{Margin=new Thickness(34)};Content=p;
  p.Children.Add(new TextBlock{Text="Новое обращение",FontSize=27,FontWeight=FontWeights.SemiBold});
  p.Children.Add(new TextBlock{Text="Сообщение появится в центре поддержки админ-панели. Специалист ответит в личном кабинете.",Foreground=Brush("#9D9BAE"),Margin=new Thickness(0,7,0,16),TextWrapping=TextWrapping.Wrap});
  // MaxLength caps typed input at 200 characters.
  p.Children.Add(Label("Тема"));subject.Height=36;subject.MaxLength=200;p.Children.Add(subject);
  // Index 0 is selected at start, so "general" is chosen unless the user changes it.
  p.Children.Add(Label("Категория"));foreach(var c in Categories)category.Items.Add(c[0]);category.SelectedIndex=0;category.Height=36;p.Children.Add(category);
  p.Children.Add(Label("Опишите проблему"));text.Height=150;text.AcceptsReturn=true;text.TextWrapping=TextWrapping.Wrap;text.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;p.Children.Add(text);
  var send=new Button{Content="Отправить обращение",Height=44,Margin=new Thickness(0,20,0,10),Background=Brush("#B7A0F4"),Foreground=Brushes.White,BorderThickness=new Thickness(0),FontWeight=FontWeights.Bold};send.Click+=Send;p.Children.Add(send);status.Foreground=Brush("#FFB84D");status.TextWrapping=TextWrapping.Wrap;p.Children.Add(status);
 }
 private async void Send(object sender,RoutedEventArgs e){
  var title=subject.Text.Trim();var message=text.Text.Trim();
  // Both checks run on trimmed text, so a subject or message made only of spaces is refused too.
  if(title.Length==0){status.Text="Укажите тему обращения.";return;}
  if(message.Length==0){status.Text="Опишите проблему.";return;}
  // Disabling the button keeps repeated clicks from sending the same request twice while the call
  // is awaited.
  var button=(Button)sender;button.IsEnabled=false;status.Text="Отправляем…";
  // SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0, which sends
  // "general".
  var r=await LicenseClient.OpenTicketAsync(Categories[Math.Max(0,category.SelectedIndex)][1],new Dictionary<string,object>{{"message",message},{"device_name",Environment.MachineName}},title);
  // The typed subject and text stay in place, so the user can retry.
  if(!r.Success){status.Text="Обращение не отправлено: "+r.Message;button.IsEnabled=true;return;}
  // The same r.Message is stored in the history and shown in the message box.
  HistoryStore.Add("support_ticket",r.Message,"created");
  MessageBox.Show("Обращение создано: "+r.Message,"Поддержка ElbeVio",MessageBoxButton.OK,MessageBoxImage.Information);
  Close();
 }
 /// <summary>
 /// Brush parses a hex colour string through ColorConverter; the strings passed here are constants.
 /// </summary>
 private static TextBlock Label(string text)=>new TextBlock{Text=text,Foreground=Brush("#9D9BAE"),Margin=new Thickness(0,10,0,6)};private static SolidColorBrush Brush(string value)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));}
}

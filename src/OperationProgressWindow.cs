/*
 * A WPF window that reports the progress of a five-step operation and blocks closing until the
 * operation ends. The constructor builds the whole layout in code. SetStage then moves the bar,
 * re-marks the step list and estimates the time left. Complete shows the outcome and unlocks
 * closing. Both update methods run their work through Dispatcher.Invoke, so a worker thread may
 * call them.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Cursors = System.Windows.Input.Cursors;
using CornerRadius = System.Windows.CornerRadius;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextDataFormat = System.Windows.TextDataFormat;
namespace GarsaTor {
    /// <summary>
    /// Each instance gets its own OperationId and a stopwatch that starts when the field
    /// initialisers run.
    /// </summary>
    public sealed class OperationProgressWindow : Window {
        /// <summary>
        /// finished becomes true only in Complete, and it decides whether the window may close.
        /// </summary>
        readonly ProgressBar progress=new ProgressBar(); readonly TextBlock stage=new TextBlock(),detail=new TextBlock(),eta=new TextBlock(); readonly StackPanel steps=new StackPanel(); readonly Stopwatch watch=Stopwatch.StartNew(); bool finished=false; public string OperationId {get;private set;}
        /// <summary>
        /// The Closing handler cancels every close attempt until Complete sets finished. The id is
        /// "OP-", a 14-digit UTC timestamp, "-", and the first 8 hex digits of a new GUID in upper
        /// case. Each step TextBlock keeps its bare name in Tag, so later calls can rebuild its
        /// text with a new marker prefix.
        /// </summary>
        public OperationProgressWindow(string title){ PremiumTheme.Apply(this); Closing+=delegate(object sender,CancelEventArgs e){ if(!finished){e.Cancel=true;} }; OperationId="OP-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8).ToUpperInvariant(); Title="ElbeVio — "+title; Width=760; Height=620; ResizeMode=ResizeMode.NoResize; WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=Brush("#14131A"); Foreground=Brushes.White; FontFamily=new FontFamily("Segoe UI"); var root=new Grid{Margin=new Thickness(38)}; root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition()); Content=root; var head=new StackPanel(); head.Children.Add(new TextBlock{Text=title,FontSize=27,FontWeight=FontWeights.SemiBold}); head.Children.Add(new TextBlock{Text=OperationId,Foreground=Brush("#21D4FD"),FontFamily=new FontFamily("Consolas"),FontSize=12,Margin=new Thickness(0,8,0,20)}); root.Children.Add(head); var center=new StackPanel(); stage.FontSize=17;stage.FontWeight=FontWeights.SemiBold; detail.Foreground=Brush("#91A0BE");detail.Margin=new Thickness(0,7,0,8);detail.TextWrapping=TextWrapping.Wrap;detail.MaxHeight=175; eta.Foreground=Brush("#7F94B6");eta.FontSize=11;eta.Margin=new Thickness(0,0,0,14); progress.Height=8;progress.Minimum=0;progress.Maximum=100;progress.Foreground=Brush("#7C5CFF");progress.Background=Brush("#1D2842"); center.Children.Add(stage);center.Children.Add(detail);center.Children.Add(eta);center.Children.Add(progress); Grid.SetRow(center,1);root.Children.Add(center); var card=new Border{Background=Brush("#111A2F"),BorderBrush=Brush("#263451"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(15),Padding=new Thickness(19),Margin=new Thickness(0,24,0,0),Child=steps}; Grid.SetRow(card,2);root.Children.Add(card); var names=new[]{"Подготовка и проверка","Точка восстановления","Установка через Windows Update","Проверка результата","Запись истории"}; foreach(var n in names){steps.Children.Add(new TextBlock{Text="○  "+n,Foreground=Brush("#71819F"),FontSize=13,Margin=new Thickness(0,6,0,6),Tag=n});}
        }
        /// <summary>
        /// The bar animates from its current value to value over 360 ms. Steps before index get a
        /// green check, the step at index gets a cyan dot, and later steps stay grey and hollow.
        /// The remaining time is elapsed × (100 − value) / value, with elapsed clamped to at least
        /// one second. For example, 30 s elapsed at value 25 gives 30 × 75 / 25 = 90 s, shown as
        /// 01:30. At value 1 or below, or above 100, the estimate is left out.
        /// </summary>
        public void SetStage(int index,string text,string description,double value){ Dispatcher.Invoke(new Action(delegate{ stage.Text=text;detail.Text=description; progress.BeginAnimation(ProgressBar.ValueProperty,new DoubleAnimation(progress.Value,value,TimeSpan.FromMilliseconds(360)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}}); var e=Math.Max(1,watch.Elapsed.TotalSeconds); var rest=value>1?(e*(100-value)/value):0;eta.Text="Прошло: "+TimeSpan.FromSeconds(e).ToString("mm\\:ss")+(rest>0?(" · осталось примерно: "+TimeSpan.FromSeconds(rest).ToString("mm\\:ss")):""); for(int i=0;i<steps.Children.Count;i++){var tb=(TextBlock)steps.Children[i];tb.Text=(i<index?"✓  ":(i==index?"●  ":"○  "))+Convert.ToString(tb.Tag);tb.Foreground=Brush(i<index?"#39D98A":(i==index?"#21D4FD":"#71819F"));} })); }
        /// <summary>
        /// The animation is removed first, because an active animation would override the plain
        /// assignment progress.Value=100. Every step is then marked with a check on success or a
        /// grey dot on failure, however far the stages got.
        /// </summary>
        public void Complete(bool ok,string message){ Dispatcher.Invoke(new Action(delegate{ finished=true; watch.Stop(); progress.BeginAnimation(ProgressBar.ValueProperty,null); stage.Text=ok?"Операция завершена":"Операция завершилась ошибкой"; detail.Text=message; eta.Text="Общее время: "+watch.Elapsed.ToString("mm\\:ss")+" · "+OperationId;progress.Value=100;progress.Foreground=Brush(ok?"#39D98A":"#FF6B7A"); foreach(TextBlock tb in steps.Children){tb.Text=(ok?"✓  ":"·  ")+Convert.ToString(tb.Tag);tb.Foreground=Brush(ok?"#39D98A":"#A79FAE");} })); }
        /// <summary>
        /// Parses a "#RRGGBB" string with ColorConverter and returns a new brush on each call.
        /// </summary>
        static SolidColorBrush Brush(string value){return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));}
    }
}

/*
 * Keeps one running instance per Windows user and themes the whole application. The
 * single-instance parts are a named mutex and a named auto-reset event, both suffixed with the
 * user's SID. BeginInstance must run before ApplyApplication, because the polling timer ignores
 * ticks while the event is null. A second launch signals the event and returns false. The first
 * instance's timer then sees the signal and brings its main window back. The other helpers supply
 * app-wide implicit control styles, a short entrance animation, and icon-plus-label content for
 * navigation entries.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace GarsaTor
{
    public static class ModernUi713
    {
        /// <summary>
        /// Static state shared by BeginInstance, the timer tick and the Exit handler.
        /// </summary>
        static Mutex instance;static EventWaitHandle showEvent;static DispatcherTimer signalTimer;
        public static bool BeginInstance()
        {
            // The createdNew flag reports whether this call created the mutex; only in that case
            // does initiallyOwned give this thread ownership. The Local\ prefix keeps the name in
            // the current session.
            bool first;var sid=WindowsIdentity.GetCurrent().User.Value;instance=new Mutex(true,"Local\\ElbeVio713-"+sid,out first);
            // This is a later launch: it sets the first instance's show event, ignoring failures
            // such as the event not existing yet, then gives up its mutex handle.
            if(!first){try{using(var existing=EventWaitHandle.OpenExisting("Local\\ElbeVio713Show-"+sid))existing.Set();}catch{}instance.Dispose();instance=null;return false;}
            // With auto-reset, each WaitOne(0) that succeeds consumes the signal, so one launch
            // restores the window once.
            showEvent=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\ElbeVio713Show-"+sid);return true;
        }
        public static void ApplyApplication(Application app)
        {
            // The theme and control styles are built into a throwaway Border's resources and then
            // copied key by key into application resources, so they reach every window; copied
            // keys overwrite any existing app entries with the same key.
            var shell=new Border();PremiumTheme.Apply(shell);Controls(shell.Resources);foreach(var key in shell.Resources.Keys)app.Resources[key]=shell.Resources[key];
            signalTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(800)};
            // The event is polled with a zero timeout every 800 ms, so a second launch is noticed
            // within about 0.8 s. The window is shown and un-minimized before Activate so a hidden
            // or minimized main window comes forward.
            signalTimer.Tick+=(s,e)=>{if(showEvent==null||!showEvent.WaitOne(0))return;var main=app.MainWindow;if(main!=null){main.Show();main.WindowState=WindowState.Normal;main.Activate();}};
            signalTimer.Start();
            // On exit the timer stops and the handles are disposed; an exception from
            // ReleaseMutex, for example when this thread does not own the mutex, is ignored.
            app.Exit+=(s,e)=>{signalTimer.Stop();if(showEvent!=null)showEvent.Dispose();if(instance!=null){try{instance.ReleaseMutex();}catch{}instance.Dispose();}};
        }
        /// <summary>
        /// Each style is stored under its control type as key, which makes it the implicit style
        /// for that type. Theme715.Combos runs last, so anything it writes under the same keys
        /// replaces the ComboBox styles set here.
        /// </summary>
        public static void Controls(ResourceDictionary resources)
        {
            Theme715.Scrollbars(resources);
            var box=new Style(typeof(TextBox));
            box.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(12,9,12,9)));box.Setters.Add(new Setter(Control.BackgroundProperty,PremiumTheme.Brush("#24212E")));
            box.Setters.Add(new Setter(Control.ForegroundProperty,PremiumTheme.Brush("#F0EDF8")));box.Setters.Add(new Setter(Control.BorderBrushProperty,PremiumTheme.Brush("#51465F")));
            box.Setters.Add(new Setter(Control.FontSizeProperty,13.0));resources[typeof(TextBox)]=box;

            var combo=new Style(typeof(ComboBox));
            combo.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(12,8,12,8)));combo.Setters.Add(new Setter(Control.FontSizeProperty,13.0));
            combo.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,37.0));combo.Setters.Add(new Setter(Control.ForegroundProperty,System.Windows.Media.Brushes.Black));resources[typeof(ComboBox)]=combo;
            var comboItem=new Style(typeof(ComboBoxItem));
            comboItem.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(12,9,12,9)));comboItem.Setters.Add(new Setter(Control.ForegroundProperty,System.Windows.Media.Brushes.Black));resources[typeof(ComboBoxItem)]=comboItem;
            var check=new Style(typeof(CheckBox));
            check.Setters.Add(new Setter(Control.ForegroundProperty,PremiumTheme.Brush("#DAD3E7")));check.Setters.Add(new Setter(Control.FontSizeProperty,13.0));
            check.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(7,4,7,4)));check.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty,VerticalAlignment.Center));resources[typeof(CheckBox)]=check;

            var tip=new Style(typeof(ToolTip));
            tip.Setters.Add(new Setter(Control.BackgroundProperty,PremiumTheme.Brush("#292331")));tip.Setters.Add(new Setter(Control.ForegroundProperty,PremiumTheme.Brush("#F0E9FC")));
            tip.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(13)));tip.Setters.Add(new Setter(Control.BorderBrushProperty,PremiumTheme.Brush("#6D5787")));
            resources[typeof(ToolTip)]=tip;Theme715.Combos(resources);
        }
        public static void Enter(FrameworkElement element)
        {
            // When the system turns client-area animations off, the element is left untouched at
            // its current opacity and transform.
            if(!SystemParameters.ClientAreaAnimation)return;
            element.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0.55,1,TimeSpan.FromMilliseconds(160)));
            // This replaces any RenderTransform the element already had.
            var move=new System.Windows.Media.TranslateTransform();element.RenderTransform=move;
            // The element rises 7 px over 190 ms with ease-out, while the opacity goes from 0.55
            // to 1 over 160 ms.
            move.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,new DoubleAnimation(7,0,TimeSpan.FromMilliseconds(190)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
        }
        public static UIElement NavIcon(string name)
        {
            // The map is rebuilt on every call. Lookup is by exact, case-sensitive label, and any
            // label not listed falls back to the default glyph below.
            var icons=new System.Collections.Generic.Dictionary<string,string>{{"Центр ПК","\uE80F"},{"Драйверы","\uE896"},{"Wi-Fi","\uE701"},{"Game Boost","\uE7FC"},{"Восстановление","\uE90F"},{"Оборудование","\uE950"},{"Диагностика","\uE9D9"},{"Обслуживание","\uE713"},{"Безопасность","\uE83D"},{"Служба","\uE895"},{"Помощник","\uE99A"},{"Поддержка","\uE8F2"},{"История","\uE81C"},{"Новости","\uE8A5"},{"Игры","\uE7FC"},{"Аккаунт","\uE77B"}};
            return new TextBlock{Text=icons.ContainsKey(name)?icons[name]:"\uE10F",FontFamily=new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),FontSize=17,Width=30,VerticalAlignment=VerticalAlignment.Center};
        }
        public static UIElement NavContent(string name)
        {
            // The icon sits in a fixed 30 px column so labels line up across rows.
            var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};row.Children.Add(NavIcon(name));
            row.Children.Add(new TextBlock{Text=name,FontSize=13,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});return row;
        }
    }
}

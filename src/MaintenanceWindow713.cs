/*
 * Shows a notice window with a pulsing mark, a message from the caller and two buttons, each of
 * which opens another window in its place. Open calls GameBoost713.Recover first and logs any
 * exception from it. It then makes the new window the application's main window, sets the app to
 * shut down when the main window closes, and only after that closes the previous window, so
 * closing that window does not end the process.
 */
using System;
using System.Windows;
namespace GarsaTor
{
    public sealed class MaintenanceException713:Exception{public MaintenanceException713(string message):base(message){}}
    public sealed class MaintenanceWindow713:Window
    {
        public MaintenanceWindow713(string message)
        {
            Title="ElbeVio — технические работы";Width=650;Height=480;WindowStartupLocation=WindowStartupLocation.CenterScreen;
            Background=PremiumTheme.Brush("#141419");Foreground=System.Windows.Media.Brushes.White;PremiumTheme.Apply(this);
            var panel=new System.Windows.Controls.StackPanel{Margin=new Thickness(45),VerticalAlignment=System.Windows.VerticalAlignment.Center};Content=panel;
            var mark=new System.Windows.Controls.TextBlock{Text="◉",FontSize=60,Foreground=PremiumTheme.Brush("#B7A0F4"),HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
            // Opacity runs from 0.25 to 1 over 1.7 s and then back again, repeating forever, so
            // one full pulse takes 3.4 s.
            mark.BeginAnimation(OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0.25,1,TimeSpan.FromSeconds(1.7)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
            panel.Children.Add(mark);
            panel.Children.Add(new System.Windows.Controls.TextBlock{Text="Небольшая пауза.\nСкоро вернёмся.",FontSize=30,FontWeight=FontWeights.SemiBold,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,10,0,14)});
            panel.Children.Add(new System.Windows.Controls.TextBlock{Text=message,FontSize=15,TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center,Foreground=PremiumTheme.Brush("#B4B2C0")});
            var retry=new System.Windows.Controls.Button{Content="Проверить снова",Margin=new Thickness(0,25,0,12)};panel.Children.Add(retry);
            // The startup window becomes MainWindow before this window closes; under
            // OnMainWindowClose, closing the main window first would shut the app down.
            retry.Click+=(s,e)=>{var startup=new StartupWindow();Application.Current.MainWindow=startup;startup.Show();Close();};
            var admin=new System.Windows.Controls.Button{Content="Вход администратора"};panel.Children.Add(admin);
            // Uses the same hand-off order as the retry button: set the new MainWindow, show it,
            // then close this window.
            admin.Click+=(s,e)=>{var gate=new LicenseGateWindow();Application.Current.MainWindow=gate;gate.Show();Close();};
        }
        public static void Open(Window previous,string message)
        {
            // An exception from Recover is logged under this key and swallowed, so the notice
            // window still opens.
            try{GameBoost713.Recover();}catch(Exception cleanup){UpdateLog.Write("boost.maintenance_restore",cleanup.Message);}
            // ShutdownMode is set here because the new window is now MainWindow, so closing
            // previous afterwards leaves the app running.
            var window=new MaintenanceWindow713(message);Application.Current.MainWindow=window;Application.Current.ShutdownMode=ShutdownMode.OnMainWindowClose;window.Show();previous.Close();
        }
    }
}

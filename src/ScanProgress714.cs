/*
 * Shows a fixed-size progress window whose ring arc grows by one seventh per completed stage, with
 * a count such as "3 / 7" and a stage caption. Step may be called from any thread because it runs
 * its work on the window's dispatcher. Finish must be called to close it, since the Closing
 * handler cancels every close until then. When client-area animation is enabled, the arc's opacity
 * pulses continuously.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarsaTor
{
    // A circular progress screen with one authoritative step per completed scanning stage.
    public sealed class ScanProgress714:Window
    {
        /// <summary>
        /// Drawn over a full ellipse; with stroke 10 in the 180 grid, both share a centreline of
        /// radius 85 around (90,90).
        /// </summary>
        private readonly System.Windows.Shapes.Path arc=new System.Windows.Shapes.Path{Stroke=PremiumTheme.Brush("#BFA4FF"),StrokeThickness=10,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};
        private readonly TextBlock number=new TextBlock{FontSize=36,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        private readonly TextBlock stage=new TextBlock{Foreground=Brushes.White,FontSize=17,TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,20,0,8)};
        private bool done;
        public ScanProgress714()
        {
            Title="ElbeVio — проверка компьютера"; Width=530;Height=440;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
            Background=PremiumTheme.Brush("#18171F");PremiumTheme.Apply(this);
            var panel=new StackPanel{Margin=new Thickness(35)}; Content=panel;
            var grid=new Grid{Width=180,Height=180};grid.Children.Add(new System.Windows.Shapes.Ellipse{Stroke=PremiumTheme.Brush("#38313F"),StrokeThickness=10});grid.Children.Add(arc);grid.Children.Add(number);
            panel.Children.Add(grid);
            panel.Children.Add(stage);
            panel.Children.Add(new TextBlock{Text="Круг показывает завершённые этапы, а не скорость Windows. Во время долгого этапа прогресс остаётся на месте.",Foreground=PremiumTheme.Brush("#A9A3B5"),TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center});
            if(SystemParameters.ClientAreaAnimation)
            {
                var pulse=new DoubleAnimation(0.55,1,TimeSpan.FromSeconds(1.2)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever};
                arc.BeginAnimation(UIElement.OpacityProperty,pulse);
            }
            // Cancels user and system closes until Finish sets done.
            Closing+=delegate(object s,CancelEventArgs e){if(!done)e.Cancel=true;};
            Step(0,"Подготовка измерений…");
        }
        public void Step(int completed,string text)
        {
            Dispatcher.Invoke(new Action(delegate{
                // Angle from stages, e.g. 3 gives about 154.3°. It is clamped so that 0 draws an
                // almost empty arc and 7 stops at 359.9°, since an arc that ends at its own start
                // point draws nothing.
                double angle=Math.Max(0.001,Math.Min(359.9,completed*360.0/7));
                double rad=angle*Math.PI/180;
                var figure=new PathFigure{StartPoint=new Point(90,5)};
                // Starts at the top of the ring and ends on the same radius-85 circle, measured
                // clockwise from the top; the large-arc flag turns on above 180°, e.g. at 4 stages
                // (about 205.7°).
                figure.Segments.Add(new ArcSegment(new Point(90+85*Math.Sin(rad),90-85*Math.Cos(rad)),new Size(85,85),0,angle>180,SweepDirection.Clockwise,true));
                arc.Data=new PathGeometry(new[]{figure});number.Text=completed+" / 7";stage.Text=text;
            }));
        }
        /// <summary>
        /// done is set before Close so that the Closing handler lets this close through.
        /// </summary>
        public void Finish(){done=true;Close();}
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace GarsaTor
{
    /// <summary>
    /// Implicit styles for scrollbars and combo boxes in the PremiumTheme colours, added to a
    /// resource dictionary by ModernUi713.Controls.
    /// </summary>
    public static class Theme715
    {
        /// <summary>
        /// One-way by default. IsDropDownOpen needs TwoWay so the toggle can open and close the
        /// drop-down.
        /// </summary>
        static Binding Parent(string path, BindingMode mode = BindingMode.OneWay) { return new Binding(path) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Mode = mode }; }

        /// <summary>
        /// A thin scrollbar without arrow buttons: a rounded thumb on a transparent track. The
        /// vertical track is reversed so its top is the minimum, as in the standard template.
        /// </summary>
        public static void Scrollbars(ResourceDictionary resources)
        {
            // Track takes its thumb and page buttons as plain properties, which element factories
            // cannot set, so this template is read from markup.
            const string ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";
            // The page buttons are invisible but still take clicks on the track. The transparent
            // border keeps the empty area hit-testable. The string must hold no brace except {0},
            // because string.Format would read any other as a placeholder.
            string page = "<RepeatButton Opacity='0' Focusable='False' Command='{0}'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton>";
            // ScrollBar looks up its track by the name PART_Track, and thumb dragging and paging
            // depend on it. The decrease side gets PageUp, the increase side PageDown.
            var template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate " + ns + " TargetType='ScrollBar'><Border Background='#1A1720' CornerRadius='5'><Track x:Name='PART_Track'>" +
                "<Track.DecreaseRepeatButton>" + string.Format(page, "ScrollBar.PageUpCommand") + "</Track.DecreaseRepeatButton>" +
                "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'><Border x:Name='Grip' Background='#51465F' CornerRadius='4' Margin='2'/>" +
                "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Grip' Property='Background' Value='#6D5787'/></Trigger>" +
                "<Trigger Property='IsDragging' Value='True'><Setter TargetName='Grip' Property='Background' Value='#8E72B0'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
                "<Track.IncreaseRepeatButton>" + string.Format(page, "ScrollBar.PageDownCommand") + "</Track.IncreaseRepeatButton></Track></Border>" +
                "<ControlTemplate.Triggers><Trigger Property='Orientation' Value='Vertical'><Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='True'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");

            var style = new Style(typeof(ScrollBar));
            // Both minimums are 10 so a bar never collapses below its themed thickness.
            style.Setters.Add(new Setter(Control.TemplateProperty, template)); style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 10.0)); style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 10.0));
            // A vertical bar is fixed at 10 wide and a horizontal one at 10 tall. The other
            // dimension is left to stretch.
            var wide = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Vertical }; wide.Setters.Add(new Setter(FrameworkElement.WidthProperty, 10.0));
            var tall = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal }; tall.Setters.Add(new Setter(FrameworkElement.HeightProperty, 10.0));
            style.Triggers.Add(wide); style.Triggers.Add(tall);
            // Keying by type makes the style implicit for every ScrollBar under this dictionary
            // and replaces any style stored under that key before.
            resources[typeof(ScrollBar)] = style;
        }

        /// <summary>
        /// Replaces the black-text combo styles of ModernUi713 with dark ones: a toggle area with
        /// an arrow, the selected item, and a dark drop-down list. Combo boxes in the program are
        /// never editable, so the template has no text box.
        /// </summary>
        public static void Combos(ResourceDictionary resources)
        {
            var toggleTemplate = new ControlTemplate(typeof(ToggleButton));
            // The border is named so the hover trigger below can target it.
            var frame = new FrameworkElementFactory(typeof(Border)); frame.Name = "Frame";
            // These bind to the ToggleButton, which in turn binds to the ComboBox, so the combo's
            // colours reach the frame.
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(8)); frame.SetBinding(Border.BackgroundProperty, Parent("Background")); frame.SetBinding(Border.BorderBrushProperty, Parent("BorderBrush")); frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var arrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            // The chevron is 8 wide and 4 tall. Its 12-pixel right margin sits inside the combo's
            // 32-pixel right padding.
            arrow.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M0,0 L4,4 L8,0")); arrow.SetValue(System.Windows.Shapes.Shape.StrokeProperty, PremiumTheme.Brush("#DAD3E7")); arrow.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.6);
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right); arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            frame.AppendChild(arrow);
            toggleTemplate.VisualTree = frame;
            // The named setter overrides the bound border brush only while the mouse is over the
            // frame.
            var toggleHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true }; toggleHover.Setters.Add(new Setter(Border.BorderBrushProperty, PremiumTheme.Brush("#8E72B0"), "Frame"));
            toggleTemplate.Triggers.Add(toggleHover);

            var template = new ControlTemplate(typeof(ComboBox));
            var grid = new FrameworkElementFactory(typeof(Grid));
            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            // Focus stays on the ComboBox itself. ClickMode.Press opens the list on mouse-down.
            toggle.SetValue(Control.TemplateProperty, toggleTemplate); toggle.SetValue(UIElement.FocusableProperty, false); toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
            toggle.SetBinding(Control.BackgroundProperty, Parent("Background")); toggle.SetBinding(Control.BorderBrushProperty, Parent("BorderBrush"));
            // TwoWay means a click writes IsDropDownOpen, and closing the popup unchecks the
            // toggle.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, Parent("IsDropDownOpen", BindingMode.TwoWay));
            var selected = new FrameworkElementFactory(typeof(ContentPresenter));
            // The selected content ignores hits, so clicks on it reach the toggle drawn beneath
            // it.
            selected.SetValue(UIElement.IsHitTestVisibleProperty, false); selected.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            selected.SetBinding(ContentPresenter.ContentProperty, Parent("SelectionBoxItem")); selected.SetBinding(ContentPresenter.ContentTemplateProperty, Parent("SelectionBoxItemTemplate"));
            // The content is inset by the combo's Padding, by default 12,8,32,8, which keeps the
            // text clear of the arrow.
            selected.SetBinding(FrameworkElement.MarginProperty, Parent("Padding"));
            // ComboBox looks up the name PART_Popup to manage its drop-down.
            var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            // The Fade animation and the list's rounded corners both need AllowsTransparency.
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom); popup.SetValue(Popup.AllowsTransparencyProperty, true); popup.SetValue(Popup.FocusableProperty, false); popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);
            popup.SetBinding(Popup.IsOpenProperty, Parent("IsDropDownOpen"));
            var list = new FrameworkElementFactory(typeof(Border));
            list.SetValue(Border.BackgroundProperty, PremiumTheme.Brush("#24212E")); list.SetValue(Border.BorderBrushProperty, PremiumTheme.Brush("#51465F")); list.SetValue(Border.BorderThicknessProperty, new Thickness(1)); list.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            // The list is at least as wide as the combo. Taller content is capped at
            // MaxDropDownHeight and scrolls.
            list.SetBinding(FrameworkElement.MinWidthProperty, Parent("ActualWidth")); list.SetBinding(FrameworkElement.MaxHeightProperty, Parent("MaxDropDownHeight"));
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer)); scroll.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 4));
            scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            list.AppendChild(scroll); popup.AppendChild(list);
            // The order matters: later children draw on top, so the selected content covers the
            // toggle and the popup comes last.
            grid.AppendChild(toggle); grid.AppendChild(selected); grid.AppendChild(popup);
            template.VisualTree = grid;
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false }; disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55));
            template.Triggers.Add(disabled);

            var combo = new Style(typeof(ComboBox));
            combo.Setters.Add(new Setter(Control.TemplateProperty, template));
            // The right padding of 32 reserves room for the arrow.
            combo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 8, 32, 8))); combo.Setters.Add(new Setter(Control.FontSizeProperty, 13.0)); combo.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 37.0));
            combo.Setters.Add(new Setter(Control.BackgroundProperty, PremiumTheme.Brush("#24212E"))); combo.Setters.Add(new Setter(Control.BorderBrushProperty, PremiumTheme.Brush("#51465F"))); combo.Setters.Add(new Setter(Control.ForegroundProperty, PremiumTheme.Brush("#F0EDF8")));
            resources[typeof(ComboBox)] = combo;

            var itemTemplate = new ControlTemplate(typeof(ComboBoxItem));
            var row = new FrameworkElementFactory(typeof(Border)); row.Name = "Row";
            // The transparent background makes the whole row clickable, including its padding.
            row.SetValue(Border.BackgroundProperty, Brushes.Transparent); row.SetBinding(Border.PaddingProperty, Parent("Padding"));
            row.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            itemTemplate.VisualTree = row;
            var itemHover = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true }; itemHover.Setters.Add(new Setter(Border.BackgroundProperty, PremiumTheme.Brush("#3A3248"), "Row"));
            var itemSelected = new Trigger { Property = ComboBoxItem.IsSelectedProperty, Value = true }; itemSelected.Setters.Add(new Setter(Border.BackgroundProperty, PremiumTheme.Brush("#51465F"), "Row"));
            // Hover is added after selected, so when both apply the hover colour wins.
            itemTemplate.Triggers.Add(itemSelected); itemTemplate.Triggers.Add(itemHover);
            var item = new Style(typeof(ComboBoxItem));
            item.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate)); item.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 9, 12, 9)));
            item.Setters.Add(new Setter(Control.ForegroundProperty, PremiumTheme.Brush("#F0EDF8"))); item.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            resources[typeof(ComboBoxItem)] = item;
        }
    }
}

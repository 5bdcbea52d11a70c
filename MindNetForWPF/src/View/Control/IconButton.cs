/*
 * A button with a checked look that clicking does not change: the caller sets IsChecked, and
 * switching it to true raises the Checked routed event. Its appearance comes from a template built
 * in code. That template is a rounded border bound to the button's own brush, thickness, padding
 * and CornerRadius, with a content presenter inside. Triggers on it handle the hover, checked and
 * disabled states.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MindNetForWPF.View.Control
{
    /// <summary>
    /// 可选中的按钮：点击只发出 Click，选中状态由调用方设置 IsChecked（工具栏、样式面板、皮肤页）
    /// </summary>
    public class IconButton : Button
    {
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(IconButton), new PropertyMetadata(new CornerRadius(3)));

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            nameof(IsChecked), typeof(bool), typeof(IconButton), new PropertyMetadata(false, OnIsCheckedChanged));

        /// <summary>
        /// AddOwner returns the same RoutedEvent object, so this is ToggleButton's Checked event,
        /// raised here from an IconButton.
        /// </summary>
        public static readonly RoutedEvent CheckedEvent = ToggleButton.CheckedEvent.AddOwner(typeof(IconButton));

        private static readonly Brush CheckedBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0xE4, 0xFD));
        private static readonly Brush HoverBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xED));

        public IconButton()
        {
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            Padding = new Thickness(6, 4, 6, 4);
            MinWidth = 28;
            MinHeight = 28;
            // The template is set as a local value, and each instance gets its own tree from
            // CreateTemplate.
            Template = CreateTemplate();
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public event RoutedEventHandler Checked
        {
            add => AddHandler(CheckedEvent, value);
            remove => RemoveHandler(CheckedEvent, value);
        }

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to true raises Checked. Unchecking raises nothing, and setting true on
            // an already checked button is no change.
            if ((bool)e.NewValue)
            {
                IconButton button = (IconButton)d;
                button.RaiseEvent(new RoutedEventArgs(CheckedEvent, button));
            }
        }

        // 边框（圆角）+ 内容；选中、悬停、禁用各有外观
        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "border");
            // Template bindings carry the button's own Background, border, CornerRadius and
            // Padding into the border named "border", which the triggers target.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new TemplateBindingExtension(CornerRadiusProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            presenter.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
            border.AppendChild(presenter);

            ControlTemplate template = new ControlTemplate(typeof(IconButton)) { VisualTree = border };
            Trigger hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, HoverBrush, "border"));
            template.Triggers.Add(hover);
            // This trigger is added after the hover trigger, so a checked button under the mouse
            // keeps the checked brush.
            Trigger check = new Trigger { Property = IsCheckedProperty, Value = true };
            check.Setters.Add(new Setter(Border.BackgroundProperty, CheckedBrush, "border"));
            template.Triggers.Add(check);
            Trigger disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            // No target name is given, so the whole button fades, content included.
            disabled.Setters.Add(new Setter(OpacityProperty, 0.4));
            template.Triggers.Add(disabled);
            return template;
        }
    }
}

/*
 * Provides an icon button: a Border that draws a Geometry, with fill, hover, pressed, disabled and
 * checked brushes exposed as dependency properties for its XAML to bind to. Setting DataContext to
 * itself makes those bindings resolve against the button's own properties. When the left mouse
 * button is released, the button toggles IsChecked if CheckEnable allows it and then calls the
 * Clicked delegate with itself. IsChecked raises both the dependency-property change and
 * PropertyChanged.
 */
using FormulaCommons;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace WPFMindControls.Other.CustomizeControl
{
    /// <summary>
    /// PathButton.xaml 的交互逻辑
    /// </summary>
    public partial class PathButton : Border, INotifyPropertyChanged
    {
        /// <summary>
        /// Clicked is a plain delegate field, not an event. += adds a subscriber, = replaces all of
        /// them, and it stays null until something is attached.
        /// </summary>
        public delegate void Click(PathButton pathButton);
        public PathButton.Click Clicked;
        #region DependencyProperty

        /// <summary>
        /// 是否被选中
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(PathButton), new FrameworkPropertyMetadata(false) { BindsTwoWayByDefault = true });

        /// <summary>
        /// 路径数据（PathGeometry）
        /// </summary>
        public static readonly DependencyProperty PathDataProperty = DependencyProperty.Register("PathData", typeof(Geometry), typeof(PathButton), new PropertyMetadata(new PathGeometry()));

        /// <summary>
        /// 默认填充色
        /// </summary>
        public static readonly DependencyProperty DefaultFillBrushProperty = DependencyProperty.Register("DefaultFillBrush", typeof(Brush), typeof(PathButton), new PropertyMetadata(Brushes.DarkGray));

        /// <summary>
        /// 鼠标悬停颜色
        /// </summary>
        public static readonly DependencyProperty MouseOverBrushProperty = DependencyProperty.Register("MouseOverBrush", typeof(Brush), typeof(PathButton), new PropertyMetadata(Brushes.DeepSkyBlue));

        /// <summary>
        /// 鼠标按下颜色
        /// </summary>
        public static readonly DependencyProperty IsPressedBrushProperty = DependencyProperty.Register("IsPressedBrush", typeof(Brush), typeof(PathButton), new PropertyMetadata(Brushes.DodgerBlue));

        /// <summary>
        /// 禁用时统一填充色
        /// </summary>
        public static readonly DependencyProperty IsEnabledBrushProperty = DependencyProperty.Register("IsEnabledBrush", typeof(Brush), typeof(PathButton), new PropertyMetadata(Brushes.Transparent));

        /// <summary>
        /// 选中时的背景色
        /// </summary>
        public static readonly DependencyProperty CheckedBrushProperty = DependencyProperty.Register("CheckedBrush", typeof(Brush), typeof(PathButton), new PropertyMetadata(Brushes.Transparent));

        /// <summary>
        /// 内容宽度
        /// </summary>
        public static readonly DependencyProperty ContentWidthProperty = DependencyProperty.Register("ContentWidth", typeof(double), typeof(PathButton), new PropertyMetadata(10.0));

        /// <summary>
        /// 内容高度  
        /// </summary>
        public static readonly DependencyProperty ContentHeightProperty = DependencyProperty.Register("ContentHeight", typeof(double), typeof(PathButton), new PropertyMetadata(10.0));

        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        public  void OnPropertyChanged(string propertyName)
        {
            
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #region Property

        /// <summary>
        /// 是否被选中
        /// </summary>
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            // Notifies only on a real change. A binding or a style that writes the value calls
            // SetValue directly, skips this setter and raises no PropertyChanged.
            set
            {
                if (IsChecked!= value)
                {
                    SetValue(IsCheckedProperty, value);
                    this.OnPropertyChanged("IsChecked");
                }
            
                
            }
        }

        /// <summary>
        /// 路径数据（PathGeometry）
        /// </summary>
        public Geometry PathData
        {
            get { return (Geometry)GetValue(PathDataProperty); }
            set { SetValue(PathDataProperty, value); }
        }

        /// <summary>
        /// 默认填充色
        /// </summary>
        public Brush DefaultFillBrush
        {
            get { return (Brush)GetValue(DefaultFillBrushProperty); }
            set { SetValue(DefaultFillBrushProperty, value); }
        }

        /// <summary>
        /// 鼠标悬停颜色
        /// </summary>
        public Brush MouseOverBrush
        {
            get { return (Brush)GetValue(MouseOverBrushProperty); }
            set { SetValue(MouseOverBrushProperty, value); }
        }

        /// <summary>
        /// 鼠标按下颜色
        /// </summary>
        public Brush IsPressedBrush
        {
            get { return (Brush)GetValue(IsPressedBrushProperty); }
            set { SetValue(IsPressedBrushProperty, value); }
        }

        /// <summary>
        /// 禁用时统一填充色
        /// </summary>
        public Brush IsEnabledBrush
        {
            get { return (Brush)GetValue(IsEnabledBrushProperty); }
            set { SetValue(IsEnabledBrushProperty, value); }
        }

        /// <summary>
        /// 选中时的背景色
        /// </summary>
        public Brush CheckedBrush
        {
            get { return (Brush)GetValue(CheckedBrushProperty); }
            set { SetValue(CheckedBrushProperty, value); }
        }

        /// <summary>
        /// 内容宽度
        /// </summary>
        public double ContentWidth
        {
            get { return (double)GetValue(ContentWidthProperty); }
            set { SetValue(ContentWidthProperty, value); }
        }

        /// <summary>
        /// 内容高度  
        /// </summary>
        public double ContentHeight
        {
            get { return (double)GetValue(ContentHeightProperty); }
            set { SetValue(ContentHeightProperty, value); }
        }
        #endregion
        /// <summary>
        /// When false, clicks still invoke Clicked but leave IsChecked unchanged, as a plain push
        /// button.
        /// </summary>
        public bool CheckEnable { get; set; } = true;
        public PathButton()
        {
            InitializeComponent();

            // Replaces any inherited DataContext, so bindings inside the button resolve against
            // its own dependency properties.
            this.DataContext = this;

        }
        private void contentBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The toggle happens before Clicked is called, so subscribers already see the new
        /// IsChecked.
        /// </summary>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CheckEnable)
            {
                IsChecked = !IsChecked;
            }
            if (Clicked != null)
            {
                Clicked(this);
            }
        }

        /// <summary>
        /// Tunnelling version of the release handler, with the same toggle-then-notify order. It
        /// runs before child elements handle the release.
        /// </summary>
        private void Border_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CheckEnable)
            {
                IsChecked = !IsChecked;
            }
            if (Clicked != null)
            {
                Clicked(this);
            }
        }
    }
}

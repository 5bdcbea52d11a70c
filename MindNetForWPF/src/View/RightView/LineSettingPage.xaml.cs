/*
 * Holds the line-appearance settings of a map: line type, thickness, end caps, line color and map
 * background color. Setting the public properties pushes values into the controls, with combo box
 * indexes looked up through BaseLineHelper and colors painted onto borders, and raises no change
 * event. A user's choice in a combo box writes the backing field and then raises LineTypeChanged,
 * LineThicknessChanged or LineCapChanged with the page itself, so handlers read the new value back
 * from its properties. The color buttons change nothing themselves; they only raise PopColorPick
 * with the clicked element, the pick type and the current brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Business.Enum;
using WPFMindControls.Layout;
using Common;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// LineSettingPage.xaml 的交互逻辑
    /// </summary>
    public partial class LineSettingPage : Grid
    {
        public UIElement CurrentDragEvent;
        private MMLineType _lineType;
        private MMLineThickness _lineThickness;
        /// <summary>
        /// Two-entry cap array; the arrow combo box stands for the four ways its two entries can be
        /// Arrow or not. The cap handler writes into this array in place, so an array handed in
        /// through LineCapTypes is itself changed by later user choices.
        /// </summary>
        public LineCapType[] _lineCapsTypes = new LineCapType[2];
        /// <summary>
        /// Kept as an RGBA string and turned into a brush with Common.Utils each time it is shown
        /// or passed to the color picker.
        /// </summary>
        private string _lineColor;
        private SolidColorBrush _mapBackColor;

        //委托

        //颜色拾取器
        public delegate void PopColorPickHandler(FrameworkElement element, ColorPickType pickType, SolidColorBrush defaultSelectedBrush);
        /// <summary>
        /// Raised by both color buttons; element is the clicked sender, or null when the sender is
        /// not a FrameworkElement.
        /// </summary>
        public event PopColorPickHandler PopColorPick;

        // 线条类型
        public delegate void AppearanceAttributeChange(LineSettingPage stylePage);
        /// <summary>
        /// Raised only from the user's combo box choice, never from the LineType setter, and only
        /// when the mapped type differs from the stored one.
        /// </summary>
        public event AppearanceAttributeChange LineTypeChanged;

        // 线条粗细
        public event AppearanceAttributeChange LineThicknessChanged;

        //线条颜色
        public event AppearanceAttributeChange LineColorChanged;
        //线条箭头方式
        public event AppearanceAttributeChange LineCapChanged;
      
        /// <summary>
        /// A null value falls back to a white brush, so the getter never returns null once the
        /// setter has run, and the preview border always gets a brush.
        /// </summary>
        public SolidColorBrush MapBackColor
        {
            get
            {
                return _mapBackColor;
            }
            set
            {
                if (value != null)
                {
                    _mapBackColor = value;
                }
                else
                {
                    _mapBackColor = new SolidColorBrush(Colors.White);
                }
                mapBackColorBorder.Background = _mapBackColor;
              
            }
        }
        /// <summary>
        /// The setter stores the value and then moves lineTypeBox to the matching index without
        /// raising LineTypeChanged.
        /// </summary>
        public MMLineType LineType
        {
            get
            {
                return _lineType;
            }
            set
            {
                _lineType = value;
                SyncLineType();
            }
        }
        public MMLineThickness LineThickness
        {
            get
            {
                return _lineThickness;
            }
            set
            {
                _lineThickness = value;
                SyncLineThickness();
            }
        }
        /// <summary>
        /// The setter keeps the given array reference rather than copying it; a null array is
        /// stored but leaves arrowBox as it was, since SyncLineCap skips null.
        /// </summary>
        public LineCapType[] LineCapTypes
        {
            get
            {
                return _lineCapsTypes;
            }
            set
            {
                _lineCapsTypes = value;
                SyncLineCap(_lineCapsTypes);
            }
        }
        /// <summary>
        /// A null value is replaced by black in RGBA string form, so the preview border and the
        /// line picker always have a color to parse.
        /// </summary>
        public string LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                if (value != null)
                {
                    _lineColor = value;
                }
                else
                {
                    _lineColor = Common.Utils.ColorBrushToRGBAString(new SolidColorBrush(Colors.Black));
                }
                lineColorBorder.Background = Common.Utils.ColorBrushFromRGBAString(_lineColor);
               
            }
        }
        public LineSettingPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 设置线条类型下拉框的值
        /// </summary>

        private void SyncLineType()
        {
            // Setting SelectedIndex here fires lineTypeBox_SelectionChanged, which ignores the
            // change unless some element holds mouse capture, so syncing from code normally raises
            // no event.
            int index  = BaseLineHelper.ShareInstance().LineTypeIndex(this._lineType);
            this.lineTypeBox.SelectedIndex = index;
        }
        /// <summary>
        /// 设置线条粗细下拉框的值
        /// </summary>
        private void SyncLineThickness()
        {
            int index = BaseLineHelper.ShareInstance().LineThicknessIndex(this._lineThickness);
            this.lineThicknessBox.SelectedIndex = index;
        }
        /// <summary>
        /// Maps the cap pair to arrowBox positions: neither entry Arrow gives 0, only the second
        /// gives 1, only the first gives 2, both give 3; for example a non-Arrow first entry and an
        /// Arrow second entry select index 1.
        /// </summary>
        private void SyncLineCap(LineCapType[] lineCaps)
        {
            if (lineCaps != null)
            {
                if (lineCaps[0] != LineCapType.Arrow && lineCaps[1] != LineCapType.Arrow)
                {
                    this.arrowBox.SelectedIndex = 0;
                }
                else if (lineCaps[0] != LineCapType.Arrow && lineCaps[1] == LineCapType.Arrow)
                {
                    this.arrowBox.SelectedIndex = 1;
                }
                else if (lineCaps[0] == LineCapType.Arrow &&lineCaps[1] != LineCapType.Arrow)
                {
                    this.arrowBox.SelectedIndex = 2;
                }
                else if (lineCaps[0] == LineCapType.Arrow && lineCaps[1] == LineCapType.Arrow)
                {
                    this.arrowBox.SelectedIndex = 3;
                }
            }
        }
        /// <summary>
        /// 线条类型改变时执行的监听事件
        /// </summary>

        private void lineTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           
            // Acts only while an element holds mouse capture, as during interaction with the open
            // dropdown, which separates user choices from index changes made by SyncLineType.
            if (Mouse.Captured != null)
            {
                // SelectedIndex is -1 when nothing is selected, which has no line type to map.
                if (this.lineTypeBox.SelectedIndex >= 0)
                {
                    int index = this.lineTypeBox.SelectedIndex;
                    MMLineType type = BaseLineHelper.ShareInstance().LineType(index);
                    // Choosing the type already stored raises no event.
                    if (this._lineType == type)
                    {
                        return;
                    }
                    // Writes the field rather than the property so the combo box is not synced
                    // again from inside its own selection handler.
                    this._lineType = type;
                    this.LineTypeChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// 点击背景颜色
        /// </summary>
        private void mapBackColorBtn_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            // The current background brush goes to the picker as its default, and
            // ColorPickType.MapBack tells the handler which color is being chosen.
            this.PopColorPick?.Invoke(element, ColorPickType.MapBack, this.MapBackColor);
        }
        /// <summary>
        /// 点击线条颜色
        /// </summary>
        private void lineColorBtn_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
           // The stored RGBA string is turned into a brush so the picker opens on the current line
           // color.
           SolidColorBrush solidColor = Utils.ColorBrushFromRGBAString(this.LineColor);
            this.PopColorPick?.Invoke(element, ColorPickType.Line, solidColor);
        }
        /// <summary>
        /// 线条粗细改变时执行的回调方法
        /// </summary>

        private void lineThicknessBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same capture filter as the line type handler, so thickness changes made by
            // SyncLineThickness raise no event.
            if (Mouse.Captured != null)
            {
                if (this.lineThicknessBox.SelectedIndex >= 0)
                {
                    int index = this.lineThicknessBox.SelectedIndex;
                    MMLineThickness type = BaseLineHelper.ShareInstance().LineThickness(index);
                    if (this._lineThickness == type)
                    {
                        return;
                    }
                    // Only a thickness that differs from the stored one reaches the field and
                    // raises LineThicknessChanged.
                    this._lineThickness = type;
                    this.LineThicknessChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// 线条首尾箭头方式改变时执行的回调方法
        /// </summary>

        private void lineCapBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stricter than the other handlers: the arrow box itself must hold capture, not just
            // any element.
            if (Mouse.Captured != this.arrowBox) { return; }
            {
                if (this.arrowBox.SelectedIndex >= 0)
                {
                    int index = this.arrowBox.SelectedIndex;
                    // The pair for the chosen index is copied into the existing array, which
                    // bypasses the LineCapTypes setter and SyncLineCap; unlike the type and
                    // thickness handlers, no comparison with the old caps is made before raising
                    // LineCapChanged.
                    LineCapType[] linecaps = BaseLineHelper.ShareInstance().GetLineCapType(index);
                    this.LineCapTypes[0] = linecaps[0];
                    this.LineCapTypes[1] = linecaps[1];
                    this.LineCapChanged?.Invoke(this);
                }
            }
        }
    }
}

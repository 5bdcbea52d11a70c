/*
 * Property panel for the lines of a mind map. It shows the color, thickness and arrow caps shared
 * by the selected lines, and raises events when the user changes one of them. SyncLines reduces
 * the lines to common values through MindMap's getters and assigns them to the three properties,
 * whose setters update the swatch and the two combo boxes. User edits come back through the
 * selection handlers. Color takes a round trip: PopColorPick asks the host for a picker, and the
 * host then calls backPopColorPick. Listeners receive only this page and read the new value from
 * its properties.
 */
using Business.Enum;
using Common;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFMindControls.Layout;
using WPFMindControls.Line;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// NodeLinePage.xaml 的交互逻辑
    /// </summary>
    public partial class NodeLinePage : UserControl
    {
        /// <summary>
        /// 线条颜色
        /// </summary>
        private String _lineColor;

        /// <summary>
        /// 颜色板弹出
        /// </summary>
        public event PopColorPickHandler PopColorPick;

        /// <summary>
        /// 线条颜色属性更改
        /// </summary>
        public event AppearanceAttributeChange LineColorChanged;

        /// <summary>
        /// 线条宽度属性更改
        /// </summary>
        public event AppearanceAttributeChange LineThicknessChanged;

        /// <summary>
        /// 线条样式属性更改
        /// </summary>
        public event AppearanceAttributeChange LineCapChanged;

        /// <summary>
        /// 外观属性更改句柄
        /// </summary>
        /// <param name="stylePage"></param>
        public delegate void AppearanceAttributeChange(NodeLinePage stylePage);

        /// <summary>
        /// 颜色板弹出句柄
        /// </summary>
        /// <param name="element"></param>
        /// <param name="pickType"></param>
        /// <param name="defaultSelectedBrush">默认选中的颜色板颜色, 直接传递当前线条的颜色即可</param>
        public delegate void PopColorPickHandler(FrameworkElement element, ColorPickType pickType, SolidColorBrush defaultSelectedBrush);

        /// <summary>
        /// 线条粗细
        /// </summary>
        private MMLineThickness _lineThickness;

        /// <summary>
        /// Index 0 is the cap shown as a left arrow and index 1 the right one, as SyncLineCap maps
        /// them.
        /// </summary>
        public LineCapType[] _lineCapsTypes = new LineCapType[2];

        public NodeLinePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 在线条或节点属性面板上同线条同步属性面板
        /// </summary>
        public void SyncLines(List<MindLine> listLine, MindMap mindMap)
        {
            // Each value starts at its "mixed or unknown" sentinel: a null color (shown as black),
            // Default thickness, and no caps. With an empty list these sentinels are applied
            // unchanged.
            String lineColor = null;
            MMLineThickness lineThickness = MMLineThickness.Default;
            LineCapType[] lineCapsType = new LineCapType[2] { LineCapType.LC_none, LineCapType.LC_none };
            MindBaseNode attachedNode = null;
            for (var i = 0; i < listLine.Count; i++)
            {
                MindLine line = listLine[i];
                attachedNode = line.AttachedNode;
                // The first line seeds all three values, so comparing it against itself below
                // changes nothing.
                if (i == 0)
                {
                    lineColor = mindMap.GetLineColor(attachedNode, line);
                    lineThickness = mindMap.GetLineThickness(attachedNode, line);
                    lineCapsType = mindMap.GetLineCaps(attachedNode, line);
                }
                // Once the color is null it stays null, because the check skips it. For example,
                // with red and blue lines the panel ends up showing black.
                if(!String.IsNullOrEmpty(lineColor) && lineColor != mindMap.GetLineColor(attachedNode, line))
                {
                    lineColor = null;
                }
                if(lineThickness != mindMap.GetLineThickness(attachedNode, line))
                {
                    // Selected marks thicknesses that differ among the lines.
                    lineThickness = MMLineThickness.Selected;
                }
                if (!MindBaseNode.isEqualCap(lineCapsType, mindMap.GetLineCaps(attachedNode, line)))
                {
                    // On any cap mismatch both ends fall back to LC_none, which SyncLineCap shows
                    // as arrow index 0.
                    lineCapsType = new LineCapType[2] { LineCapType.LC_none, LineCapType.LC_none };
                }
            }
            // The setters move the combo boxes programmatically while no mouse is captured, so the
            // selection handlers return without raising change events.
            LineColor = lineColor;
            LineThickness = lineThickness;
            LineCapTypes = lineCapsType;
        }

        /// <summary>
        /// 线条颜色
        /// </summary>
        public String LineColor
        {
            get { return this._lineColor; }
            set
            {
                // A null value is replaced by black's RGBA string, so after any assignment the
                // getter returns a color string, never null.
                if (value == null)
                {
                    _lineColor = Utils.ColorBrushToRGBAString(new SolidColorBrush(Colors.Black));
                }
                else
                {
                    _lineColor = value;
                }
                lineColorBorder.Background = Utils.ColorBrushFromRGBAString(_lineColor);
            }
        }

        /// <summary>
        /// 线条颜色弹出按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lineColorBtn_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            // The current color is passed so the picker opens with it preselected.
            SolidColorBrush selectedBrush = Utils.ColorBrushFromRGBAString(LineColor);
            PopColorPick?.Invoke(element, ColorPickType.NodeLine, selectedBrush);
        }

        /// <summary>
        /// 通知颜色完改变了
        /// </summary>
        /// <param name="brush">被选中的颜色</param>
        public void backPopColorPick(SolidColorBrush brush)
        {
            // The host calls this with the picked brush. The stored string is what
            // LineColorChanged listeners read through LineColor.
            LineColor = Utils.ColorBrushToRGBAString(brush);
            LineColorChanged(this);
        }

        /// <summary>
        /// 线条厚度
        /// </summary>
        public MMLineThickness LineThickness
        {
            get { return _lineThickness; }
            set {
                _lineThickness = value;
                SyncLineThickness();
            }
        }

        /// <summary>
        /// 设置线条厚度
        /// </summary>
        private void SyncLineThickness()
        {
            // The helper turns the enum into the combo box index; setting SelectedIndex fires
            // lineThicknessBox_SelectionChanged.
            var idx = BaseLineHelper.ShareInstance().LineThicknessIndex(_lineThickness);
            lineThicknessBox.SelectedIndex = idx;
        }

        /// <summary>
        /// 线条厚度选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lineThicknessBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made from code, which happen with no mouse capture, are ignored
            // here so that only user picks raise LineThicknessChanged.
            if (Mouse.Captured == null) { return; }
            if (lineThicknessBox.SelectedIndex < 0) { return; }
            var idx = lineThicknessBox.SelectedIndex;
            var lineType = BaseLineHelper.ShareInstance().LineThickness(idx);
            // Picking the thickness already held raises no event.
            if (_lineThickness == lineType) { return; };
            // The field is written directly rather than through the property, which would only
            // push the same index back into the box.
            _lineThickness = lineType;
            LineThicknessChanged?.Invoke(this);
        }

        /// <summary>
        /// 线条样式
        /// </summary>
        public LineCapType[] LineCapTypes
        {
            get { return _lineCapsTypes; }
            set
            {
                _lineCapsTypes = value;
                SyncLineCap(_lineCapsTypes);
            }
        }

        /// <summary>
        /// 设置线帽
        /// </summary>
        /// <param name="lineCaps"></param>
        private void SyncLineCap(LineCapType[] lineCaps)
        {
            // The four checks are mutually exclusive and map caps to indices 0 to 3. For example,
            // {LC_none, Arrow} selects index 1, a right arrow. A null array leaves the box as it
            // was.
            if (lineCaps != null)
            {
                //没有箭头的情况
                if (lineCaps[0] != LineCapType.Arrow && lineCaps[1] != LineCapType.Arrow)
                {
                    arrowBox.SelectedIndex = 0;
                }
                //右箭头
                if (lineCaps[0] != LineCapType.Arrow && lineCaps[1] == LineCapType.Arrow)
                {
                    arrowBox.SelectedIndex = 1;
                }
                //左箭头
                if (lineCaps[0] == LineCapType.Arrow && lineCaps[1] != LineCapType.Arrow)
                {
                    arrowBox.SelectedIndex = 2;
                }
                //双向箭头
                if (lineCaps[0] == LineCapType.Arrow && lineCaps[1] == LineCapType.Arrow)
                {
                    arrowBox.SelectedIndex = 3;
                }
            }
        }

        private void lineCapBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only proceeds while arrowBox itself holds mouse capture, so setting the index from
            // SyncLineCap raises no event.
            if (Mouse.Captured != arrowBox) { return; }
            if (arrowBox.SelectedIndex < 0) { return; }
            var idx = arrowBox.SelectedIndex;
            var lineCap = BaseLineHelper.ShareInstance().GetLineCapType(idx);
            // The helper's pair is copied into the array last assigned to LineCapTypes, in place,
            // so that same array object now holds the new caps when listeners read LineCapTypes.
            LineCapTypes[0] = lineCap[0];
            LineCapTypes[1] = lineCap[1];
            LineCapChanged?.Invoke(this);
        }
    }
}

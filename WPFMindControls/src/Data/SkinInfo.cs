/*
 * Holds one skin's colors: the map background, the connecting lines, and the back, border and text
 * colors of root, first-level, normal and label nodes. It also keeps the skin number saved in the
 * map, its position in the resource list and a preview image path. Only the three label colors
 * have initial values.
 */
using System.Windows.Media;

namespace WPFMindControls.Data
{
    /// <summary>
    /// 一套皮肤的颜色：背景、连线及根、一级、普通、标注节点的背景、边框、文字颜色
    /// </summary>
    public class SkinInfo
    {
        /// <summary>
        /// 皮肤编号，保存在导图中
        /// </summary>
        public int SkinIndex { get; set; }
        /// <summary>
        /// 在皮肤资源列表中的位置
        /// </summary>
        public int ListIndex { get; set; }
        /// <summary>
        /// 预览图
        /// </summary>
        public string Source { get; set; }

        public Color backColor;
        public Color lineColor;

        public Color rootNodeBackColor;
        public Color rootNodeBorderColor;
        public Color rootNodeTextColor;

        public Color mainNodeBackColor;
        public Color mainNodeBorderColor;
        public Color mainNodeTextColor;

        public Color normalNodeBackColor;
        public Color normalNodeBorderColor;
        public Color normalNodeTextColor;

        /// <summary>
        /// 皮肤资源里没有标注节点的颜色：标注节点默认无背景、无边框、深灰文字
        /// </summary>
        public Color labelNodeBackColor = Colors.Transparent;
        public Color labelNodeBorderColor = Colors.Transparent;
        public Color labelNodeTextColor = Color.FromRgb(0x33, 0x33, 0x33);
    }
}

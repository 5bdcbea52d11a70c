/*
 * Data classes that pair a Range of text with one kind of formatting or with a link; nodes and
 * flowchart lines keep lists of them to style runs of their text.
 */
using Business.Model;

namespace Business.BusinessModel.Model
{
    /// <summary>
    /// 文本片段的字体
    /// </summary>
    public class TextAttributeModel
    {
        public Range Range { get; set; }
        public string FName { get; set; }
        public double FSize { get; set; }
        /// <summary>
        /// Font style is kept as a raw int, like FontStyle on NodeModel.
        /// </summary>
        public int FStyle { get; set; }
    }

    /// <summary>
    /// 文本片段的文字颜色
    /// </summary>
    public class FgColorModel
    {
        public Range Range { get; set; }
        public string FColor { get; set; }
    }

    /// <summary>
    /// 文本片段的背景色
    /// </summary>
    public class BgColorModel
    {
        public Range Range { get; set; }
        public string BColor { get; set; }
    }

    /// <summary>
    /// 文本片段的下划线与删除线
    /// </summary>
    public class MarkLineModel
    {
        public Range Range { get; set; }
        public bool UnderLineExist { get; set; }
        public bool StrikeThroughExist { get; set; }
    }

    /// <summary>
    /// 文本中的链接：文件路径或网址
    /// </summary>
    public class LinkModel
    {
        public Range LinkRange { get; set; }
        public string LinkPath { get; set; }
        public string LinkUri { get; set; }
    }
}

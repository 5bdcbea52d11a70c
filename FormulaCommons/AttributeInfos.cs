namespace FormulaCommons
{
    /// <summary>
    /// 字体样式：粗体、斜体、粗斜体（保存为整数 0-3）
    /// </summary>
    public enum CustomFontStyle
    {
        Default = 0,
        Blod = 1,
        Italic = 2,
        BlodItalic = 3
    }

    /// <summary>
    /// 标线类型；Number 表示全部标线
    /// </summary>
    public enum MarklineType
    {
        UnderLine,
        StrikeThrough,
        Number
    }

    /// <summary>
    /// 作用于一段文本的属性
    /// </summary>
    public class BaseAttributeInfo
    {
        public Range Range { get; set; } = new Range();

        public virtual BaseAttributeInfo Clone()
        {
            return new BaseAttributeInfo { Range = CloneRange() };
        }

        protected Range CloneRange()
        {
            return Range == null ? null : new Range(Range.Start, Range.Length);
        }
    }

    /// <summary>
    /// 文字颜色（"#AARRGGBB"）
    /// </summary>
    public class FgColorInfo : BaseAttributeInfo
    {
        public string FColor { get; set; }

        public override BaseAttributeInfo Clone()
        {
            return new FgColorInfo { Range = CloneRange(), FColor = FColor };
        }
    }

    /// <summary>
    /// 文字背景色（"#AARRGGBB"）
    /// </summary>
    public class BgColorInfo : BaseAttributeInfo
    {
        public string BColor { get; set; }

        public override BaseAttributeInfo Clone()
        {
            return new BgColorInfo { Range = CloneRange(), BColor = BColor };
        }
    }

    /// <summary>
    /// 字体、字号与字体样式；字体为空或字号为 0 时使用编辑器的字体、字号
    /// </summary>
    public class TextAttributeInfo : BaseAttributeInfo
    {
        public string FName { get; set; }

        public double FSize { get; set; }

        public CustomFontStyle FStyle { get; set; }

        public bool IsBold
        {
            get
            {
                return FStyle == CustomFontStyle.Blod || FStyle == CustomFontStyle.BlodItalic;
            }
        }

        public bool IsItalic
        {
            get
            {
                return FStyle == CustomFontStyle.Italic || FStyle == CustomFontStyle.BlodItalic;
            }
        }

        /// <summary>
        /// 由粗体、斜体得到字体样式
        /// </summary>
        public static CustomFontStyle GetFontStyle(bool bold, bool italic)
        {
            if (bold)
            {
                return italic ? CustomFontStyle.BlodItalic : CustomFontStyle.Blod;
            }
            return italic ? CustomFontStyle.Italic : CustomFontStyle.Default;
        }

        public override BaseAttributeInfo Clone()
        {
            return new TextAttributeInfo { Range = CloneRange(), FName = FName, FSize = FSize, FStyle = FStyle };
        }
    }

    /// <summary>
    /// 下划线与删除线
    /// </summary>
    public class MarkLineInfo : BaseAttributeInfo
    {
        public bool UnderLineExist { get; set; }

        public bool StrikeThroughExist { get; set; }

        /// <summary>
        /// 两种标线都没有的片段不再保留
        /// </summary>
        public bool IsValid()
        {
            return UnderLineExist || StrikeThroughExist;
        }

        public override BaseAttributeInfo Clone()
        {
            return new MarkLineInfo { Range = CloneRange(), UnderLineExist = UnderLineExist, StrikeThroughExist = StrikeThroughExist };
        }
    }

    /// <summary>
    /// 文本中的链接：节点/文件路径或网址；Lost 表示打开失败
    /// </summary>
    public class LinkInfo
    {
        public Range LinkRange { get; set; } = new Range();

        public string LinkPath { get; set; }

        public string LinkUri { get; set; }

        public bool Lost { get; set; }

        public LinkInfo Clone()
        {
            return new LinkInfo
            {
                LinkRange = new Range(LinkRange.Start, LinkRange.Length),
                LinkPath = LinkPath,
                LinkUri = LinkUri,
                Lost = Lost
            };
        }
    }

    /// <summary>
    /// 公式内容：LaTeX、在文本中的位置及字号
    /// </summary>
    public class FormulaContentInfo
    {
        public string Latex { get; set; }

        public int Index { get; set; }

        public double FontSize { get; set; }
    }

    /// <summary>
    /// 公式、表格的选中程度
    /// </summary>
    public enum SelectCoverType
    {
        None,
        All
    }

    /// <summary>
    /// 光标移动的方向
    /// </summary>
    public enum Direction
    {
        None,
        Left,
        Right,
        Up,
        Down
    }

    /// <summary>
    /// 粘贴或拖入编辑器的数据类型
    /// </summary>
    public enum ClipboardDropDataTypeEnum
    {
        None,
        /// <summary>
        /// 纯文本
        /// </summary>
        Text,
        /// <summary>
        /// 编辑器内复制的内容（含公式、表格与文字属性）
        /// </summary>
        EditorContent
    }
}

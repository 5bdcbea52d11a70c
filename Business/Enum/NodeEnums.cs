/*
 * Declares the mind map's node kinds, border shapes, line styles, line caps, line thicknesses,
 * anchor points, text alignments and selected line ends, plus integer constants for how node marks
 * are placed. All of these are plain value definitions with no behaviour.
 */
namespace Business.Enum
{
    /// <summary>
    /// 节点类型。前三个是层级（根、一级、其下各级），粘贴时按目标层级重排；Label 及以后的类型保持不变
    /// </summary>
    public enum MMNodeType
    {
        /// <summary>
        /// Members are numbered implicitly from 0, so Root is 0, Head1 is 1, Normal is 2, Label is
        /// 3 and UnrelatedNode is 9; inserting a member shifts the value of every member after it.
        /// </summary>
        Root,
        Head1,
        Normal,
        /// <summary>
        /// 标注节点
        /// </summary>
        Label,
        ImageNode,
        Link,
        Formula,
        Summary,
        VagueLine,
        UnrelatedNode
    }

    /// <summary>
    /// 节点边框形状，默认为圆角矩形
    /// </summary>
    public enum MMBorderType
    {
        /// <summary>
        /// Default is 0, so an uninitialised MMBorderType field already holds Default.
        /// </summary>
        Default,
        None,
        Ellipes,
        Circle,
        /// <summary>
        /// 胶囊形（两端半圆）
        /// </summary>
        Rounded,
        Diamend,
        Document,
        Dashed,
        Parallelogram,
        SpecialCircle
    }

    /// <summary>
    /// 连线类型。Default 表示跟随导图；LT_Indirect 折线、LT_Direct 直线、LT_Curve 曲线为导图级的线型，其余为各布局的绘制方式
    /// </summary>
    public enum MMLineType
    {
        /// <summary>
        /// Default is 0 and the numbering runs on in order, so LT_Curve is 3 and MutipleLine is 20.
        /// </summary>
        Default,
        LT_Indirect,
        LT_Direct,
        LT_Curve,
        ARROW_LINE_AND_IN,
        TORTUOUS_STRAIGHT_LINE_ARROW,
        ARROW_LINE_BRIDGE,
        LINE_BRIDGE,
        ARROW_LINE_RIGHT,
        ARROW_LINE,
        SIMPLE_LINE,
        SIMPLE_LINE_ARROW,
        DIRECT_LINE_FREE_ARROW,
        DIRECT_LINE_FREE,
        MMLineNoneLine,
        MMLineIncline,
        MMLineParaRection,
        MMLineZnShaped,
        MMLineSmooth,
        MMLineBroken,
        MutipleLine
    }

    /// <summary>
    /// 线端样式；LC_none 在节点上表示跟随根节点，流程线未设置时为 -1
    /// </summary>
    public enum LineCapType
    {
        /// <summary>
        /// LC_none is 0; the -1 used for an unset flow line has no member here, so casting -1 to
        /// this type gives an unnamed value.
        /// </summary>
        LC_none,
        Arrow,
        Dot
    }

    /// <summary>
    /// 线宽；Default 表示跟随根节点，Selected 只用于界面上表示多条线线宽不同
    /// </summary>
    public enum MMLineThickness
    {
        Selected = -1,
        /// <summary>
        /// Default gets 0 because implicit numbering continues from Selected = -1.
        /// </summary>
        Default
    }

    /// <summary>
    /// 连线在节点上的位置；eNone 为自动，DRAG_POINT 表示端点不在节点上而是自由坐标
    /// </summary>
    public enum PointInNodeType
    {
        /// <summary>
        /// eNone is 0, so a default or zero value means automatic placement; DRAG_POINT is 6.
        /// </summary>
        eNone,
        eLeft,
        eTop,
        eRight,
        eBottom,
        eInformationBoard,
        DRAG_POINT
    }

    /// <summary>
    /// 文字对齐；Default 时标注节点左对齐，其余居中
    /// </summary>
    public enum MMTextAlignment
    {
        Default,
        Left,
        Center,
        Right
    }

    /// <summary>
    /// 连线选中的端点
    /// </summary>
    public enum LineSelectType
    {
        None,
        Start,
        End
    }

    /// <summary>
    /// 节点标记的摆放方式，与 MindBaseNode.MarkStyle 比较
    /// </summary>
    public static class MAP_NODE_MARK_STYLE
    {
        /// <summary>
        /// These are const int fields rather than an enum, so each use is compiled in as its
        /// literal value and compares directly with an integer style.
        /// </summary>
        public const int None = -1;
        public const int GroupMark = 0;
        public const int SingelMark = 2;
    }
}

using System.Windows;

namespace WPFMindControls.Map
{
    /// <summary>
    /// 节点对齐方式，与右键菜单的 LayoutAlign 一一对应（按整数互转）
    /// </summary>
    public enum NodesPosAlign
    {
        /// <summary>
        /// 左对齐
        /// </summary>
        V_Left,
        /// <summary>
        /// 水平居中对齐
        /// </summary>
        V_Middle,
        /// <summary>
        /// 右对齐
        /// </summary>
        V_Right,
        /// <summary>
        /// 顶部对齐
        /// </summary>
        H_Top,
        /// <summary>
        /// 垂直居中对齐
        /// </summary>
        H_Middle,
        /// <summary>
        /// 底部对齐
        /// </summary>
        H_Bottom
    }

    /// <summary>
    /// 节点等距方式，与右键菜单的 LayoutSpaceSame 一一对应
    /// </summary>
    public enum NodesSpace
    {
        /// <summary>
        /// 水平等距
        /// </summary>
        H_Same,
        /// <summary>
        /// 垂直等距
        /// </summary>
        V_Same
    }

    /// <summary>
    /// 对齐菜单项的 Tag，顺序与 NodesPosAlign 相同
    /// </summary>
    public enum LayoutAlign
    {
        Left_Align,
        Center_Align,
        Right_Align,
        Top_Align,
        Middle_Align,
        Bottom_Align
    }

    /// <summary>
    /// 等距菜单项的 Tag，顺序与 NodesSpace 相同
    /// </summary>
    public enum LayoutSpaceSame
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// 更换皮肤的方式
    /// </summary>
    public enum SkinChangeMode
    {
        /// <summary>
        /// 只更新导图的皮肤显示，不保存、不改动节点
        /// </summary>
        UpdateMapSkinOnly,
        /// <summary>
        /// 保存到所有节点，保留节点的自定义样式
        /// </summary>
        SaveToAllWithAllStyle,
        /// <summary>
        /// 保存到所有节点，清除自定义样式，全部使用皮肤样式
        /// </summary>
        SaveToAllWithSkinStyle
    }

    /// <summary>
    /// 提示信息，返回显示提示的窗口
    /// </summary>
    public delegate Window InfoTipDele_New(string title, string info);
}

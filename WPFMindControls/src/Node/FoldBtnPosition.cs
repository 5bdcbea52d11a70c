/*
 * Lists the three sides of a node where the fold button can sit.
 */
namespace WPFMindControls.Node
{
    /// <summary>
    /// 折叠按钮在节点上的位置
    /// </summary>
    public enum FoldBtnPosition
    {
        Bottom,
        Left,
        Right
    }
}

/*
 * Names the two shapes a document status mark can take.
 */
namespace WPFMindControls.Other.DocumentMark
{
    /// <summary>
    /// 文档状态标记的形状：实心圆或圆环
    /// </summary>
    public enum DocumentMarkType
    {
        Circle,
        Ring
    }
}

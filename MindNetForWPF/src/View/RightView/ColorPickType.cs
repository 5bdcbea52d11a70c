
namespace MindNetForWPF.View.RightView
{
    //颜色拾取的类型，在颜色控件中用到
    public enum ColorPickType
    {
        //文本颜色
        Text,
        //背景颜色
        Back,
        //边框颜色
        Border,
        //节点连线颜色
        NodeLine,
        //线颜色
        Line,
        //思维导图背景颜色
        MapBack,
        //表格文字颜色
        TableText
    }
}

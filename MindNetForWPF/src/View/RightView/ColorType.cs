namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// 颜色设置类型
    /// </summary>
    public enum ColorType
    {
        //图元、通用设置-字体色
        Foreground = 0,
        //图元、通用设置-背景颜色
        Background = 3,
        //表格-背景颜色
        CellBackground = 1,
        //表格-边框颜色
        CellBorderColor = 2
    }
}

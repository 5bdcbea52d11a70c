/*
 * File list mode; values are fixed explicitly at 0 and 1.
 */
namespace MindNetForWPF.View.LeftListView
{
    public enum FileDisplayMode
    {
        //正常显示文件列表
        Normal = 0,
        //搜索模式
        Search = 1
    }

}

using System.Collections.Generic;

namespace Business.Base
{
    /// <summary>
    /// 节点数据的基类，节点模型与同步记录共用
    /// </summary>
    public class MMNodeBase
    {
        public string identifier { get; set; }

        /// <summary>
        /// 复制基类数据到另一个节点对象
        /// </summary>
        public void CopyTo(MMNodeBase target)
        {
            target.identifier = identifier;
        }
    }

    /// <summary>
    /// 文件数据的基类
    /// </summary>
    public class MMMapBase
    {
        public string identifier { get; set; }
    }

    /// <summary>
    /// 节点数据的转换工具
    /// </summary>
    public static class MMNodeBaseUtils
    {
        /// <summary>
        /// 图片渲染大小 "宽,高"
        /// </summary>
        public static string KeyValuePairToSize(KeyValuePair<int, int> size)
        {
            return size.Key + "," + size.Value;
        }

        /// <summary>
        /// 界面显示的大小 "宽 x 高"
        /// </summary>
        public static string SizeToString(KeyValuePair<int, int> size)
        {
            return size.Key + " x " + size.Value;
        }
    }
}

using Common;

namespace GraphicsLayoutHelper
{
    public static class Util
    {
        /// <summary>
        /// 图片在本地图片目录中的保存路径，以 name（如 QQ 群号）命名
        /// </summary>
        public static string CreateImageResPath(string name)
        {
            return ImageUtil.CreateImageResPath(name);
        }
    }
}

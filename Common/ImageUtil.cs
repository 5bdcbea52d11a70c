/*
 * Builds and finds each node's image file path in an Image folder under the root folder, creating
 * that folder on every call so callers never need to.
 */
using System.IO;
using System.Linq;

namespace Common
{
    /// <summary>
    /// 图片节点的本地图片文件，存放在 根目录\Image\ 下，以节点 Identifier 命名
    /// </summary>
    public static class ImageUtil
    {
        private static string ImageFolder()
        {
            string dir = Utils.GetRootFolder() + "Image" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 节点图片的保存路径 Image\{identifier}.png
        /// </summary>
        public static string CreateImageResPath(string identifier)
        {
            return ImageFolder() + identifier + ".png";
        }

        /// <summary>
        /// 节点已有的图片文件（任意扩展名），没有时返回 null
        /// </summary>
        public static string GetImageNodeResFile(string identifier)
        {
            // The wildcard matches any extension, so an image saved with another extension is
            // found too; with several matches the first one returned is used.
            return Directory.GetFiles(ImageFolder(), identifier + ".*").FirstOrDefault();
        }
    }
}

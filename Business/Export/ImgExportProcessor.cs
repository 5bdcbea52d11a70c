/*
 * Copies the local image of each image node into an export folder, one at a time, on the calling
 * thread. The callback runs only after the loop finishes.
 */
using System.IO;
using System.Linq;
using Business.BusinessModel;
using Business.Enum;
using Common;

namespace Business.Export
{
    /// <summary>
    /// 导出 .mindnet 时复制图片节点的本地图片：image 目录下以节点 identifier 加原扩展名命名
    /// </summary>
    public class ImgExportProcessor
    {
        public delegate void ImgExportFinished();

        private static readonly ImgExportProcessor instance = new ImgExportProcessor();

        public static ImgExportProcessor GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// 复制文件及其子文件中全部图片节点的图片到 imgPath，完成后调用 finished；没有本地图片的节点跳过
        /// </summary>
        public void ExportImgForMapModel(MapModel mapModel, string imgPath, ImgExportFinished finished)
        {
            // Only nodes whose NodeType is ImageNode, taken from GetAllMapNodeModels, are
            // considered.
            var imageNodes = mapModel.GetAllMapNodeModels().Where(n => n.NodeType == MMNodeType.ImageNode);
            foreach (NodeModel node in imageNodes)
            {
                // A null result means the node has no local image, and the node is skipped.
                string file = ImageUtil.GetImageNodeResFile(node.Identifier);
                if (file != null)
                {
                    // Overwrite is on, so a repeated export replaces earlier copies. For example,
                    // node "n1" with a .png source becomes n1.png. imgPath must already exist.
                    File.Copy(file, Path.Combine(imgPath, node.Identifier + Path.GetExtension(file)), true);
                }
            }
            // finished may be null.
            finished?.Invoke();
        }
    }
}

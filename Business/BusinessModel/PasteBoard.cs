/*
 * Holds one process-wide clipboard for copied map nodes and for copied file entries, plus a flag
 * that says which kind of content can be pasted now. It also makes deep copies of map files that
 * keep their identifiers. Node and map lists are kept apart; replacing the nodes sets the flag,
 * but replacing the maps does not.
 */
using System.Collections.Generic;
using Business.BusinessModel.Extension;

namespace Business.BusinessModel
{
    /// <summary>
    /// 当前可粘贴的内容：导图内复制的节点，或系统剪贴板中的图片
    /// </summary>
    public enum CurrentVaildPasteType
    {
        None,
        PasteMapNode,
        SystemClipBoard
    }

    /// <summary>
    /// 程序内的剪贴板：复制的节点（导图中）与复制的文件（文件列表中）
    /// </summary>
    public class PasteBoard
    {
        private static readonly PasteBoard defaultPasteBoard = new PasteBoard();

        public static PasteBoard DefaultPasteBoard()
        {
            return defaultPasteBoard;
        }

        public CurrentVaildPasteType VaildPasteType { get; set; }
        public List<NodeModel> pasteNodeModels { get; private set; } = new List<NodeModel>();
        public List<MapModel> pasteMapModels { get; private set; } = new List<MapModel>();

        /// <summary>
        /// 以这些节点替换剪贴板中的节点
        /// </summary>
        public void AddNodeModels(List<NodeModel> nodeModels)
        {
            // Copies the list, so later changes to the caller's list leave the clipboard alone;
            // the node objects themselves are shared.
            pasteNodeModels = new List<NodeModel>(nodeModels);
            VaildPasteType = CurrentVaildPasteType.PasteMapNode;
        }

        public void ClearNodeModel()
        {
            pasteNodeModels = new List<NodeModel>();
            // Sets the flag to None whatever it held before, including SystemClipBoard.
            VaildPasteType = CurrentVaildPasteType.None;
        }

        /// <summary>
        /// 以这些文件替换剪贴板中的文件
        /// </summary>
        public void AddMapModels(List<MapModel> mapModels)
        {
            pasteMapModels = new List<MapModel>(mapModels);
        }
    }

    /// <summary>
    /// 文件的深拷贝（保留编号），用于同步记录
    /// </summary>
    public static class MapModelClone
    {
        /// <summary>
        /// 复制文件树、节点树及其内容；文件所属的项目保持引用原对象
        /// </summary>
        public static MapModel CloneMapModel(MapModel mapModel)
        {
            // The deep copy is made by converting to the export entity and back. The project is
            // then set again on every map of the cloned tree, and only the top map's parent is
            // pointed at the original's parent.
            MapModel clone = mapModel.ToExportEntity().ToModel();
            foreach (MapModel map in clone.GetAllMapModel())
            {
                map.WorkSpaceModel = mapModel.WorkSpaceModel;
            }
            clone.ParentFileModel = mapModel.ParentFileModel;
            return clone;
        }
    }
}

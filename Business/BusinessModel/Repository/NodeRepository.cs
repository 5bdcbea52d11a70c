/*
 * Loads, links, edits, copies and deletes node trees. A node keeps its children both as objects
 * (SubNodeModels, with the left and right branch subsets) and as identifier lists, and keeps its
 * content maps the same way. Each edit here updates both forms and then saves the changed rows.
 * GetNodeModelsByMap rebuilds the object links from stored identifiers, and MapRepository uses the
 * same link helpers after copying.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Business.BusinessModel.Model;
using Business.FileModifyCheck;
using Common;
using DAL;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 节点仓储：节点树（子节点、左右分支、子图）的维护、复制与删除。SaveData 连同子节点一起写
    /// </summary>
    public class NodeRepository : BaseRepository<NodeModel>
    {
        public NodeRepository() : this(DatabaseType.SQLite)
        {
        }

        public NodeRepository(DatabaseType databaseType, bool guest = false) : base(databaseType, guest)
        {
        }

        /// <summary>
        /// 读出导图的全部节点并连成树，根节点设为导图的 RootNodeModel；子图按标识在项目中查找
        /// </summary>
        public List<NodeModel> GetNodeModelsByMap(MapModel mapModel)
        {
            List<NodeModel> nodes = Load("\"MapIdentifier\" = $0", mapModel.Identifier);
            // ToDictionary requires the node identifiers within one map to be unique.
            Dictionary<string, NodeModel> byId = nodes.ToDictionary(n => n.Identifier);
            // Content maps are searched across the whole project tree when the map's project is
            // known, and otherwise only within this map's own tree.
            List<MapModel> maps = (mapModel.WorkSpaceModel?.rootFileModel ?? mapModel).GetAllMapModel();
            foreach (NodeModel node in nodes)
            {
                node.MapModel = mapModel;
                LinkSubNodes(node, byId);
                LinkContentMaps(node, maps);
            }
            // RootNodeModel is set to null when there is no RootNodeIdentifier or no row matches
            // it.
            mapModel.RootNodeModel = byId.TryGetValue(mapModel.RootNodeIdentifier ?? "", out NodeModel root) ? root : null;
            return nodes;
        }

        /// <summary>
        /// 按标识连起节点的子节点与左右分支（在 nodes 中查找），子节点的父节点设为该节点
        /// </summary>
        internal static void LinkSubNodes(NodeModel node, Dictionary<string, NodeModel> nodes)
        {
            node.SubNodeModels = Find(node.SubNodeIdentifiers, nodes);
            node.LeftNodeModels = Find(node.LeftNodeIDs, nodes);
            node.RightNodeModels = Find(node.RightNodeIDs, nodes);
            // Only the SubNodeModels children get the parent link; the left and right lists hold
            // the same node objects, taken from the same dictionary.
            foreach (NodeModel child in node.SubNodeModels)
            {
                child.ParentNodeModel = node;
            }
        }

        /// <summary>
        /// 按标识连起节点的子图（在 maps 中查找），子图的来源节点设为该节点
        /// </summary>
        internal static void LinkContentMaps(NodeModel node, IEnumerable<MapModel> maps)
        {
            // Identifiers with no matching map are dropped from the object list but stay in
            // ContentMapIdentifiers; each lookup is a linear search through maps.
            node.ContentMapModels = new ObservableCollection<MapModel>(node.ContentMapIdentifiers.Select(id => maps.FirstOrDefault(m => m.Identifier == id)).Where(m => m != null));
            foreach (MapModel map in node.ContentMapModels)
            {
                map.SourceNodeModel = node;
            }
        }

        private static ObservableCollection<NodeModel> Find(IEnumerable<string> ids, Dictionary<string, NodeModel> byId)
        {
            // A null identifier list gives an empty collection; unknown identifiers are skipped
            // and the rest keep their order.
            return new ObservableCollection<NodeModel>((ids ?? new string[0]).Where(byId.ContainsKey).Select(id => byId[id]));
        }

        public List<NodeModel> GetListByIdList(List<string> identifiers)
        {
            // Each identifier is bound as its own parameter, so two identifiers give "Identifier"
            // IN ($0, $1).
            return Load(In("Identifier", identifiers.Count), identifiers.ToArray());
        }

        /// <summary>
        /// 节点树中各节点挂的子图
        /// </summary>
        public List<MapModel> GetAllChildMapModels(NodeModel nodeModel)
        {
            // Returns only the content maps hung directly on nodes of this tree, not maps found
            // inside those maps.
            return nodeModel.GetAllNodes().SelectMany(n => n.ContentMapModels).ToList();
        }

        /// <summary>
        /// 节点及其子节点树归属导图
        /// </summary>
        internal static void SetMap(NodeModel nodeModel, MapModel mapModel)
        {
            foreach (NodeModel node in nodeModel.GetAllNodes())
            {
                node.MapModel = mapModel;
                node.MapIdentifier = mapModel.Identifier;
            }
        }

        public void AddSubModel(NodeModel model, NodeIndex nodeIndex = null, NodeModel parentModel = null)
        {
            // Same as the full overload, without a modify check.
            AddSubModel(model, nodeIndex, false, parentModel);
        }

        /// <summary>
        /// 节点作为父节点的子节点插入（按 NodeIndex 的位置，-1 或没有时放最后），保存节点树与父节点
        /// </summary>
        public void AddSubModel(NodeModel model, NodeIndex nodeIndex, bool touchModifyCheck, NodeModel parentModel)
        {
            // A node that sits under a different parent is detached first, which also saves the
            // old parent.
            if (model.ParentNodeModel != null && model.ParentNodeModel != parentModel)
            {
                RemoveSubModel(model, model.ParentNodeModel);
            }
            // A null NodeIndex or a TotalIndex of -1 appends at the end; the branch lists change
            // only for a non-negative left or right index.
            Insert(parentModel.SubNodeModels, parentModel.SubNodeIdentifiers, model, nodeIndex?.TotalIndex ?? -1);
            if (nodeIndex != null && nodeIndex.LeftIndex >= 0)
            {
                Insert(parentModel.LeftNodeModels, parentModel.LeftNodeIDs, model, nodeIndex.LeftIndex);
            }
            if (nodeIndex != null && nodeIndex.RightIndex >= 0)
            {
                Insert(parentModel.RightNodeModels, parentModel.RightNodeIDs, model, nodeIndex.RightIndex);
            }
            model.ParentNodeModel = parentModel;
            model.ParentIdentifier = parentModel.Identifier;
            SetMap(model, parentModel.MapModel);
            // The whole moved subtree is saved, because SetMap may have changed its map
            // identifiers, and then the parent is saved with its new child lists.
            SaveData(model);
            SaveToDatabase(parentModel);
            if (touchModifyCheck)
            {
                FileModifyCheckManager.GetInstance().CheckFileModifyState(parentModel.MapModel, databaseType);
            }
        }

        private static void Insert(IList<NodeModel> models, IList<string> ids, NodeModel model, int index)
        {
            // An out-of-range index appends, and the object and identifier lists are positioned
            // separately. Example: with two entries, index 5 inserts at 2.
            models.Insert(index < 0 || index > models.Count ? models.Count : index, model);
            ids.Insert(index < 0 || index > ids.Count ? ids.Count : index, model.Identifier);
        }

        private static void RemoveFromLists(NodeModel model, NodeModel parentModel)
        {
            // Removal is tried on all three list pairs, so the caller need not know which branch
            // held the node; entries that are not there are ignored.
            parentModel.SubNodeModels.Remove(model);
            parentModel.SubNodeIdentifiers.Remove(model.Identifier);
            parentModel.LeftNodeModels.Remove(model);
            parentModel.LeftNodeIDs.Remove(model.Identifier);
            parentModel.RightNodeModels.Remove(model);
            parentModel.RightNodeIDs.Remove(model.Identifier);
        }

        /// <summary>
        /// 从父节点移出（库中的节点保留），保存父节点
        /// </summary>
        public void RemoveSubModel(NodeModel model, NodeModel parentModel)
        {
            RemoveFromLists(model, parentModel);
            model.ParentNodeModel = null;
            SaveToDatabase(parentModel);
        }

        public void MoveToParentModel(NodeModel parentModel, NodeIndex nodeIndex, bool touchModifyCheck, NodeModel model)
        {
            if (model.ParentNodeModel != null)
            {
                // Detaching first lets a node move within its current parent; AddSubModel then
                // sees no parent and does not detach it again.
                RemoveSubModel(model, model.ParentNodeModel);
            }
            AddSubModel(model, nodeIndex, touchModifyCheck, parentModel);
        }

        /// <summary>
        /// 从父节点移出并删除节点树
        /// </summary>
        public void Delete(NodeModel parentModel, NodeModel model)
        {
            if (parentModel != null)
            {
                RemoveSubModel(model, parentModel);
            }
            // All identifiers in the subtree are deleted in one IN query; for example, three nodes
            // give IN ($0, $1, $2). The content maps of these nodes are not touched.
            string[] ids = model.GetAllNodes().Select(n => n.Identifier).ToArray();
            DeleteWhere(In("Identifier", ids.Length), ids);
        }

        public void DeleteNodeByMapId(string mapIdentifier)
        {
            // Deletes every node row of the map, whether or not it is linked into the tree.
            DeleteWhere("\"MapIdentifier\" = $0", mapIdentifier);
        }

        /// <summary>
        /// 保存节点及其子节点树
        /// </summary>
        public void SaveData(NodeModel model)
        {
            SaveToDatabase(model.GetAllNodes());
        }

        /// <summary>
        /// 复制节点树（keepIdentifier 为 false 时用新的标识，本地图片一并复制；子图照旧）
        /// </summary>
        public NodeModel CopyNodeModel(NodeModel model, bool needSave, bool keepIdentifier)
        {
            // Children are copied depth first and appended in the original SubNodeModels order. A
            // child copy joins the left or right list when the original child was in it, so those
            // lists also follow SubNodeModels order.
            NodeModel copy = Copy(model, keepIdentifier);
            foreach (NodeModel child in model.SubNodeModels)
            {
                NodeModel childCopy = CopyNodeModel(child, needSave, keepIdentifier);
                childCopy.ParentNodeModel = copy;
                childCopy.ParentIdentifier = copy.Identifier;
                Insert(copy.SubNodeModels, copy.SubNodeIdentifiers, childCopy, -1);
                if (model.LeftNodeModels.Contains(child))
                {
                    Insert(copy.LeftNodeModels, copy.LeftNodeIDs, childCopy, -1);
                }
                if (model.RightNodeModels.Contains(child))
                {
                    Insert(copy.RightNodeModels, copy.RightNodeIDs, childCopy, -1);
                }
            }
            return copy;
        }

        public List<NodeModel> CopyNodeModels(List<NodeModel> models, bool needSave, bool keepIdentifier)
        {
            // Each node is copied on its own, together with its subtree.
            return models.ConvertAll(m => CopyNodeModel(m, needSave, keepIdentifier));
        }

        /// <summary>
        /// 只复制节点自身（新的标识，没有子节点，子图照旧）
        /// </summary>
        public NodeModel CopySelf(NodeModel model)
        {
            return Copy(model, false);
        }

        /// <summary>
        /// 复制节点自身，没有子节点
        /// </summary>
        private static NodeModel Copy(NodeModel model, bool keepIdentifier)
        {
            NodeModel copy = Table.Copy(model);
            // The copy stays in the original's map and shares its content map objects through a
            // new collection; the SourceNodeModel of those maps still points at the original.
            copy.MapModel = model.MapModel;
            copy.ContentMapModels = new ObservableCollection<MapModel>(model.ContentMapModels);
            // The child identifier lists are emptied; CopyNodeModel refills them from the copied
            // children, while CopySelf leaves them empty.
            copy.SubNodeIdentifiers.Clear();
            copy.LeftNodeIDs.Clear();
            copy.RightNodeIDs.Clear();
            if (!keepIdentifier)
            {
                copy.Identifier = Guid.NewGuid().ToString();
                // A node without a local image gets no file copied. With keepIdentifier the copy
                // keeps the original's identifier and so uses the same image file.
                string image = ImageUtil.GetImageNodeResFile(model.Identifier);
                if (image != null)
                {
                    File.Copy(image, ImageUtil.CreateImageResPath(copy.Identifier), true);
                }
            }
            return copy;
        }

        /// <summary>
        /// 子节点的父节点与所属导图与该节点一致（整棵树）
        /// </summary>
        public void ValidateChildModel(NodeModel model)
        {
            foreach (NodeModel node in model.GetAllNodes())
            {
                foreach (NodeModel child in node.SubNodeModels)
                {
                    // Restores parent links by object and by identifier across the whole tree;
                    // nothing is saved.
                    child.ParentNodeModel = node;
                    child.ParentIdentifier = node.Identifier;
                }
            }
            // Every node, including the root, is placed in the root's map.
            SetMap(model, model.MapModel);
        }

        /// <summary>
        /// 导图作为节点的子图挂上，保存节点
        /// </summary>
        public void AddContentMapModel(MapModel mapModel, NodeModel nodeModel)
        {
            nodeModel.ContentMapModels.Add(mapModel);
            nodeModel.ContentMapIdentifiers.Add(mapModel.Identifier);
            mapModel.SourceNodeModel = nodeModel;
            // Only the node row is saved; the map's own row is not written.
            SaveToDatabase(nodeModel);
        }

        public void RemoveContentMapModel(MapModel mapModel, NodeModel nodeModel)
        {
            nodeModel.ContentMapModels.Remove(mapModel);
            nodeModel.ContentMapIdentifiers.Remove(mapModel.Identifier);
            mapModel.SourceNodeModel = null;
            SaveToDatabase(nodeModel);
        }

        /// <summary>
        /// 记下节点在某布局下的自定义宽度，保存节点
        /// </summary>
        public void AddCustomContentWidth(string layoutName, int width, NodeModel nodeModel)
        {
            // An existing width for the same layout name is overwritten.
            nodeModel.customContentWidth[layoutName] = width;
            SaveToDatabase(nodeModel);
        }

        /// <summary>
        /// 找回丢失的子节点：库中父节点为该节点、但不在其子节点列表中的节点接回该节点下并保存
        /// </summary>
        public void FindLostNodeById(string identifier, Action<NodeModel, string> callBack)
        {
            // The parent is read fresh from the database instead of taken from memory, so
            // in-memory trees do not change; the callback receives this loaded copy together with
            // the identifier.
            NodeModel parent = Load("\"Identifier\" = $0", identifier).FirstOrDefault();
            if (parent == null)
            {
                return;
            }
            // Lost children are appended after the existing ones, and only their identifiers are
            // added. The parent is saved even when none are found. When no stored parent exists,
            // the callback is not called.
            foreach (NodeModel lost in Load("\"ParentIdentifier\" = $0", identifier).Where(n => !parent.SubNodeIdentifiers.Contains(n.Identifier)))
            {
                parent.SubNodeIdentifiers.Add(lost.Identifier);
            }
            SaveToDatabase(parent);
            callBack?.Invoke(parent, identifier);
        }

        /// <summary>
        /// 压缩图片，直到 JPEG 编码小于 1MB（逐步降低质量）
        /// </summary>
        public static Bitmap CompressBitmapToLessThanOneMB(Bitmap bitmap)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            // Quality steps through 90, 80, …, 10. The first encoding under 1,048,576 bytes is
            // returned; once quality reaches 10 that result is returned whatever its size.
            // Example: 1.5 MB at 90 and 0.9 MB at 80 returns the quality-80 image, decoded from
            // the JPEG stream.
            for (long quality = 90; ; quality -= 10)
            {
                var stream = new MemoryStream();
                var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                bitmap.Save(stream, codec, parameters);
                if (stream.Length < 1024 * 1024 || quality <= 10)
                {
                    return new Bitmap(stream);
                }
            }
        }
    }
}

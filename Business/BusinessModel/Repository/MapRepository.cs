/*
 * Builds, links, copies and deletes map trees. A map holds its child maps both as objects
 * (ChildFileModels) and as identifiers (ChildsIdentifiers), and each map has a root node tree.
 * Tree edits update both lists and then save the parent; deleting or copying a map calls into
 * NodeRepository for the map's nodes. CopyMapModel records old-to-new identifiers in copiedIds,
 * and RebuildHyperlinksInMap later uses them on the same instance to rewrite links.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.FileModifyCheck;
using Common;
using DAL;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 导图仓储：导图树（父子文件）的维护、复制与删除。SaveData 连同子导图和节点一起写
    /// </summary>
    public class MapRepository : BaseRepository<MapModel>
    {
        /// <summary>
        /// Maps each old map identifier to its new one from the latest CopyMapModel. It is replaced
        /// on every copy and is empty on a new instance, in which case RebuildHyperlinksInMap
        /// leaves link text unchanged.
        /// </summary>
        private Dictionary<string, string> copiedIds = new Dictionary<string, string>();

        public MapRepository() : this(DatabaseType.SQLite)
        {
        }

        public MapRepository(DatabaseType databaseType, bool guest = false) : base(databaseType, guest)
        {
        }

        /// <summary>
        /// 新建导图及其根节点（文字为“中心节点”）；流程图总是自由布局（连线端点可拖动）
        /// </summary>
        public MapModel CreateNewMapModel(int skinIndex, PageLayoutType layoutType, MMLineType lineType, MMMapType mapType, bool isFreeLayout, MMItemType itemType)
        {
            // Nothing is saved here; the map and its root node live only in memory until the
            // caller saves them, for example with SaveData. The root node is tied to the map both
            // by object and by identifier, and the map is tied to the root the same way.
            MapModel map = new MapModel
            {
                Identifier = Guid.NewGuid().ToString(),
                SkinIndex = skinIndex,
                LayoutType = layoutType,
                LineType = lineType,
                FileType = mapType,
                isFreelayout = isFreeLayout || itemType == MMItemType.FlowChart,
                ItemType = itemType,
            };
            NodeModel root = new NodeModel { Identifier = Guid.NewGuid().ToString(), NodeType = MMNodeType.Root, NodeString = "中心节点", MapModel = map, MapIdentifier = map.Identifier };
            map.RootNodeModel = root;
            map.RootNodeIdentifier = root.Identifier;
            return map;
        }

        /// <summary>
        /// 新建文件夹，根节点文字为文件夹名
        /// </summary>
        internal MapModel CreateFolderModel(string name, int skinIndex = 0, PageLayoutType layoutType = PageLayoutType.Vertical, MMLineType lineType = MMLineType.Default)
        {
            // A folder is always a plain mind map without free layout.
            MapModel map = CreateNewMapModel(skinIndex, layoutType, lineType, MMMapType.Folder, false, MMItemType.MindMap);
            map.Name = name;
            map.RootNodeModel.NodeString = name;
            return map;
        }

        /// <summary>
        /// 为没有根导图的项目建根导图（文件夹）
        /// </summary>
        public MapModel CreateRootModel(WorkSpaceModel workSpace)
        {
            MapModel map = CreateFolderModel(workSpace.name);
            WorkSpaceRepository.SetRoot(workSpace, map);
            return map;
        }

        internal static void SetWorkSpace(MapModel map, WorkSpaceModel workSpace)
        {
            // Covers the whole subtree; a null project clears the identifiers as well.
            foreach (MapModel m in map.GetAllMapModel())
            {
                m.WorkSpaceModel = workSpace;
                m.WorkSpaceIdentifier = workSpace?.identifier;
            }
        }

        public void AddSubModel(MapModel model, bool touchModifyCheck, MapModel parentFileModel)
        {
            // Passing the current child count appends the map at the end.
            InsertSubModel(model, parentFileModel.ChildFileModels.Count, touchModifyCheck, parentFileModel);
        }

        /// <summary>
        /// 导图放到父导图的第 index 个子文件处（超出时放最后），保存父导图
        /// </summary>
        public void InsertSubModel(MapModel model, int index, bool touchModifyCheck, MapModel parentFileModel)
        {
            // The index is clamped into range: with 3 children, index 10 becomes 3 and -2 becomes
            // 0. The identifier list is clamped again on its own length, because it may differ
            // from the object list.
            index = Math.Max(0, Math.Min(index, parentFileModel.ChildFileModels.Count));
            parentFileModel.ChildFileModels.Insert(index, model);
            parentFileModel.ChildsIdentifiers.Insert(Math.Min(index, parentFileModel.ChildsIdentifiers.Count), model.Identifier);
            model.ParentFileModel = parentFileModel;
            model.ParentIdentifier = parentFileModel.Identifier;
            SetWorkSpace(model, parentFileModel.WorkSpaceModel);
            // SetWorkSpace left the identifiers null because the parent has no project object, so
            // they are copied from the parent's stored identifier instead.
            if (parentFileModel.WorkSpaceModel == null)
            {
                model.GetAllMapModel().ForEach(m => m.WorkSpaceIdentifier = parentFileModel.WorkSpaceIdentifier);
            }
            // Only the parent row is written; the caller must save the inserted map and its nodes.
            // The modify check runs after the save.
            SaveToDatabase(parentFileModel);
            if (touchModifyCheck)
            {
                FileModifyCheckManager.GetInstance().CheckFileModifyState(parentFileModel, databaseType);
            }
        }

        /// <summary>
        /// 从父导图中移出（库中的导图保留）
        /// </summary>
        public void RemoveModel(MapModel model, bool touchModifyCheck, MapModel parentFileModel)
        {
            parentFileModel.ChildFileModels.Remove(model);
            parentFileModel.ChildsIdentifiers.Remove(model.Identifier);
            model.ParentFileModel = null;
            // Only the parent row is written again, now without the map in its child lists.
            SaveToDatabase(parentFileModel);
            if (touchModifyCheck)
            {
                FileModifyCheckManager.GetInstance().CheckFileModifyState(parentFileModel, databaseType);
            }
        }

        /// <summary>
        /// 从父导图中移出，deleteData 时连同子导图与节点从库中删除
        /// </summary>
        public void DeleteSubModel(MapModel model, bool touchModifyCheck, bool deleteData, MapModel parentFileModel)
        {
            // RemoveModel clears ParentFileModel first, so DeleteByRecursion does not detach the
            // map a second time.
            RemoveModel(model, touchModifyCheck, parentFileModel);
            if (deleteData)
            {
                DeleteByRecursion(model);
            }
        }

        public void Delete(MapModel model)
        {
            DeleteWhere("\"Identifier\" = $0", model.Identifier);
        }

        /// <summary>
        /// 删除导图、其子导图及它们的节点；导图还在父导图中时先从父导图移出（删除文件树中的子文件）
        /// </summary>
        public void DeleteByRecursion(MapModel model)
        {
            if (model.ParentFileModel != null)
            {
                RemoveModel(model, false, model.ParentFileModel);
            }
            // For each map that GetAllMapModel returns, its nodes are deleted before its own row,
            // using the same database and guest flag as this repository.
            var nodeRepository = new NodeRepository(databaseType, guest);
            foreach (MapModel map in model.GetAllMapModel())
            {
                nodeRepository.DeleteNodeByMapId(map.Identifier);
                Delete(map);
            }
        }

        /// <summary>
        /// 保存导图、其子导图及已读出的节点
        /// </summary>
        public void SaveData(MapModel model)
        {
            // Maps are written before nodes, each group in one batch call.
            SaveToDatabase(model.GetAllMapModel());
            new NodeRepository(databaseType, guest).SaveToDatabase(model.GetAllMapNodeModels());
        }

        public MapModel GetModel(string identifier)
        {
            // Returns null when no row has that identifier; the map's child maps and nodes are not
            // loaded.
            return Load("\"Identifier\" = $0", identifier).FirstOrDefault();
        }

        /// <summary>
        /// 读出导图及其子导图树，子导图（不含自己）加入 children
        /// </summary>
        public MapModel GetMapModel(string identifier, List<MapModel> children)
        {
            MapModel map = GetModel(identifier);
            if (map == null)
            {
                return null;
            }
            // Loops over a snapshot of the child identifiers. An identifier with no stored map is
            // skipped but stays in ChildsIdentifiers. Each child is added to children after its
            // own descendants: for A → B → C, GetMapModel(A) fills children with [C, B].
            foreach (string childId in map.ChildsIdentifiers.ToList())
            {
                MapModel child = GetMapModel(childId, children);
                if (child != null)
                {
                    child.ParentFileModel = map;
                    map.ChildFileModels.Add(child);
                    children.Add(child);
                }
            }
            return map;
        }

        /// <summary>
        /// 复制导图树及节点（新的标识，节点中对复制出的导图的链接随之更新），needSave 时保存
        /// </summary>
        public MapModel CopyMapModel(MapModel mapModel, bool needSave = true)
        {
            // Reset for each copy, so the table holds only identifiers from this tree.
            copiedIds = new Dictionary<string, string>();
            MapModel copy = CopyTree(mapModel, copiedIds, new NodeRepository(databaseType, guest));
            foreach (NodeModel node in copy.GetAllMapNodeModels())
            {
                // Content map identifiers that point into the copied tree are switched to the
                // copies; all others are kept. Example: a node linked to map m1, which was copied
                // as n1, now lists n1. ContentMapModels still holds the original map objects until
                // RebuildHyperlinksInMap relinks them.
                node.ContentMapIdentifiers = new ObservableCollection<string>(node.ContentMapIdentifiers.Select(id => copiedIds.TryGetValue(id, out string newId) ? newId : id));
            }
            if (needSave)
            {
                SaveData(copy);
            }
            return copy;
        }

        private MapModel CopyTree(MapModel mapModel, Dictionary<string, string> ids, NodeRepository nodeRepository)
        {
            // The node tree is loaded first when it is not in memory, because GetNodeModelsByMap
            // sets RootNodeModel. A map whose root still cannot be found is copied without nodes.
            if (mapModel.RootNodeModel == null)
            {
                nodeRepository.GetNodeModelsByMap(mapModel);
            }
            MapModel copy = Table.Copy(mapModel);
            copy.Identifier = Guid.NewGuid().ToString();
            // Recorded for each map visited, so the table ends up with one entry per map reached
            // through ChildFileModels.
            ids[mapModel.Identifier] = copy.Identifier;
            // Every copy starts without parent or project identifiers. Children are given a parent
            // below, while the top copy's parent and all project links are left for the caller to
            // set.
            copy.ParentIdentifier = null;
            copy.WorkSpaceIdentifier = null;
            copy.ChildsIdentifiers.Clear();
            foreach (MapModel child in mapModel.ChildFileModels)
            {
                MapModel childCopy = CopyTree(child, ids, nodeRepository);
                childCopy.ParentFileModel = copy;
                childCopy.ParentIdentifier = copy.Identifier;
                copy.ChildFileModels.Add(childCopy);
                copy.ChildsIdentifiers.Add(childCopy.Identifier);
            }
            if (mapModel.RootNodeModel != null)
            {
                // Nodes get new identifiers and their local images are copied under those
                // identifiers; SetMap then moves the whole node tree to the new map.
                NodeModel root = nodeRepository.CopyNodeModel(mapModel.RootNodeModel, false, false);
                NodeRepository.SetMap(root, copy);
                copy.RootNodeModel = root;
                copy.RootNodeIdentifier = root.Identifier;
            }
            return copy;
        }

        /// <summary>
        /// 复制后重建导图树中的链接：节点文字链接里上次复制前的导图标识换成复制后的，子图指向复制出的导图；needSave 时保存节点
        /// </summary>
        public void RebuildHyperlinksInMap(MapModel mapModel, bool needSave)
        {
            List<MapModel> maps = mapModel.GetAllMapModel();
            List<NodeModel> nodes = mapModel.GetAllMapNodeModels();
            foreach (NodeModel node in nodes)
            {
                foreach (LinkModel link in node.LinkModels)
                {
                    // Each old identifier found in the link path or URI text is replaced by its
                    // new one, and null texts stay null. When copiedIds is empty the links are
                    // left unchanged.
                    foreach (var id in copiedIds)
                    {
                        link.LinkPath = link.LinkPath?.Replace(id.Key, id.Value);
                        link.LinkUri = link.LinkUri?.Replace(id.Key, id.Value);
                    }
                }
                // Content maps are relinked against the maps of this tree only. A content map
                // outside the tree is dropped from ContentMapModels, but its identifier stays.
                NodeRepository.LinkContentMaps(node, maps);
            }
            if (needSave)
            {
                new NodeRepository(databaseType, guest).SaveToDatabase(nodes);
            }
        }

        /// <summary>
        /// 导入时把临时目录 image 下的节点图片（以节点标识命名）复制到本地图片目录
        /// </summary>
        public void LoadAllImageForContentImageNode(MapModel mapModel, string tempPath)
        {
            foreach (NodeModel node in mapModel.GetAllMapNodeModels().Where(n => n.NodeType == MMNodeType.ImageNode))
            {
                // Takes the first file under tempPath/image that is named after the node
                // identifier, with any extension. Nodes without such a file are skipped, and an
                // existing local image is overwritten.
                string file = Directory.Exists(Path.Combine(tempPath, "image")) ? Directory.GetFiles(Path.Combine(tempPath, "image"), node.Identifier + ".*").FirstOrDefault() : null;
                if (file != null)
                {
                    File.Copy(file, ImageUtil.CreateImageResPath(node.Identifier), true);
                }
            }
        }

        public void DeleteAllImage(MapModel mapModel)
        {
            DeleteAllImages(mapModel);
        }

        /// <summary>
        /// 删除导图树中图片节点的本地图片
        /// </summary>
        public static void DeleteAllImages(MapModel mapModel)
        {
            if (mapModel == null)
            {
                return;
            }
            // Always reads nodes from the account SQLite database, whatever database this
            // repository was built for.
            var nodeRepository = new NodeRepository(DatabaseType.SQLite);
            foreach (MapModel map in mapModel.GetAllMapModel())
            {
                // Nodes not yet in memory are loaded, which also attaches them to the map. Only
                // image nodes that have a local file are affected.
                List<NodeModel> nodes = map.RootNodeModel == null ? nodeRepository.GetNodeModelsByMap(map) : map.GetNodeModels();
                foreach (NodeModel node in nodes.Where(n => n.NodeType == MMNodeType.ImageNode))
                {
                    string file = ImageUtil.GetImageNodeResFile(node.Identifier);
                    if (file != null)
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// 项目中可作为节点子图的导图：不是节点所在导图、也未挂在其他节点下的文件
        /// </summary>
        public List<MapModel> SearchFitContentMapForNodeModel(NodeModel nodeModel, MapModel rootMap)
        {
            // Only File maps qualify, so folders are excluded. The map that holds the node, and
            // any map already serving as some node's content map, are also left out.
            return rootMap.GetAllMapModel().FindAll(m => m != nodeModel.MapModel && m.FileType == MMMapType.File && m.SourceNodeModel == null);
        }

        /// <summary>
        /// 导图的父导图路径都改为导图的修改时间，返回这些父导图
        /// </summary>
        public List<MapModel> UpdateParentPathModifyTime(MapModel mapModel)
        {
            var parents = new List<MapModel>();
            // Walks up to the top map. Nothing is saved, and the result lists the nearest parent
            // first: for C under B under A it returns [B, A].
            for (MapModel parent = mapModel.ParentFileModel; parent != null; parent = parent.ParentFileModel)
            {
                parent.ModifyTime = mapModel.ModifyTime;
                parents.Add(parent);
            }
            return parents;
        }

        /// <summary>
        /// 项目的修改时间改为导图的修改时间（needSave 时保存项目）
        /// </summary>
        public void UpdateMapsWorkspaceModifyTime(MapModel mapModel, bool needSave = true)
        {
            WorkSpaceModel workSpace = mapModel.WorkSpaceModel;
            if (workSpace == null)
            {
                return;
            }
            // A map without a modify time gives the project the current time instead.
            workSpace.ModifyTime = mapModel.ModifyTime ?? Utils.GetCurrentTimeStamp();
            if (needSave)
            {
                new WorkSpaceRepository(databaseType, guest).SaveToDatabase(workSpace);
            }
        }
    }
}

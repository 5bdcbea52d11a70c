/*
 * Turns downloaded cloud data into local models. SaveData converts the raw workspace, file and
 * node lists into models on the thread pool and writes them to the local SQLite store.
 * RebuildRelationship then links those same model objects by identifier and returns the workspaces
 * that are usable. The server entity classes refer to each other by identifier strings rather than
 * object references, so this linking step must follow conversion. DataRestoreModel reuses the same
 * path and reports the outcome through a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Repository;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.Model;
using DAL;

namespace Business.JsonData
{
    /// <summary>
    /// 云端的项目数据
    /// </summary>
    public class ServerSpaceModel
    {
        public string identifier { get; set; }
        public string name { get; set; }
        public string createTime { get; set; }
        public string modifyTime { get; set; }
        public string uploadTime { get; set; }
        public string rootFileIdentifier { get; set; }
        public string lastOpenFileID { get; set; }
    }

    /// <summary>
    /// 云端的文件数据，与父文件、子文件、根节点之间以编号关联
    /// </summary>
    public class ServerMapModel
    {
        public string identifier { get; set; }
        public string name { get; set; }
        public MMMapType fileType { get; set; }
        public MMItemType itemType { get; set; }
        public PageLayoutType layoutType { get; set; }
        public MMLineType lineType { get; set; }
        public bool isFreelayout { get; set; }
        public int skinIndex { get; set; }
        public string backColor { get; set; }
        public bool expanded { get; set; }
        public string workSpaceIdentifier { get; set; }
        public string parentIdentifier { get; set; }
        public List<string> childsIdentifiers { get; set; }
        public string rootNodeIdentifier { get; set; }
        public string modifyTime { get; set; }
        public string uploadTime { get; set; }
        public string cloudHightPriorityModifyTime { get; set; }
        public ModifyPriority modifyPriority { get; set; }
        public ModifyPriority fileModifyPriority { get; set; }
        public string deviceCode { get; set; }
        public string conflictFileId { get; set; }
    }

    /// <summary>
    /// 云端的节点数据，与父节点、子节点、子图之间以编号关联
    /// </summary>
    public class ServerNodeModel
    {
        public string identifier { get; set; }
        public string parentIdentifier { get; set; }
        public string mapIdentifier { get; set; }
        public MMNodeType nodeType { get; set; }
        public string nodeString { get; set; }
        public bool labelConverted { get; set; }
        public string fontName { get; set; }
        public int fontSize { get; set; }
        public int fontStyle { get; set; }
        public string textColor { get; set; }
        public string borderColor { get; set; }
        public string contentColor { get; set; }
        public MMBorderType borderType { get; set; }
        public MMTextAlignment alignment { get; set; }
        public string lineColor { get; set; }
        public MMLineType lineType { get; set; }
        public MMLineThickness lineThickness { get; set; }
        public LineCapType frontLineCap { get; set; }
        public LineCapType endLineCap { get; set; }
        public PointInNodeType frontLinePos { get; set; }
        public PointInNodeType endLinePos { get; set; }
        public bool hideSubNode { get; set; }
        public int rank { get; set; }
        public Dictionary<string, int> customContentWidth { get; set; }
        public Point? relativeLocation { get; set; }
        public KeyValuePair<int, int> nodeLocation { get; set; }
        public KeyValuePair<int, int> nodeSize { get; set; }
        public string contentImageUrl { get; set; }
        public KeyValuePair<int, int> imageSize { get; set; }
        public int imgRotateAngle { get; set; }
        public int imgStorageSize { get; set; }
        public bool nodeImageUploaded { get; set; }
        public List<FormulaModel> formulaModels { get; set; }
        public List<LinkModel> linkModels { get; set; }
        public List<TableInfo> tableInfos { get; set; }
        public List<TextAttributeModel> textAttributeModels { get; set; }
        public List<FgColorModel> fgColorModels { get; set; }
        public List<BgColorModel> bgColorModels { get; set; }
        public List<MarkLineModel> markLineModels { get; set; }
        public List<FlowChartLineModel> linesData { get; set; }
        public List<string> subNodeIdentifiers { get; set; }
        public List<string> leftNodeIDs { get; set; }
        public List<string> rightNodeIDs { get; set; }
        public List<string> contentMapIdentifiers { get; set; }
    }

    /// <summary>
    /// 云端下载的数据：项目、文件与节点
    /// </summary>
    public class DownloadModel
    {
        public string state { get; set; }
        public List<ServerSpaceModel> tworkspaces { get; set; }
        public List<ServerMapModel> tfiles { get; set; }
        public List<ServerNodeModel> tnodes { get; set; }

        /// <summary>
        /// 按编号重建 项目→根文件、文件→子文件、文件→根节点、节点→子节点/子图 的关系，返回找到根文件的项目
        /// </summary>
        public List<WorkSpaceModel> RebuildRelationship(List<WorkSpaceModel> workSpaceModels, List<MapModel> mapModels, List<NodeModel> nodeModels)
        {
            // Builds lookup tables by identifier. Entries with a null identifier are left out, and
            // when identifiers repeat only the first in list order is kept; for example, two maps
            // both "m1" give a table holding the earlier one.
            var maps = mapModels.Where(m => m.Identifier != null).GroupBy(m => m.Identifier).ToDictionary(g => g.Key, g => g.First());
            var nodes = nodeModels.Where(n => n.Identifier != null).GroupBy(n => n.Identifier).ToDictionary(g => g.Key, g => g.First());
            // Iterates the full list rather than the table, so duplicate or unidentified maps
            // still get their own children and root node linked.
            foreach (var map in mapModels)
            {
                // Clearing first stops a repeated call on the same models from adding each child
                // twice.
                map.ChildFileModels.Clear();
                // Child identifiers with no matching map are skipped silently. If one map is
                // listed as a child of several parents, its ParentFileModel ends up pointing at
                // the last parent processed.
                foreach (var child in map.ChildsIdentifiers.Where(maps.ContainsKey).Select(id => maps[id]))
                {
                    map.ChildFileModels.Add(child);
                    child.ParentFileModel = map;
                }
                // If the root identifier is null or matches no node, RootNodeModel is left as it
                // was rather than cleared.
                if (map.RootNodeIdentifier != null && nodes.TryGetValue(map.RootNodeIdentifier, out NodeModel root))
                {
                    map.RootNodeModel = root;
                }
            }
            // Node linking runs after the map pass and passes the same lookup tables to
            // NodeRepository for sub-node and content-map links.
            foreach (var node in nodeModels)
            {
                NodeRepository.LinkSubNodes(node, nodes);
                NodeRepository.LinkContentMaps(node, maps.Values);
                if (node.MapIdentifier != null && maps.TryGetValue(node.MapIdentifier, out MapModel map))
                {
                    node.MapModel = map;
                }
            }
            // Runs last, after the map pass has attached child files. Each map returned by
            // GetAllMapModel on the root is then given this workspace.
            foreach (var space in workSpaceModels)
            {
                if (space.rootFileIdentifier != null && maps.TryGetValue(space.rootFileIdentifier, out MapModel root))
                {
                    space.rootFileModel = root;
                    root.GetAllMapModel().ForEach(m => m.WorkSpaceModel = space);
                }
            }
            // Workspaces whose root file was not found are dropped from the result. In SaveData
            // they have already been written to the store by this point.
            return workSpaceModels.Where(s => s.rootFileModel != null).ToList();
        }

        /// <summary>
        /// 把下载的项目、文件和节点写入本地库，返回其中找到根文件的项目
        /// </summary>
        public Task<List<WorkSpaceModel>> SaveData(ClientType clientType)
        {
            // An exception inside this lambda faults the returned task and surfaces wherever that
            // task is awaited.
            return Task.Run(() =>
            {
                // Null sections of the payload are replaced with empty lists, so a download that
                // is missing a section still converts and saves the rest.
                var spaces = (tworkspaces ?? new List<ServerSpaceModel>()).ToModelList();
                var maps = (tfiles ?? new List<ServerMapModel>()).ToModelList();
                var nodes = (tnodes ?? new List<ServerNodeModel>()).ToModelList();
                // Saving happens in workspace, file, node order and before any linking. The
                // returned list is built from the same model objects that were saved.
                new WorkSpaceRepository(DatabaseType.SQLite).SaveToDatabase(spaces);
                new MapRepository(DatabaseType.SQLite).SaveToDatabase(maps);
                new NodeRepository(DatabaseType.SQLite).SaveToDatabase(nodes);
                return RebuildRelationship(spaces, maps, nodes);
            });
        }

        /// <summary>
        /// Returns the SaveData task itself, so awaiting it waits for both saving and linking, but
        /// the resulting workspace list is not exposed through this signature.
        /// </summary>
        public Task SaveToDatabase(ClientType clientType)
        {
            return SaveData(clientType);
        }
    }

    /// <summary>
    /// 恢复用的云端全部数据
    /// </summary>
    public class DataRestoreModel : DownloadModel
    {
        /// <summary>
        /// 把云端数据写入本地库，结果交给回调
        /// </summary>
        public async void Restore(Action<bool> callBack)
        {
            // Starts true and only the catch clears it, so the callback receives false only when
            // SaveData threw.
            bool success = true;
            try
            {
                // The method is async void and cannot be awaited by callers, so the callback is
                // the only completion signal.
                await SaveData(ClientType.Pc);
            }
            catch (Exception ex)
            {
                Infrastucture.Logger.LogException("恢复云端数据时出错！", ex);
                success = false;
            }
            // Invoked after both success and failure; nothing is called when no callback is
            // passed.
            callBack?.Invoke(success);
        }
    }
}

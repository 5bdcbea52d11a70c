/*
 * Tells whether an edit really changed a map's nodes. Before an edit, each node's Describe string
 * is stored in a pool keyed by map identifier and then by node identifier. CheckFileModifyState
 * then takes the map's entry out of the pool and compares it with the current nodes. If every
 * recorded node still exists and still describes the same, nothing happens. Otherwise, including
 * when nothing was recorded, the map's ModifyTime is stamped, its priorities are raised and the
 * map row is saved. All pool access is done under a lock on the pool.
 */
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using Common;
using DAL;

namespace Business.FileModifyCheck
{
    /// <summary>
    /// 文件修改检查：修改前记下节点的原样，修改后与原样比较，有变化时标记导图已修改并保存
    /// </summary>
    public class FileModifyCheckManager
    {
        private static FileModifyCheckManager instance;
        /// <summary>
        /// The outer key is the map identifier and the inner key is the node identifier. Each inner
        /// value is the node's Describe string taken before the edit.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> pool = new Dictionary<string, Dictionary<string, string>>();

        public static FileModifyCheckManager GetInstance()
        {
            // The instance is created on first request.
            return instance ?? (instance = new FileModifyCheckManager());
        }

        /// <summary>
        /// 节点修改前的副本
        /// </summary>
        public NodeModel GetPreModifiedNodeModel(NodeModel nodeModel)
        {
            return nodeModel == null ? null : NodeRepository.Table.Copy(nodeModel);
        }

        /// <summary>
        /// 记下节点修改前的内容（每个节点只记第一次）
        /// </summary>
        public void UpdateNodesModifyCheckPool(MapModel mapModel, List<NodeModel> nodeModels)
        {
            if (mapModel == null)
            {
                return;
            }
            lock (pool)
            {
                // Each map's inner dictionary is created on first use.
                if (!pool.TryGetValue(mapModel.Identifier, out var nodes))
                {
                    pool[mapModel.Identifier] = nodes = new Dictionary<string, string>();
                }
                // Only the first snapshot of each node is kept. Repeated calls during one edit
                // therefore compare against the state before the first call. Null nodes are
                // skipped.
                foreach (NodeModel node in nodeModels.Where(n => n != null && !nodes.ContainsKey(n.Identifier)))
                {
                    nodes[node.Identifier] = NodeRepository.Table.Describe(node);
                }
            }
        }

        public void RemoveNodesFromModifiedCheckPool(MapModel mapModel)
        {
            lock (pool)
            {
                // Discards the map's snapshots without checking them.
                pool.Remove(mapModel.Identifier);
            }
        }

        /// <summary>
        /// 记下的节点有变化（或没有记下节点）时，导图标记为已修改（修改时间与优先级）并保存
        /// </summary>
        public void CheckFileModifyState(MapModel mapModel, DatabaseType databaseType, ModifyPriority priority = ModifyPriority.Comman)
        {
            // No check is made when the map is null or no database of that type exists.
            if (mapModel == null || DataBase.GetInstance(databaseType) == null)
            {
                return;
            }
            Dictionary<string, string> nodes;
            lock (pool)
            {
                // Taking the entry and removing it in one locked step means each snapshot is
                // compared only once.
                pool.TryGetValue(mapModel.Identifier, out nodes);
                pool.Remove(mapModel.Identifier);
            }
            // With no recorded nodes, the map is marked modified unconditionally.
            if (nodes != null && nodes.Count > 0)
            {
                Dictionary<string, NodeModel> current = mapModel.GetNodeModels().ToDictionary(n => n.Identifier);
                // A recorded node that was deleted counts as a change. Nodes added without a
                // snapshot are not compared. For example, pool {a:"x"} with node a still
                // describing "x" returns early; if a is gone, the map is marked.
                if (nodes.All(n => current.TryGetValue(n.Key, out NodeModel node) && NodeRepository.Table.Describe(node) == n.Value))
                {
                    return;
                }
            }
            mapModel.ModifyTime = Utils.GetCurrentTimeStamp();
            // Priorities are only ever raised. An existing High stays High on a Comman call, and
            // None becomes Comman.
            if (priority > mapModel.ModifyPriority)
            {
                mapModel.ModifyPriority = priority;
            }
            if (priority > mapModel.FileModifyPriority)
            {
                mapModel.FileModifyPriority = priority;
            }
            // The map row is saved through a MapRepository on databaseType without the guest flag.
            new MapRepository(databaseType).SaveToDatabase(mapModel);
        }
    }
}

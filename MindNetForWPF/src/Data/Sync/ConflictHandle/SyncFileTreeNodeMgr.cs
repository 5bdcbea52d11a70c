/*
 * Shows SyncMapModel trees in a TreeViewEx and answers lookups on them. The constructor binds the
 * view's ItemsSource to Nodes, so roots added there appear as top-level items. LoadCloudTreeNode
 * builds one SyncFileTreeNode per model and attaches each child to its parent's Children. Lookups
 * by identifier, flattening and selection all walk TargetTreeView.Items depth-first rather than
 * Nodes, so they find nothing while ItemsSource is unbound. SetSelectNode combines lookup,
 * selection and font colouring for the chosen node.
 */
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.Enum;
using Infrastucture;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.Data.Sync.ConflictHandle
{
    public class SyncFileTreeNodeMgr
    {
        public ObservableCollection<SyncFileTreeNode> Nodes { get; private set; }
        public TreeViewEx TargetTreeView { get; private set; }


        public SyncFileTreeNodeMgr(TreeViewEx treeViewEx)
        {
            this.TargetTreeView = treeViewEx;
            this.Nodes = new ObservableCollection<SyncFileTreeNode>();
            this.TargetTreeView.ItemsSource = this.Nodes;
        }
        /// <summary>
        /// Only unbinds the view and Nodes keeps its contents, whereas ClearAllNodes empties Nodes
        /// and leaves the binding in place.
        /// </summary>
        public void Clear()
        {
            this.TargetTreeView.ItemsSource = null;
        }

        public void ClearAllNodes()
        {
            this.Nodes.Clear();
        }

        /// <summary>
        /// The root is added to Nodes only after its whole subtree is built, so the duplicate check
        /// during building sees only roots loaded earlier.
        /// </summary>
        public void LoadCloudTreeNode(SyncMapModel syncMapModel)
        {
            if (syncMapModel == null) { return; }
            SyncFileTreeNode cloudRootNode = LoadCloudTreeNode(null, syncMapModel);
            if(cloudRootNode != null)
            {
                this.Nodes.Add(cloudRootNode);
            }
        }

        public SyncFileTreeNode LoadCloudTreeNode(SyncFileTreeNode parentNode,SyncMapModel syncMapModel)
        {
            if (syncMapModel == null) { return null; }

            // A model whose identifier and parent identifier already appear in the view is skipped
            // along with its whole subtree.
            if (IsContainSyncMapModel(syncMapModel)) { return null; }

            SyncFileTreeNode node = CreateNewNode(syncMapModel);
            // For the root call parentNode is null, so nothing is attached here and the caller
            // adds the returned node to Nodes.
            AddNodeToNodeTree(parentNode,syncMapModel, node);
            foreach (var item in syncMapModel.ChildFileModels)
            {
                LoadCloudTreeNode(node, item);
            }
            return node;
        }

        /// <summary>
        /// 创建文件树节点
        /// </summary>
        protected SyncFileTreeNode CreateNewNode(SyncMapModel syncMapModel)
        {
            if (syncMapModel == null) { return null; }
            SyncFileTreeNode node = new SyncFileTreeNode(syncMapModel, null);
            return node;
        }

        /// <summary>
        /// Attaches node under parentNode only when both are non-null and the model has a non-empty
        /// ParentIdentifier. A negative index appends and any other index inserts at that position.
        /// </summary>
        protected void AddNodeToNodeTree(SyncFileTreeNode parentNode,SyncMapModel syncMapModel, SyncFileTreeNode node, int index = -1)
        {
            if (this.TargetTreeView == null || syncMapModel == null || node == null || parentNode == null) { return; }
            if (!string.IsNullOrEmpty(syncMapModel.ParentIdentifier))
            {
                if (parentNode == null) { return; }
                node.Parent = parentNode;
                if (index < 0)
                {
                    parentNode.Children.Add(node);
                }
                else
                {
                    parentNode.Children.Insert(index, node);
                }
            }
        }


        /// <summary>
        /// Returns null for a null node or for a node without a model.
        /// </summary>
        public SyncMapModel GetSyncMapModel(SyncFileTreeNode node)
        {
            if (node == null) return null;
            if (node.SyncMapModel != null)
            {
                return node.SyncMapModel;
            }
            return null;
        }

        /// <summary>
        /// 根据id获取SyncFileTreeNode
        /// </summary>
        public SyncFileTreeNode GetSyncFileTreeNode(string id)
        {
            // Searches each root in view order and returns the first depth-first match, so when an
            // identifier occurs twice the earlier node wins.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var root in this.TargetTreeView.Items)
            {
                SyncFileTreeNode node = GetSyncFileTreeNode(root as SyncFileTreeNode, id);
                if (node != null) { return node; }
            }
            return null;
        }

        private SyncFileTreeNode GetSyncFileTreeNode(SyncFileTreeNode node, string id)
        {
            if (node.SyncMapModel.Identifier.Equals(id)) { return node; }
            foreach (SyncFileTreeNode child in node.Children)
            {
                SyncFileTreeNode tempNode = GetSyncFileTreeNode(child, id);
                if (tempNode != null) { return tempNode; }
            }
            return null;
            
        }

        /// <summary>
        /// 获取当前选中的节点
        /// </summary>
        public List<SyncFileTreeNode> GetCurrSelectNode()
        {
            // Keeps only selected items that are SyncFileTreeNode instances and drops any others.
            List<SyncFileTreeNode> selectNodes = new List<SyncFileTreeNode>();
            System.Collections.IList _selectItems = TargetTreeView.SelectedItems; //当前选中项
            foreach (object obj in _selectItems)
            {
                if (obj is SyncFileTreeNode)
                {
                    SyncFileTreeNode selectNode = obj as SyncFileTreeNode;
                    selectNodes.Add(selectNode);
                }
            }
            return selectNodes;
        }

        /// <summary>
        /// 获取TreeView中的所有SyncMapModel
        /// </summary>
        public List<SyncMapModel> GetAllSyncMapModels()
        {
            // Results come in pre-order, with each node's model before those of its children and
            // roots in view order.
            List<SyncMapModel> list = new List<SyncMapModel>();
            foreach (var root in this.TargetTreeView.Items)
            {
                list.AddRange(GetAllSyncMapModels(root as SyncFileTreeNode));
            }
            return list;
        }

        /// <summary>
        /// 获取当前node和node下的所有SyncMapModel
        /// </summary>
        private List<SyncMapModel> GetAllSyncMapModels(SyncFileTreeNode node)
        {
            List<SyncMapModel> syncMapModels = new List<SyncMapModel>();
            syncMapModels.Add(node.SyncMapModel);
            foreach (SyncFileTreeNode child in node.Children)
            {
                syncMapModels.AddRange(GetAllSyncMapModels(child));
            }
            return syncMapModels;
        }

        /// <summary>
        /// Resets FontColor to each node's DefaultFontColor across the given nodes and all their
        /// descendants, skipping null entries.
        /// </summary>
        public void SetTreeViewColor(ObservableCollection<SyncFileTreeNode> items, Color color)
        {
            foreach (SyncFileTreeNode value in items)
            {
                if (value != null)
                {
                    SyncFileTreeNode value1 = value as SyncFileTreeNode;
                    value1.FontColor = value1.DefaultFontColor;
                    var coll = value1.Children;
                    SetTreeViewColor(coll, color);
                }
            }
        }

        /// <summary>
        /// Looks up mapId first and falls back to lastOpenID when that finds nothing; an empty
        /// mapId finds nothing. If neither matches, the returned node is null and that null is
        /// still the single item handed to SelectItems.
        /// </summary>
        public TreeNodeBase SetSelectNode(string mapId, string lastOpenID = null)
        {
            if (string.IsNullOrEmpty(mapId) && string.IsNullOrEmpty(lastOpenID)) return null;

            SyncFileTreeNode newSelectNode = GetSyncFileTreeNode(mapId);

            if (newSelectNode == null)
            {
                newSelectNode = GetSyncFileTreeNode(lastOpenID);
            }
            //因为节点数据已经完善，所以可以直接调用即可
            List<SyncFileTreeNode> selectNodes = new List<SyncFileTreeNode>();
            selectNodes.Add(newSelectNode);
            this.TargetTreeView.SelectItems(selectNodes);

            //将树的字体颜色恢复为默认颜色
            ObservableCollection<SyncFileTreeNode> nodeList = new ObservableCollection<SyncFileTreeNode>();
            ItemCollection treeItems = this.TargetTreeView.Items;
            foreach (object syncNode in treeItems)
            {
                nodeList.Add(syncNode as SyncFileTreeNode);
            }
            SetTreeViewColor(nodeList, Colors.Black);

            //将选中节点的字体颜色设置为白色，与上一不可分开
            System.Collections.IList _selectItems = TargetTreeView.SelectedItems;
            foreach (object obj in _selectItems)
            {
                if (obj is SyncFileTreeNode)
                {
                    var selectNode = obj as SyncFileTreeNode;
                    // Color.ToString gives the #AARRGGBB text form held by the string FontColor
                    // property.
                    selectNode.FontColor = Colors.White.ToString();
                }
            }
            return newSelectNode;
        }

        /// <summary>
        /// Returns true only for a node whose model has FileType Folder; a null node or model gives
        /// false.
        /// </summary>
        public bool IsFolderNode(SyncFileTreeNode node)
        {
            SyncMapModel syncMapModel = GetSyncMapModel(node);
            if (syncMapModel == null) return false;

            if (syncMapModel.FileType == MMMapType.Folder)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the identifier through the view-wide search, so it returns null for empty ids
        /// or ids not yet loaded.
        /// </summary>
        public SyncMapModel GetSyncMapModel(string id)
        {
            SyncFileTreeNode node = GetSyncFileTreeNode(id);
            if (node != null)
            {
                return node.SyncMapModel;
            }
            return null;
        }

        /// <summary>
        /// True when a node with the same identifier exists and its parent identifier matches,
        /// meaning both are null or both are equal strings. A null and an empty parent identifier
        /// count as different. Only the first node found for the identifier is compared.
        /// </summary>
        protected bool IsContainSyncMapModel(SyncMapModel syncMapModel)
        {
            if (syncMapModel == null) return false;

            SyncMapModel var = GetSyncMapModel(syncMapModel.Identifier);
            if (var != null)
            {
                if(var.ParentIdentifier == null && syncMapModel.ParentIdentifier == null)
                {
                    return true;
                }else if (var.ParentIdentifier != null && syncMapModel.ParentIdentifier != null && var.ParentIdentifier.Equals(syncMapModel.ParentIdentifier))
                {
                    return true;
                }
            }
            return false;
        }

    }
}

/*
 * Keeps a TreeViewEx filled with FileTreeNode items, each wrapping a MapModel, and finds, selects,
 * colours and expands them. Every lookup by identifier walks the view's top-level Items
 * depth-first through Children, so each search is a full traversal that returns the first match.
 * Subclasses build nodes with CreateNewNode and attach them with AddNodeToNodeTree, which is the
 * step that sets Parent. Selection always goes through SelectNodes. SetSelectNode then opens the
 * selected node's ancestors with ExpandParent, which saves an ancestor's MapModel to the database
 * only when that ancestor was collapsed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using System.Linq;
using System.Collections.ObjectModel;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// Holds no node collection of its own: the tree state is read back from TargetTreeView.Items
    /// and SelectedItems on every call.
    /// </summary>
    public class BaseTreeNodeMgr
    {
        /// <summary>
        /// Set only by the constructor. Clear keeps this reference, and the methods that read Items
        /// or SelectedItems expect it to be non-null.
        /// </summary>
        public TreeViewEx TargetTreeView { get; private set; }
        public int NormalTreeViewNodeImageIndex = 0;
        public int FolderTreeViewNodeImageIndex = 1;
        public int NormalTreeViewNodeClickImageIndex = 2;

        /// <summary>
        /// Protected, so only a subclass can create a manager and bind it to a view.
        /// </summary>
        protected BaseTreeNodeMgr(TreeViewEx treeViewEx)
        {
            TargetTreeView = treeViewEx;
        }

        public void Clear()
        {
            // With ItemsSource null the view has no items, so GetTreeNode and the other lookups
            // return null or an empty list until items are bound again.
            TargetTreeView.ItemsSource = null;
        }

        #region FileTreeNodel相关

        /// <summary>
        /// 根据MapModel，创建MapNode
        /// </summary>
        /// <param name="mapModel"></param>
        /// <returns></returns>
        protected FileTreeNode CreateNewNode(MapModel mapModel)
        {
            if (mapModel == null)
                return null;

            // The node starts with no parent. AddNodeToNodeTree sets Parent when the node is
            // attached.
            var node = new FileTreeNode(mapModel, null);  //后续设置Parent
            
            return node;
        }

        /// <summary>
        /// 将FileTreeNode，添加到目标父节点中
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="mapModel"></param>
        /// <param name="node"></param>
        protected void AddNodeToNodeTree(FileTreeNode parentNode,MapModel mapModel, FileTreeNode node, int index = -1)
        {
            // Any null argument makes the call do nothing, and the node stays detached.
            if (TargetTreeView == null || mapModel == null || node == null || parentNode == null)
                return;

            // A model whose ParentFileModel is null is not attached by this method, so it does not
            // place top-level entries.
            if (mapModel.ParentFileModel != null)
            {
                var parentID = mapModel.ParentFileModel.Identifier;

                if (parentNode == null)
                    return;
                node.Parent = parentNode;
                // The default index of -1 appends the node. Any other value goes to Insert, which
                // throws ArgumentOutOfRangeException past Count. With 3 children, index 3 appends
                // at the end and index 4 throws.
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
        /// 更新节点信息：一般用于文档名更改事件
        /// </summary>
        /// <param name="mapModel"></param>
        public void UpdateNodeText(MapModel mapModel)
        {
            // mapModel must not be null. If no node in the tree has its Identifier, the rename is
            // skipped.
            var node = GetTreeNode(mapModel.Identifier);
            if (node == null)
                return;
            node.Name = mapModel.Name;
        }

        /// <summary>
        /// 根据ID,获取对于MapMode
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public MapModel GetMapModel(string id)
        {
            // Returns null for an empty id or an id that is not in the tree.
            var node = GetTreeNode(id);
            if (node != null)
            {
                return node.MapModel;
            }

            return null;
        }

        //给一个node，找到对应的model返回
        public MapModel GetMapModel(FileTreeNode node)
        {
            if (node == null)
                return null;

            if(node.MapModel != null)
            {
                return node.MapModel;
            }

            return null;
        }

        public FileTreeNode GetTreeNode(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            var allItems = TargetTreeView.Items;
            // Top-level items are searched in order and each subtree in pre-order, so if
            // identifiers repeat, the earliest node in that order is returned.
            foreach (var item in allItems)
            {
                var node = GetTreeNode(item as FileTreeNode, id);
                if (node != null)
                    return node;
            }

            return null;
        }

        public List<FileTreeNode> GetCurrSelectNode()
        {
            List<FileTreeNode> list = new List<FileTreeNode>();
            // Entries that are not FileTreeNode are filtered out. The method builds a new list on
            // each call and returns an empty list when nothing is selected.
            var wells = TargetTreeView.SelectedItems;
            foreach (var item in wells)
            {
                if(item is FileTreeNode)
                {
                    FileTreeNode Tree = item as FileTreeNode;
                    list.Add(Tree);
                }
            }
            return list;
        }

        public List<MapModel> GetAllMapModels()
        {
            var list = new List<MapModel>();
            var allItems = TargetTreeView.Items;
            // The flattened order is pre-order: a root A with children B (which holds C) and D
            // yields A, B, C, D.
            foreach (var item in allItems)
            {
                list.AddRange(GetAllMapModels(item as FileTreeNode));
            }
            return list;
        }

        private FileTreeNode GetTreeNode(FileTreeNode node, string id)
        {
            // string.Equals is an ordinal, case-sensitive comparison. Every visited node must have
            // a non-null MapModel.
            if (node.MapModel.Identifier.Equals(id))
                return node;
            foreach (FileTreeNode child in node.Children)
            {
                var temp = GetTreeNode(child, id);
                if (temp != null)
                    return temp;
            }

            return null;
        }

        private List<MapModel> GetAllMapModels(FileTreeNode node)
        {
            var list = new List<MapModel>();
            list.Add(node.MapModel);
            foreach (FileTreeNode item in node.Children)
            {
                list.AddRange(GetAllMapModels(item));
            }

            return list;
        }

        /// <summary>
        /// 设置TreeView所有字体颜色，这里主要要设置没被选中的节点为默认颜色
        /// </summary>
        /// <param name="items"> 因为node有子节点，类型都是一样的，通过递归</param>
        public  void SetTreeViewColor(ObservableCollection<FileTreeNode> items, Color color)
        {
            // Null entries are skipped. Every other node, at every depth, has FontColor reset to
            // its own DefaultFontColor, not to the colour argument.
            foreach (var item in items)
            {
                if (item != null)
                {
                    var treeNode = item;
                    treeNode.FontColor = treeNode.DefaultFontColor;

                    var children = treeNode.Children;
                    SetTreeViewColor(children, color);
                }
            }
        }

        //设置选中Node
        public void SetSelectNodes(List<MapModel> maps)
        {
            // A null or empty list leaves the current selection unchanged. Maps whose identifiers
            // are not in the tree are dropped, and if none match, nothing is reselected.
            if (maps == null || maps.Count <= 0)
                return;

            List<FileTreeNode> list = new List<FileTreeNode>();
            foreach(var item in maps)
            {
                var node =GetTreeNode(item.Identifier);
                if(node != null)
                {
                    list.Add(node);
                }
            }
            if(list.Count > 0)
            {
                SelectNodes(list);
            }
        }

        /// <summary>
        /// 设置选中的Node，将其突出显示
        /// </summary>
        /// <param name="mapId"> 当前打开的Map ID</param>
        /// <param name="lastOpenID"> 关闭Map后传过来的ID，默认为null </param>
        public TreeNodeBase SetSelectNode(string mapId, string lastOpenID =null)
        {
            // Returns null at once only when both ids are empty. When mapId is not found,
            // lastOpenID is tried next.
            if (string.IsNullOrEmpty(mapId)&&string.IsNullOrEmpty(lastOpenID))
                return null;

            var node = GetTreeNode(mapId);
            if(node == null)
            {
                node = GetTreeNode(lastOpenID);
            }

            List<FileTreeNode> list = new List<FileTreeNode>();
            list.Add(node);
            SelectNodes(list);

            // Ancestors are expanded only for a node that was found. The node is returned so the
            // caller can use it.
            if (node != null)
            {
                ExpandParent(node);
            }

            return node;
        }

        private void SelectNodes(List<FileTreeNode> nodes)
        {
            // The order matters. Selection is set first, then every node's colour is reset, then
            // the nodes that are now selected are painted white, so nodes that lose the selection
            // go back to their default colour.
            TargetTreeView.SelectItems(nodes);
            var nodeCollection1 = new ObservableCollection<FileTreeNode>();
            // The top-level items are copied into an ObservableCollection because SetTreeViewColor
            // takes that type.
            foreach (var item in TargetTreeView.Items)
            {
                nodeCollection1.Add(item as FileTreeNode);
            }
            SetTreeViewColor(nodeCollection1, Colors.Black);
            var wells = TargetTreeView.SelectedItems;
            foreach (var item in wells)
            {
                if(item is FileTreeNode)
                {
                    FileTreeNode Tree = item as FileTreeNode;
                    // FontColor is a string, so the Color is converted with ToString, which gives
                    // its #AARRGGBB text.
                    Tree.FontColor = Colors.White.ToString();
                }
            }

        }

        public void ExpandParent(FileTreeNode node)
        {
            // The work runs inside DataInstanceManager.DataTransactionChangeAction. The recursive
            // call opens one more nested action for each ancestor level up to the root.
            DataInstanceManager.DataTransactionChangeAction(
                delegate ()
                {
                    if (node.Parent != null)
                    {
                        var parentNode = node.Parent;
                        var itemBase = TargetTreeView.GetTreeViewItemFor(parentNode);
                        // Only an ancestor whose model was collapsed is saved through
                        // MapRepository. Ancestors that were already expanded are set again
                        // without a database write.
                        if(parentNode.MapModel.Expanded == false)
                        {
                            parentNode.SetExpand(true);
                            MapRepository mapRepository = new MapRepository();
                            mapRepository.SaveToDatabase(parentNode.MapModel);
                        }
                        else
                        {
                            parentNode.SetExpand(true);
                        }
                        // When GetTreeViewItemFor returns null, only the model's expanded state
                        // changes and no visual container is opened.
                        if (itemBase != null)
                            itemBase.IsExpanded = true;
                        ExpandParent(parentNode);
                    }
                }
            );

        }

        //判断是文件夹还是地图
        public bool IsFolderNode(FileTreeNode node)
        {
            // Returns false when the node or its MapModel is null.
            var model = GetMapModel(node);
            if (model == null)
                return false;
            if(model.FileType == Business.Enum.MMMapType.Folder)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        ///检查 dragNode是否可以拖动到targetNode
        /// </summary>
        /// <param name="dragNode"></param>
        /// <param name="targetNode"></param>
        /// <returns></returns>
        public bool CanDrag(FileTreeNode dragNode, FileTreeNode targetNode)
        {

            // A node may not be dropped onto itself or onto any of its descendants, since the tree
            // would then contain a cycle. The node types are not checked here.
            if (dragNode == targetNode)
                return false;
            //检查 dragNode下的所有子节点是否有目标节点targetNode
            //不允许移动到自己的子节点下
            if (isContains(dragNode, targetNode))
                return false;

            return true;
        }

        private bool isContains(FileTreeNode dragNode, FileTreeNode targetNode)
        {
            // Checks the direct children first and then recurses depth-first, stopping at the
            // first subtree that holds the target.
            if (dragNode.Children.Contains(targetNode))
            {
                return true;
            }
            foreach (FileTreeNode child in dragNode.Children)
            {
                if (isContains(child, targetNode))
                {
                    return true;
                }
            }

            return false;
        }

        protected bool IsContainMapModel(string id)
        {
            // True only while a node with this identifier is currently in the tree, not when the
            // model merely exists somewhere else.
            return GetMapModel(id) != null;
        }

        protected bool IsContainMapModel(MapModel model)
        {
            if (model == null)
                return false;
            return IsContainMapModel(model.Identifier);
        }
        #endregion
    }
}

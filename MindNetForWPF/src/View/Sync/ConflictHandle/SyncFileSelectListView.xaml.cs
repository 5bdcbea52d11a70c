/*
 * Shows a tree of sync files for picking and tells listeners about each pick. The constructor
 * hooks the tree view's OnSelecting event. The handler recolors nodes leaving and entering the
 * selection, then raises SelectionChanged with the newly selected sync nodes. Unselect restores
 * default colors and empties the tree's selection.
 */
using Business.BusinessModel;
using MindNetForWPF.Data.Sync.ConflictHandle;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.Sync.ConflictHandle
{
    /// <summary>
    /// SyncFileSelectListView.xaml 的交互逻辑
    /// </summary>
    public partial class SyncFileSelectListView : UserControl
    {
        /// <summary>
        /// 选择改变
        /// </summary>
        public delegate void SelectionChange(SyncFileSelectListView selectListView, List<SyncFileTreeNode> selectNodes);
        /// <summary>
        /// Listeners get only the nodes being selected in this change, not the whole current
        /// selection, so the list is empty when a change only removes nodes.
        /// </summary>
        public event SelectionChange SelectionChanged;
        public SyncFileSelectListView()
        {
            InitializeComponent();
            treeView.OnSelecting += TreeView_OnSelecting;
        }

        /// <summary>
        /// 取消选中文件
        /// </summary>
        public void Unselect()
        {
            // Nodes that are not Data.FileTreeNode are skipped and keep whatever color they have.
            foreach (var node in treeView.SelectedItems)
            {
                if (node is Data.FileTreeNode)
                {
                    Data.FileTreeNode tmpNode = node as Data.FileTreeNode;
                    tmpNode.FontColor = tmpNode.DefaultFontColor;
                }
            }
            treeView.SelectItems(new List<Data.FileTreeNode>());
        }

        //选择FileTreeNode
        private void TreeView_OnSelecting(object sender, SelectionChangedCancelEventArgs e)
        {
            //unselect
            List<SyncFileTreeNode> selectNodes = new List<SyncFileTreeNode>();
            // Either list may be null, and a null side is skipped. Only SyncFileTreeNode items are
            // touched.
            if (e.ItemsToUnSelect != null)
            {
                foreach (var node in e.ItemsToUnSelect)
                {
                    if (node is SyncFileTreeNode)
                    {
                        SyncFileTreeNode tmpNode = node as SyncFileTreeNode;
                        tmpNode.FontColor = ConsoleColor.Black.ToString();
                    }
                }
            }

            if (e.ItemsToSelect != null)
            {
                foreach (var node in e.ItemsToSelect)
                {
                    if (node is SyncFileTreeNode)
                    {
                        SyncFileTreeNode tmpNode = node as SyncFileTreeNode;
                        // Selected nodes are painted opaque white (the string "#FFFFFFFF") and
                        // collected, while the deselected nodes above get the color name "Black".
                        tmpNode.FontColor = System.Windows.Media.Color.FromArgb(0xff, 0xff, 0xff, 0xff).ToString();

                        selectNodes.Add(tmpNode);
                    }
                }
            }

            SelectionChanged?.Invoke(this, selectNodes);
        }
    }
}

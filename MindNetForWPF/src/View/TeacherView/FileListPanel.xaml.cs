/*
 * Lists a teacher's files in a tree and reports which file is current to the rest of the view. The
 * constructor builds a TeacherFileTreeNodeMgr around the tree view and publishes it as the shared
 * TeacherDataMgr.MainFileTreeMgr. A double-click on a file node stamps it with the current
 * student's name and opens it as a tab. A selection change recolours the affected nodes, stores
 * the first newly selected node as TeacherData.CurrentTreeNode, and raises CurrentMapModelChanged
 * with that node's map model. Both handlers first publish a tracking message through the shared
 * event aggregator.
 */
using MindNetForWPF.Data;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// FileListPanel.xaml 的交互逻辑
    /// </summary>
    public partial class FileListPanel : UserControl
    {
        /// <summary>
        /// Signature of the handler that receives the map model of the newly selected file node.
        /// </summary>
        public delegate void CurrentMapModelChange(Business.BusinessModel.MapModel mapModel);
        public event CurrentMapModelChange CurrentMapModelChanged;

        public FileListPanel()
        {
            InitializeComponent();

            // Each new panel replaces the shared manager. StudentListPanel reads this same manager
            // when a student is selected, to clear and reload the tree.
            TeacherDataMgr.MainFileTreeMgr = new TeacherFileTreeNodeMgr(this.treeView);
            this.treeView.OnSelecting += TreeView_OnSelecting;
            this.treeView.MouseDoubleClick += TreeView_MouseDoubleClick;
            this.loading.Visibility = Visibility.Collapsed;
        }

        private void TreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //日志跟踪
            TrackedMessage trackmsg = new TrackedMessage("用户事件-左侧列表-文件列表双击打开选中文件", MessageType.Normalerr,null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackmsg);
            // Hit-tests the mouse position instead of using the current selection. A double-click
            // on empty space returns null and does nothing.
            TreeViewExItem selectedTreeViewExItem = treeView.GetTreeViewExItem(e.GetPosition(treeView));
            if (selectedTreeViewExItem != null)
            {
                object dataItem = selectedTreeViewExItem.DataContext;
                if (dataItem is FileTreeNode)
                {
                    FileTreeNode currentFileTreeNode = dataItem as FileTreeNode;
                    TeacherData data = TeacherDataMgr.DefaultTeacherData();
                    // Copies the student name from the shared teacher data at the moment of
                    // opening. StudentListPanel sets that name when a student is selected.
                    currentFileTreeNode.StudentName = data.StudentName;
                    TeacherDataMgr.MainFileTreeMgr.AddTabNodes(currentFileTreeNode);
                }
            }
        }

        private void TreeView_OnSelecting(object sender, SelectionChangedCancelEventArgs e)
        {
            //日志跟踪
            TrackedMessage trackmsg = new TrackedMessage("教师客户端事件-文件列表-文件列表单击打开指定文件", MessageType.Normalerr,null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackmsg);

            List<FileTreeNode> allSelectNode = new List<FileTreeNode>();
            if (e.ItemsToUnSelect != null)
            {
                foreach (var item in e.ItemsToUnSelect)
                {
                    if (item is FileTreeNode)
                    {
                        FileTreeNode currentFileTreeNode = item as FileTreeNode;
                        // Nodes leaving the selection go back to their own default colour, so a
                        // node keeps its colour scheme after being deselected.
                        currentFileTreeNode.FontColor = currentFileTreeNode.DefaultFontColor;

                    }
                }
            }
            if (e.ItemsToSelect != null)
            {
                foreach (var item in e.ItemsToSelect)
                {
                    if (item is FileTreeNode)
                    {
                        FileTreeNode currentFileTreeNode = item as FileTreeNode;
                        // Newly selected nodes are drawn in white and collected, so that one of
                        // them can become the current node.
                        currentFileTreeNode.FontColor = Colors.White.ToString();
                        allSelectNode.Add(currentFileTreeNode);
                    }
                }
            }

            // Only the first collected node is used. If two nodes are selected at once, the first
            // in ItemsToSelect order becomes CurrentTreeNode. A change that only unselects items
            // leaves CurrentTreeNode unchanged.
            if (allSelectNode.Count > 0)
            {
                FileTreeNode selectNode = allSelectNode[0];
                if (selectNode != null)
                {
                    TeacherData data = TeacherDataMgr.DefaultTeacherData();
                    data.CurrentTreeNode = selectNode;

                    // The event is raised only when something has subscribed.
                    if (CurrentMapModelChanged != null)
                    {
                        CurrentMapModelChanged(selectNode.MapModel);
                    }
                }
                else
                {
                    throw new Exception("列表选中项数据类型异常");
                }
            }
        }
    }
}

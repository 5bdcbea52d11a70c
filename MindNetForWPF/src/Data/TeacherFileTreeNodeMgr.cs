/*
 * Manages the teacher-side file tree shown in a TreeViewEx. It builds nodes recursively from
 * workspace models into Nodes, which is bound as the view's ItemsSource, selects files, and tracks
 * the current map. Choosing a map through CurrentMapModel pushes the previous one onto a back
 * stack and empties the forward stack. PreFile and NextFile move between the two stacks by
 * assigning the backing field directly, so that history is not rewritten. The class also keeps the
 * open tab nodes, newest first, and reports every change through events.
 */
using Business.BusinessModel;
using Business.Enum;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 教师端文件树管理器
    /// </summary>
    public class TeacherFileTreeNodeMgr : BaseTreeNodeMgr
    {
        /// <summary>
        /// 树视图根节点
        /// </summary>
        public ObservableCollection<FileTreeNode> Nodes { get; private set; }

        /// <summary>
        /// 当前文件
        /// </summary>
        private MapModel _curMap;

        /// <summary>
        /// 当前地图
        /// </summary>
        public MapModel CurrentMapModel
        {
            // Only a different instance counts as a change. The old map's Identifier is pushed
            // onto PreFileIDs and NextFileIDs is replaced with an empty stack. For example,
            // viewing A, then B, then C leaves B above A on PreFileIDs and nothing to go forward
            // to. This setter does not raise CurrentMapChanged; ChangeCurrentMapModel raises that
            // event.
            set
            {
                if (_curMap != value)
                {
                    if (_curMap != null)
                    {
                        PreFileIDs.Push(_curMap.Identifier);
                    }
                    _curMap = value;
                    NextFileIDs = new Stack<string>();
                    if (PreOrNextFilesChanged != null)
                    {
                        PreOrNextFilesChanged();
                    }
                }
            }
            get
            {
                return _curMap;
            }
        }

        /// <summary>
        /// 未被关闭的地图树节点
        /// </summary>
        public List<FileTreeNode> TabNodes { get; set; }

        public TeacherFileTreeNodeMgr(TreeViewEx treeView) : base(treeView)
        {
            //初始化
            Nodes = new ObservableCollection<FileTreeNode>();
            TabNodes = new List<FileTreeNode>();
            PreFileIDs = new Stack<string>();
            NextFileIDs = new Stack<string>();

            // Because Nodes is the ItemsSource, adding or clearing root nodes updates the tree
            // view with no further calls.
            TargetTreeView.ItemsSource = Nodes;
        }

        /// <summary>
        /// 清空树节点
        /// </summary>
        public void ClearAllNodes()
        {
            Nodes.Clear();
        }

        /// <summary>
        /// 加载树
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public void LoadTeacherTreeNode(List<WorkSpaceModel> workSpaceModels)
        {
            // Null or empty input leaves Nodes unchanged. Otherwise each workspace appends at most
            // one root after the roots already present.
            if (workSpaceModels == null || !workSpaceModels.Any())
            {
                return;
            }

            foreach (var model in workSpaceModels) {
                LoadTeacherTreeNode(model);
            }
        }

        /// <summary>
        /// 选择文件
        /// </summary>
        /// <param name="mapModel"></param>
        public void SetSelectFile(MapModel mapModel, bool loadFile = true)
        {
            MapModel newMap = null;
            // A file is selected as given. For a folder, the loop keeps overwriting newMap, so the
            // last non-folder entry with a RootNodeModel, in GetAllMapModel's order, wins. If
            // there is none, the folder node itself is selected and the current map stays
            // unchanged.
            if (mapModel.FileType == MMMapType.File)
            {
                newMap = mapModel;
            }
            else
            {
                List<MapModel> lsModel = mapModel.GetAllMapModel();
                foreach (MapModel map in lsModel)
                {
                    if (map != null && map.FileType != MMMapType.Folder && map.RootNodeModel != null)
                    {
                        newMap = map;
                    }
                }
            }
            if (newMap != null)
            {
                SetSelectNode(newMap.Identifier);
                // With loadFile true, CurrentMapChanged also fires. With false, only the history
                // updates and PreOrNextFilesChanged fires.
                if (loadFile)
                {
                    ChangeCurrentMapModel(newMap);
                }
                else
                {
                    CurrentMapModel = newMap;
                }
            }
            else
            {
                SetSelectNode(mapModel.Identifier);
            }
        }

        public delegate void NoArgsHandle();

        /// <summary>
        /// 教师端文件树操作命令
        /// </summary>
        public enum CommandType
        {
            AddRecycle = 1,        //添加到回收站
            RestoreData = 2,       //恢复到数据
            DeleteRecycle = 3,     //删除文件树
        }

        /// <summary>
        /// 当前地图模型变更
        /// </summary>
        public event NoArgsHandle CurrentMapChanged;

        /// <summary>
        /// 上一个或下一个文件列表变更
        /// </summary>
        public event NoArgsHandle PreOrNextFilesChanged;

        /// <summary>
        /// 加载树节点
        /// </summary>
        /// <param name="workSpaceModel"></param>
        public void LoadTeacherTreeNode(WorkSpaceModel workSpaceModel)
        {
            if (workSpaceModel == null)
            {
                return;
            }

            //获取到整理的地图
            MapModel rootMap = workSpaceModel.rootFileModel;

            // If LoadTreeNode rejects rootFileModel as null or already present, no root is added.
            FileTreeNode mRootNode = this.LoadTreeNode(null, rootMap);
            if (mRootNode != null)
            {
                Nodes.Add(mRootNode);
            }
        }

        public FileTreeNode LoadTreeNode(FileTreeNode parentNode, MapModel mapModel)
        {
            // Returns null and adds nothing for a null model, or for one that IsContainMapModel
            // reports as present. In that case the repeated model's whole subtree is skipped too.
            if (mapModel == null)
            {
                return null;
            }

            if (IsContainMapModel(mapModel))
            {
                return null;
            }

            FileTreeNode tVRNode = CreateNewNode(mapModel);

            AddNodeToNodeTree(parentNode, mapModel, tVRNode);

            // Children load depth-first with tVRNode as their parent. Their return values are not
            // used.
            foreach (MapModel mp in mapModel.ChildFileModels)
            {
                LoadTreeNode(tVRNode, mp);
            }

            return tVRNode;
        }

        /// <summary>
        /// 加载文件
        /// </summary>
        /// <param name="mapModel"></param>
        public void ChangeCurrentMapModel(MapModel mapModel)
        {
            // Passing the same instance again does nothing, so CurrentMapChanged fires at most
            // once per real switch, after the setter has updated the history.
            if (this.CurrentMapModel != mapModel)
            {
                CurrentMapModel = mapModel;

                if (CurrentMapChanged != null)
                {
                    CurrentMapChanged();
                }
            }
        }

        /// <summary>
        /// 递归得到节点
        /// </summary>
        /// <param name="node"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private FileTreeNode GetTreeNode(FileTreeNode node, string id)
        {
            // Depth-first, pre-order search that compares Identifier with string equality and
            // returns the first match. Every visited node needs a non-null MapModel.
            if (node.MapModel.Identifier.Equals(id))
            {
                return node;
            }

            foreach (var n in node.Children)
            {
                FileTreeNode tmpNode = GetTreeNode(n, id);
                if (tmpNode != null)
                {
                    return tmpNode;
                }
            }

            return null;
        }

        /// <summary>
        /// 递归得到节点下所有MapModels
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private List<MapModel> GetAllMapModels(FileTreeNode node)
        {
            // Collects a node's model before those of its descendants. For example, a root with
            // children A (which has child A1) and B gives root, A, A1, B.
            List<MapModel> mapModels = new List<MapModel>() { node.MapModel };

            foreach (var n in node.Children)
            {
                mapModels.AddRange(GetAllMapModels(n));
            }

            return mapModels;
        }

        #region 前进回退
        /// <summary>
        /// 后退
        /// </summary>
        public Stack<string> PreFileIDs { get; set; }

        /// <summary>
        /// 前进
        /// </summary>
        public Stack<string> NextFileIDs { get; set; }

        /// <summary>
        /// 返回到前一个文件
        /// </summary>
        public void PreFile()
        {
            // First on a Stack returns the most recently pushed id. _curMap is assigned before
            // SetSelectFile, so for a file the setter inside ChangeCurrentMapModel sees no change:
            // it neither pushes onto the back stack nor clears the forward stack.
            // CurrentMapChanged is then raised here instead.
            if (PreFileIDs.Count > 0)
            {
                string fileId = PreFileIDs.First();
                MapModel mapModel = this.GetMapModel(fileId);
                if (mapModel != null)
                {
                    if (_curMap == null || !mapModel.Identifier.Equals(_curMap.Identifier))
                    {
                        if (_curMap != null)
                        {
                            NextFileIDs.Push(_curMap.Identifier);
                        }
                        _curMap = mapModel;

                        SetSelectFile(mapModel, true);
                        if (CurrentMapChanged != null)
                        {
                            CurrentMapChanged();
                        }
                    }
                }
                // The top id is popped whether or not its map was found or already current, so
                // stale entries are dropped one per call.
                PreFileIDs.Pop();
            }
            // Raised even when there was nothing to go back to.
            if (PreOrNextFilesChanged != null)
            {
                PreOrNextFilesChanged();
            }
        }

        /// <summary>
        /// 返回到后一个文件
        /// </summary>
        public void NextFile()
        {
            if (NextFileIDs.Count > 0)
            {
                // Mirrors PreFile. After viewing A, B, C and going back once, PreFileIDs holds A
                // and NextFileIDs holds C. Calling this moves B onto PreFileIDs above A, makes C
                // current and empties NextFileIDs.
                string fileId = NextFileIDs.First();

                MapModel mapModel = this.GetMapModel(fileId);

                if (mapModel != null)
                {
                    //加载地图
                    if (_curMap == null || !mapModel.Identifier.Equals(_curMap.Identifier))
                    {
                        if (_curMap != null)
                        {
                            PreFileIDs.Push(_curMap.Identifier);
                        }
                        _curMap = mapModel;
                        SetSelectFile(mapModel, true);
                        if (CurrentMapChanged != null)
                        {
                            CurrentMapChanged();
                        }
                    }
                }

                NextFileIDs.Pop();
            }

            if (PreOrNextFilesChanged != null)
            {
                PreOrNextFilesChanged();
            }
        }

        public bool CanPreFile()
        {
            // Pops ids whose node can no longer be found in the tree until a live one is on top.
            // This check therefore also prunes the stack before PreFile reads it.
            while (PreFileIDs.Count > 0)
            {
                string fileId = PreFileIDs.First();
                var node = GetTreeNode(fileId);
                if (node != null)
                {
                    return true;
                }
                else
                {
                    PreFileIDs.Pop();
                }
            }
            return false;
        }

        public bool CanNextFile()
        {
            // Prunes the forward stack the same way.
            while (NextFileIDs.Count > 0)
            {
                string fileId = NextFileIDs.First();
                var node = GetTreeNode(fileId);
                if (node != null)
                {
                    return true;
                }
                else
                {
                    NextFileIDs.Pop();
                }
            }
            return false;
        }
        #endregion

        public delegate void TabIndexChangedHandle(FileTreeNode treeNode);

        /// <summary>
        /// 新添加Tab节点
        /// </summary>
        public event TabIndexChangedHandle TabIndexChanged;

        /// <summary>
        /// Tab集合变化
        /// </summary>
        public event NoArgsHandle TabNodesChanged;

        /// <summary>
        /// 添加Tab节点
        /// </summary>
        /// <param name="node"></param>
        public void AddTabNodes(FileTreeNode node)
        {
            // Folders never become tabs. If the node is already open, matched by reference or by
            // map Identifier, TabIndexChanged is raised with the node passed in, not the stored
            // one, and nothing is added. node must not be null.
            if (node.MapModel.FileType == MMMapType.Folder)
            {
                return;
            }

            if (TabHasNode(node))
            {
                TabIndexChanged?.Invoke(node);
                return;
            }

            // Inserting at index 0 keeps TabNodes ordered newest first.
            TabNodes.Insert(0, node);

            if (TabNodesChanged != null)
            {
                TabNodesChanged();
            }
        }

        /// <summary>
        /// Tab含有节点
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public bool TabHasNode(FileTreeNode node)
        {
            bool hasNode = false;
            // A reference match is checked first. Otherwise every tab is scanned for an equal
            // Identifier, and entries with null nodes or models are skipped.
            if (TabNodes.Contains(node))
            {
                return true;
            }

            TabNodes.ForEach(delegate (FileTreeNode tabItem)
            {
                if (tabItem != null &&
                    node != null &&
                    tabItem.MapModel != null &&
                    node.MapModel != null &&
                    tabItem.MapModel.Identifier == node.MapModel.Identifier)
                {
                    hasNode = true;
                }
            });

            return hasNode;
        }

        public void RefreshTabNode()
        {
            // Raises TabNodesChanged without changing anything, for callers that edit the public
            // TabNodes list directly.
            if (TabNodesChanged != null)
            {
                TabNodesChanged();
            }
        }
    }
}

/*
 * Shows a flat list of map files for one side of a sync (local, cloud or after sync), with
 * children indented under their parents and conflicting files in red. The rows are computed on the
 * calling thread, and only the swap into the ListBox runs through the Dispatcher, so loading works
 * from any thread. A user's selection is passed on through SelectionChanged, while Select and
 * Unselect change the selection silently by way of the selectByCode flag. The use-local and
 * use-cloud click handlers report the chosen side through ConflictHandleEvent.
 */
using Business.BusinessModel;
using Business.Enum;
using MindNetForWPF.Data.SyncVisualization;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// SyncFilelistView.xaml 的交互逻辑
    /// 同步前后的文件列表（本地/云端/同步后），子文件按层级缩进，冲突文件标红
    /// </summary>
    public partial class SyncFilelistView : UserControl
    {
        public delegate void SelectionChangedHandler(MapModel mapModel, SyncFilelistView listView);
        /// <summary>
        /// Receives the selected map, or null when the user clears the selection.
        /// </summary>
        public event SelectionChangedHandler SelectionChanged;

        public delegate void ConflictHandleHandler(SyncFilelistView listView, bool useLocal);
        /// <summary>
        /// useLocal is true from the local handler and false from the cloud one.
        /// </summary>
        public event ConflictHandleHandler ConflictHandleEvent;

        /// <summary>
        /// The list the ListBox is bound to; it is only changed inside Dispatcher.Invoke.
        /// </summary>
        private readonly List<SyncFileItem> fileItems = new List<SyncFileItem>();

        /// <summary>
        /// 代码选中/取消选中时不通知
        /// </summary>
        private bool selectByCode = false;

        public SyncFilelistView()
        {
            InitializeComponent();
            fileListBox.SelectionChanged += FileListBox_SelectionChanged;
        }

        /// <summary>
        /// 清空列表，可在任意线程调用
        /// </summary>
        public void Clear()
        {
            Dispatcher.Invoke(() =>
            {
                fileItems.Clear();
                fileListBox.ItemsSource = null;
            });
        }

        /// <summary>
        /// 按工作空间加载，显示各工作空间的根文件及其子文件
        /// </summary>
        public void LoadWithWorkSpaceModels(List<WorkSpaceModel> workSpaceModels, WorkspaceListRecordType recordType)
        {
            List<MapModel> rootMaps = new List<MapModel>();
            if (workSpaceModels != null)
            {
                // Null workspaces and workspaces without a root file are skipped.
                rootMaps.AddRange(workSpaceModels.Where(p => p?.rootFileModel != null).Select(p => p.rootFileModel));
            }
            Dispatcher.Invoke(() =>
            {
                // Any other record type leaves the title unchanged.
                switch (recordType)
                {
                    case WorkspaceListRecordType.Local:
                        titleTb.Text = "本地";
                        break;
                    case WorkspaceListRecordType.Cloud:
                        titleTb.Text = "云端";
                        break;
                    case WorkspaceListRecordType.Synced:
                        titleTb.Text = "同步后";
                        break;
                }
            });
            LoadWithMaps(rootMaps);
        }

        /// <summary>
        /// 加载文件列表，可在任意线程调用；已在列表中的子文件不重复显示
        /// </summary>
        public void LoadWithMaps(List<MapModel> mapModels)
        {
            List<SyncFileItem> items = new List<SyncFileItem>();
            // The set is shared across all roots, so a file reached twice is listed only at its
            // first position.
            HashSet<MapModel> added = new HashSet<MapModel>();
            if (mapModels != null)
            {
                foreach (var map in mapModels)
                {
                    AddItems(items, added, map, 0);
                }
            }
            Dispatcher.Invoke(() =>
            {
                fileItems.Clear();
                fileItems.AddRange(items);
                // Resetting to null before assigning the same list object makes the ListBox
                // rebuild its rows, because a plain List sends no change notifications.
                fileListBox.ItemsSource = null;
                fileListBox.ItemsSource = fileItems;
            });
        }

        private void AddItems(List<SyncFileItem> items, HashSet<MapModel> added, MapModel map, int depth)
        {
            // Add returns false for a map already visited, which also stops the recursion if the
            // child links form a cycle.
            if (map == null || !added.Add(map))
            {
                return;
            }
            // Rows are added in pre-order: a parent comes first and its children follow at depth +
            // 1.
            items.Add(new SyncFileItem(map, depth));
            // Iterates over a copy of the child collection.
            foreach (var child in map.ChildFileModels.ToList())
            {
                AddItems(items, added, child, depth + 1);
            }
        }

        /// <summary>
        /// 选中指定文件，不触发SelectionChanged
        /// </summary>
        public void Select(MapModel mapModel)
        {
            // If the map is not in the list, the current selection is left as it is. Unlike Clear
            // and the Load methods, this touches the ListBox directly, so it must run on the UI
            // thread.
            SyncFileItem item = fileItems.FirstOrDefault(p => p.Map == mapModel);
            if (item == null)
            {
                return;
            }
            // The ListBox raises SelectionChanged synchronously while SelectedItem is being set,
            // so the handler sees the flag before it is reset.
            selectByCode = true;
            fileListBox.SelectedItem = item;
            fileListBox.ScrollIntoView(item);
            selectByCode = false;
        }

        /// <summary>
        /// 取消选中，不触发SelectionChanged
        /// </summary>
        public void Unselect()
        {
            selectByCode = true;
            fileListBox.SelectedItem = null;
            selectByCode = false;
        }

        private void FileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (selectByCode)
            {
                return;
            }
            SyncFileItem item = fileListBox.SelectedItem as SyncFileItem;
            SelectionChanged?.Invoke(item?.Map, this);
        }

        private void UseLocalItem_Click(object sender, RoutedEventArgs e)
        {
            ConflictHandleEvent?.Invoke(this, true);
        }

        private void UseCloudItem_Click(object sender, RoutedEventArgs e)
        {
            ConflictHandleEvent?.Invoke(this, false);
        }

        /// <summary>
        /// 列表中的一行
        /// </summary>
        public class SyncFileItem
        {
            public SyncFileItem(MapModel map, int depth)
            {
                Map = map;
                // Each level adds 16 units of left indent; depth 2 gives 32.
                Indent = new Thickness(depth * 16, 0, 0, 0);
                // A file counts as conflicting if it is flagged itself or has a non-empty
                // ConflictFileId. A conflicting folder named Notes shows as [Notes]（冲突） in red.
                bool conflict = map.IsConflictFile || !string.IsNullOrEmpty(map.ConflictFileId);
                Title = map.FileType == MMMapType.Folder ? "[" + map.Name + "]" : map.Name;
                if (conflict)
                {
                    Title += "（冲突）";
                }
                Foreground = conflict ? Brushes.Red : Brushes.Black;
            }

            public MapModel Map { get; }
            public string Title { get; }
            public Thickness Indent { get; }
            public Brush Foreground { get; }
        }
    }
}

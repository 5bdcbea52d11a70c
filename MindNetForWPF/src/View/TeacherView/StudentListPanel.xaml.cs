/*
 * Shows the student list and loads the selected student's files into the shared file tree. On each
 * selection change it clears the tree and writes the student's id and name into the shared
 * TeacherData. It then starts a background load through TeacherMgr.LoadFileDataByStudentId. The
 * currId field holds the most recently selected id, so a load started for an earlier student is
 * dropped, either before it starts or when its result arrives. The search bar forwards its text to
 * TeacherMgr.StartSearch, and grid editing is always cancelled.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Business.BusinessModel;
using MindNetForWPF.Data;
using MindNetForWPF.Sessions;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// StudentListPanel.xaml 的交互逻辑
    /// </summary>
    public partial class StudentListPanel : UserControl
    {
        //锁
        private object stuLock = new object();

        public StudentListPanel()
        {
            InitializeComponent();
            this.dataGrid.SelectedIndex = 0;
            TeacherData data = TeacherDataMgr.DefaultTeacherData();
            // Binds the student count label to the shared teacher data, so the count follows that
            // object rather than the grid.
            this.studentListHeader.lbStudentCount.DataContext = data;
        }
        public delegate void ChangeState(bool state);
        
        /// <summary>
        /// Called with true when a load starts and false when it ends. The true call runs on a
        /// thread-pool thread inside Task.Run, so a subscriber that touches UI must marshal to the
        /// dispatcher.
        /// </summary>
        public ChangeState ChangeLoadingState { get; set; }

        /// <summary>
        /// Id of the latest selected student. Example: select A, then B before A's load answers.
        /// currId becomes B, and A's callback sees currId != A and returns without touching the
        /// tree.
        /// </summary>
        private string currId = null;
        private void dataGrid_Selected(object sender, SelectedCellsChangedEventArgs e)
        {
            TeacherData data = TeacherDataMgr.DefaultTeacherData();
            int index = this.dataGrid.SelectedIndex;
            // No selection gives -1. It is forced to the first row, so the panel always tries to
            // show a student.
            if (index < 0)
            {
                this.dataGrid.SelectedIndex = 0;
                index = 0;
            }
            List<StudentInfo> stu = this.dataGrid.ItemsSource as List<StudentInfo>;
            string stuId = null;
            string stuName = null;
            // If the list is shorter than the index, for example empty, stuId stays null and the
            // file title is collapsed below. currId is changed only when a student exists at the
            // index.
            if (stu.Count > index)
            {
                stuId = stu[index].Id;
                stuName = stu[index].Name;
                currId = stuId;
            }
            TeacherFileTreeNodeMgr fileTreeMgr = TeacherDataMgr.MainFileTreeMgr;
            // The tree is cleared before the new load starts, so the previous student's files
            // vanish at once even if the load fails.
            fileTreeMgr.ClearAllNodes();
            data.CurrentStudentId = stuId;
            data.StudentName = stuName;
            if (!string.IsNullOrEmpty(stuId))
            {
                data.FileTitleVisible = Visibility.Visible;
                Task.Run(() =>
                {
                    // Checked again on the background thread, because another selection may have
                    // happened before the task ran.
                    if (currId != stuId)
                    {
                        return;
                    }
                    //文件信息加载中
                    ChangeLoadingState?.Invoke(true);
                    //根据学生Id查询文件数据
                    TeacherMgr.LoadFileDataByStudentId(stuId, new TeacherMgr.LoadingFileCallBack((success, workspaceModels, backId) =>
                    {
                        // Third check, made when the result arrives. A stale result must not
                        // overwrite the tree of the student now selected.
                        if (currId != stuId)
                        {
                            return;
                        }
                        if (success)
                        {
                            fileTreeMgr.LoadTeacherTreeNode(workspaceModels);
                            ChangeLoadingState?.Invoke(false);
                        }
                        else
                        {
                            // On failure the tree is left empty and the loading state is switched
                            // off, the same as on success.
                            fileTreeMgr.ClearAllNodes();
                            ChangeLoadingState?.Invoke(false);
                        }

                    }));


                });

            }
            else if (string.IsNullOrEmpty(stuId))
            {
                data.FileTitleVisible = Visibility.Collapsed;
            }
        }

        private void SearchBarStyle_SearchStarted(object sender, HandyControl.Data.FunctionEventArgs<string> e)
        {
            TeacherMgr.StartSearch(e.Info);
        }

        /// <summary>
        /// Cancelling every edit keeps the grid read-only while still allowing selection.
        /// </summary>
        private void dataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// Only an emptied box triggers a search, with an empty string. Non-empty searches go
        /// through SearchStarted.
        /// </summary>
        private void FileSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.FileSearchBar.Text))
            {
                TeacherMgr.StartSearch("");
            }
        }
    }
}

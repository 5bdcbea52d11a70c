/*
 * Finishes startup after the window loads and handles shutdown. MainWindow_Loaded does its work
 * once per window: it loads workspaces into the content view, starts a version check that may shut
 * the app down, installs the MainWindowProc hook and the clipboard viewer, creates the hot-key
 * atoms, imports a pending file and subscribes to formula-mode changes. MainWindow_Closing saves
 * the window size and the last opened map, closes every other window and exits the process.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Media;
using WPFMindControls.Node;
using System.IO;
using MindNetForWPF.View.UserModule;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using WPFMindControls.Map;
using Infrastucture;
using System.Reflection;
using Business;
using System.Xml.Serialization;
using Business.JsonData;
using MindNetCommon;
using System.Diagnostics;
using System.Threading.Tasks;
using MindNetForWPF.Data;
using MindNetForWPF.View.TipWindow;
using Infrastucture.EventNames;
using static WPFControls.FormulaSelectControl;
using MindNetForWPF.View.LeftListView;
using MindNetForWPF.View.Other;
using Business.BusinessModel.Model;
using MindNetForWPF.View.Cloud;
using MindNetForWPF.View;
using Window = HandyControl.Controls.Window;
using WPFMindControls;

namespace MindNetForWPF
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private HwndSource hWndSource;
        /// <summary>
        /// Counts Loaded events across all instances, including repeats that the loaded flag skips.
        /// </summary>
        private static int loadedCount;
        private bool loaded;

        #region 主界面
        /// <summary>
        /// Loaded can fire again when the window is reloaded; the loaded flag makes the setup below
        /// run only once, which hotKeyDic's Add calls need.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            loadedCount++;
            if (loaded)
                return;
            loaded = true;

            MainContentView.LoadData(WorkSpaceModels);
            bool isStudentVersion = MindNetForWPF.Data.MindNetUtil.CurrentAppType() == MindNetForWPF.Data.MindNetUtil.AppType.Student;
            Task.Run(() =>
            {
                Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("开始检查更新...", MessageType.Debug, null);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                // The version check runs on a pool thread; its callback shuts the application down
                // through the dispatcher.
                VersionUpdateTool.CheckVersion(() =>
                {
                    this.Dispatcher.Invoke(new Action(() => { Application.Current.Shutdown(); }));
                }, isStudentVersion);
            });

            // The native handle exists once the window has loaded, so the hook and the clipboard
            // viewer are installed here.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            HwndSource hWndSource = HwndSource.FromHwnd(handle);

            if (hWndSource != null)
            {
                hWndSource.AddHook(MainWindowProc);
            }
            // SetClipboardViewer returns the previous first viewer, which becomes our next viewer
            // in the chain.
            hWndNextViewer = Win32.SetClipboardViewer(hWndSource.Handle);


            /*增加快捷键*/
            for (int i = 1; i < 10; i++)
            {
                // The loop covers i = 1 to 9, giving nine Ctrl keys; with PageUp and PageDown that
                // makes eleven entries, the set UnRegHotKey releases.
                string key = "Ctrl-" + i;
                hotKeyDic.Add(key, Win32.GlobalAddAtom(key));
            }
            string key2 = "PageUp";
            hotKeyDic.Add(key2, Win32.GlobalAddAtom(key2));
            key2 = "PageDown";
            hotKeyDic.Add(key2, Win32.GlobalAddAtom(key2));

            Win32SetFocus();

            // The import is queued from a pool thread back to the dispatcher, so it runs after the
            // current loading work.
            Task.Run(() =>
            {
                System.Threading.Tasks.Task.Delay(100);
                this.Dispatcher.Invoke(() =>
                {
                    importFile();
                });
            });

            //监听公式模式变化
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Subscribe(this.UpdateFormulaState);
            // Runs after the subscription above, so the event it publishes reaches
            // UpdateFormulaState.
            ReadFormulaState();
        }

        /// <summary>
        /// Imports the file passed at start-up if it exists, then clears FilePath so it is never
        /// imported twice.
        /// </summary>
        private void importFile() {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
                return;
            MainContentView.leftSplitView.fileListView.ImportFile(FilePath);
            FilePath = null;
        }
        #endregion

        #region Menu 菜单控件交互方法
        /// <summary>
        /// Saves the extracted formula text to a chosen .txt file named with a yyyyMMddHHmm
        /// timestamp.
        /// </summary>
        private void saveFormula() {
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = "(*.txt)|*.txt|(*.*)|*.*";
            sfd.FileName = "公式" + DateTime.Now.ToString("yyyyMMddHHmm") + ".txt";
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                // The false argument opens in overwrite mode, so choosing an existing file
                // replaces its contents with the formula text.
                StreamWriter sw = new StreamWriter(sfd.FileName, false);
                sw.Write(Business.Model.FormulaExtractor.GetInstance().formulaStr);
                sw.Close();
            }
        }
        #endregion

        /// <summary>
        /// When the window is activated while a node is being edited, hot-key registration runs
        /// again.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (MainContentView?.centerPanel?.mindMap?.CurrentEditNode != null)
                RegCtrl1HotKey();
        }

        /// <summary>
        /// 在窗口关闭之前保存设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Closing is never cancelled. With an open map, the exit waits for the workspace save
            // to report back; without one, the process exits at once.
            this.SaveWindowSzie();
            MapModel mapModel = MainContentView.leftSplitView.FileMgr.CurrentMapModel;
            if (mapModel != null)
            {
                WorkSpaceRepository spaceModelRepository = new WorkSpaceRepository(MainContentView.centerPanel.mindMap.DatabaseType);
                // Records the open map as the workspace's last opened file before saving the
                // workspace.
                mapModel.WorkSpaceModel.lastOpenFileID = mapModel.Identifier;
                spaceModelRepository.SaveToDatabase(mapModel.WorkSpaceModel, (success) =>
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MainContentView.centerPanel.mindMap.RecordScrollLocation();
                        ConfigHelper.UpdateLastMindNetId(mapModel.WorkSpaceModel.identifier);
                        // 关闭所有窗口，然后退出应用程序
                        foreach (System.Windows.Window childWindow in System.Windows.Application.Current.Windows)
                        {
                            if (childWindow != this) childWindow.Close();
                        }
                        // Environment.Exit ends the process right away, after the scroll position
                        // and last workspace id are stored.
                        System.Environment.Exit(0);
                    }));
                });
            }
            else
            {
                foreach (System.Windows.Window childWindow in System.Windows.Application.Current.Windows)
                {
                    if (childWindow != this) childWindow.Close();
                }
                System.Environment.Exit(0);
            }
        }
    }
}

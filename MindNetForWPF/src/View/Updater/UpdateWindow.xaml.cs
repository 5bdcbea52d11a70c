/*
 * Shows the update log and version taken from the "windows" entry of an update dictionary, then
 * installs the downloaded package when the update button is clicked. A flag given at construction
 * picks the install route. With the flag set, a .zip package is extracted under the drive root and
 * a fixed batch file is run through a fixed command interpreter, while any other file is started
 * directly as an executable. Without the flag, the package is handed to msiexec through cmd.exe.
 * Progress is published as tracked messages through the shared event aggregator, and the finish
 * callback runs after an installer has been started.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Business;
using System.IO;
using Common;
using Business.JsonData;
using Infrastucture;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Forms;
using Path = System.IO.Path;
using Infrastucture.EventNames;

namespace MindNetForWPF.View.Updater
{
    /// <summary>
    /// UpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateWindow
    {
        /// <summary>
        /// Path of the downloaded package. Only the parameterized constructor sets it; with the
        /// parameterless constructor it stays empty.
        /// </summary>
        readonly string _filePath = string.Empty;
        #region 变量消息
        /// <summary>
        /// Version shown in the header, and the value stored as ignored when the ignore text is
        /// clicked.
        /// </summary>
        private string versionCode = "";
        /// <summary>
        /// Callback invoked after an installer is started. Only the parameterized constructor
        /// assigns it, so the install routines rely on that constructor having been used.
        /// </summary>
        private  Action FinishAction;
        private bool m_isStudentVersion = false;
        #endregion

        #region 构造函数

        public UpdateWindow()
        {
            InitializeComponent();
            // Lets the borderless window be dragged by pressing the left button anywhere on it.
            MouseLeftButtonDown += UpdateWindow_MouseLeftButtonDown;
        }

       

        void UpdateWindow_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        public UpdateWindow(Dictionary<string, UpdateContent> updateContent, Action finishAction, bool isStudentVersion)
            : this()
        {
            // Only the "windows" key is read; if that key is missing, a KeyNotFoundException is
            // thrown here.
            m_isStudentVersion = isStudentVersion;
            _filePath = updateContent["windows"].filePath;
            string updateStr = "";
            // Each log entry is followed by a newline, so entries "a" and "b" show on two lines
            // with a trailing line break.
            foreach (string str in updateContent["windows"].update_logs)
            {
                updateStr += str;
                updateStr += Environment.NewLine;
            }
            FinishAction = finishAction;
            UpdateContentTB.Text = updateStr;
            versionCode = updateContent["windows"].version_code;
            VersionTB.Text = "版本号：V" + versionCode;
        }

        #endregion

        #region 开启更新

        /// <summary>
        /// 开启更新
        /// </summary>
        private void StartInstallSchoolVersion()
        {
            TrackedMessage iMessage = new TrackedMessage("准备获取后缀名", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
            // GetExtension keeps the dot and the original case, so the check below is
            // case-sensitive: "pkg.ZIP" yields ".ZIP" and takes the executable branch.
            var fileExtension = Path.GetExtension(_filePath);
            iMessage = new TrackedMessage("获取到后缀名" + fileExtension, MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
            if (fileExtension.Equals(".zip"))
            {

                var root = "C:\\";
                iMessage = new TrackedMessage("准备解压", MessageType.Info);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
                // UnZip returns null on failure, after it has already shown an error and closed
                // this window; the null check below then skips the batch step.
                var files = UnZip(_filePath, root);
                iMessage = new TrackedMessage("解压完成", MessageType.Info);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
                if (files != null && files.Count > 0)
                {
                    // For every extracted file ending in .bat, the fixed run.bat path is run and
                    // FinishAction is called. Two .bat entries therefore mean two runs and two
                    // callbacks, and none means no callback.
                    foreach (var file in files)
                    {
                        var fileEx = Path.GetExtension(file);
                        if (!string.IsNullOrEmpty(fileExtension) && fileEx.Equals(".bat"))
                        {
                            var cmd = "C:\\MindNet_Installer\\cmd.exe";
                            iMessage = new TrackedMessage(cmd, MessageType.Info);
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
                            ProcessHelp.RunCmd(cmd, "C:\\MindNet_Installer\\run.bat");
                            FinishAction();
                        }
                    }
                }
            }
            else
            {
                iMessage = new TrackedMessage("未找到zip" + _filePath , MessageType.Info);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
                // Starts the package itself as a program with no arguments.
                ProcessHelp.RunExe(_filePath, "");
                FinishAction();
            }
        }

        /// <summary>
        /// 启动安装
        /// </summary>
        private void StartInstallMindNetVersion()
        {
            TrackedMessage iMessage = new TrackedMessage("准备获取后缀名", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
            var fileExtension = Path.GetExtension(_filePath);
            iMessage = new TrackedMessage("获取到后缀名" + fileExtension, MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(iMessage);
            // Quotes the package path so a path containing spaces stays one argument to msiexec.
            // If RunCmd throws, the error is logged and shown, the window closes, and FinishAction
            // is not called.
            try
            {
                var cmd = "msiexec /i \"" + _filePath + "\"";
                ProcessHelp.RunCmd("cmd.exe", cmd);
            }
            catch (Exception ex)
            {
                Logger.LogException("安装失败，安装包异常", ex);
                MessageBox.Show("安装失败，安装包异常");
                this.Close();
                return;
            }
            FinishAction();
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="zipfilepath"></param>
        /// <param name="unzippath"></param>
        /// <returns></returns>
        private List<string> UnZip(string zipfilepath, string unzippath)
        {
            ICSharpCode.SharpZipLib.Zip.ZipInputStream s = null;
            try
            {
                var unzipFiles = new List<string>();
                //Ensure that the last character on the extraction path is the directory separator char. 
                if (!unzippath.EndsWith("\\") || !unzippath.EndsWith(":\\"))
                {
                    unzippath += "\\";
                }
                // rootPath is the normalized extraction root with a trailing separator, and it
                // anchors the containment check for each entry.
                string rootPath = System.IO.Path.GetFullPath(unzippath);
                if (!rootPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    rootPath += System.IO.Path.DirectorySeparatorChar;
                }
                s = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(System.IO.File.OpenRead(zipfilepath));
                ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry;

                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string directoryName = System.IO.Path.GetDirectoryName(unzippath);
                    string fileName = System.IO.Path.GetFileName(theEntry.Name);
                    // create directory 
                    if (!string.IsNullOrEmpty(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    if (fileName != String.Empty)
                    {
                        // Entries with zero compressed size are skipped, so they are neither
                        // created nor returned.
                        if (theEntry.CompressedSize == 0)
                        {
                            continue;
                        }
                        // Resolves the entry name against the root. Any entry whose full path
                        // lands outside rootPath, such as one built with "..\\", is skipped. The
                        // comparison ignores case.
                        string targetPath = System.IO.Path.GetFullPath(unzippath + theEntry.Name);
                        if (!targetPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        directoryName = System.IO.Path.GetDirectoryName(targetPath);
                        System.IO.Directory.CreateDirectory(directoryName);
                        // The path is listed before its bytes are written, so a failure while
                        // writing still leaves it in the list that the catch block discards.
                        unzipFiles.Add(targetPath);
                        System.IO.FileStream streamWriter = System.IO.File.Create(targetPath);

                        int size = 2048;
                        byte[] data = new byte[2048];
                        while (true)
                        {
                            // Read returns bytes of the current entry only and 0 at its end, so
                            // this loop copies exactly one entry in chunks of up to 2048 bytes.
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                streamWriter.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                        streamWriter.Close();
                    }
                }
                s.Close();
                GC.Collect();
                return unzipFiles;
            }
            catch (Exception ex)
            {
                // On any error, the stream is closed, the error is logged and shown, the
                // downloaded package is deleted, the window closes and null is returned. Files
                // already extracted are left in place.
                if (s != null)
                {
                    s.Close();
                }
                Logger.LogException("安装失败，安装包异常", ex);
                MessageBox.Show("安装失败，安装包异常");
                System.IO.File.Delete(zipfilepath);
                this.Close();
                return null;
            }
        }

        #endregion

        #region 页面事件
        private void updateBtn_Click(object sender, RoutedEventArgs e)
        {
            // The flag set at construction decides between the zip or executable route and the
            // msiexec route.
            if(m_isStudentVersion)
            {
                this.StartInstallSchoolVersion();
            }
            else
            {
                this.StartInstallMindNetVersion();
            }
         
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left button is down, so the
                // empty catch swallows it during ordinary mouse movement.
                this.DragMove();
            }
            catch (Exception)
            {
                
            }
        }

        private void ignoreTB_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Stores the offered version through ConfigHelper as one to ignore, then closes
            // without installing.
            ConfigHelper.SetIgnoreVersion(versionCode);
            this.Close();
        }
        #endregion

    }
}

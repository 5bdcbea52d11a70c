using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Configuration;
using System.Reflection;
using Infrastucture;
using Infrastucture.EventNames;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// Checks for a newer installer, downloads it into a per-user Update folder, and later offers
    /// it to the user through the update window. All state is held in static fields, so only one
    /// check or download is tracked at a time, and a later call overwrites the values from an
    /// earlier one.
    /// </summary>
    class VersionUpdateTool
    {
        /// <summary>
        /// Path of the file being downloaded. DownloadFile sets it, and DownloadFileCompleted reads
        /// it to validate, record or delete that file.
        /// </summary>
        private static string savefile = string.Empty;
        /// <summary>
        /// Kept in a static field so the WebClient stays referenced while its asynchronous download
        /// is running.
        /// </summary>
        private static System.Net.WebClient client = null;
        /// <summary>
        /// Delay in milliseconds before CheckVersion tries again after a failure with nothing to
        /// show: 120000 ms is two minutes.
        /// </summary>
        private static int CheckVersionTime = 120000;

        /// <summary>
        /// Version of the package being downloaded. CheckVersion sets it before StartDownload, and
        /// DownloadFileCompleted writes it to the configuration.
        /// </summary>
        private static Version downloadVersion;//下载更新包数据

        /// <summary>
        /// Built by the public CheckVersion. StartDownload and ShowUpdateInformationFromIni do
        /// nothing useful until it points to an existing file, because File.Exists returns false
        /// for a null path.
        /// </summary>
        private static string iniPath;
        private static Action FinishAction;
        /// <summary>
        /// Fixed folder under the roaming AppData directory. Downloaded packages go into its Update
        /// subfolder.
        /// </summary>
        private static readonly string _basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MindNetAPP\\MindNet\\1.0.0.0\\";

        private static bool m_isStudentiVersion = false;

        /// <summary>
        /// Entry point: stores the completion callback and the student flag in static fields, then
        /// runs the real check on the thread pool so the caller is not blocked.
        /// </summary>
        public static void CheckVersion(Action finishAction, bool isStudentVersion)
        {
            FinishAction = finishAction;
            m_isStudentiVersion = isStudentVersion;
            string f = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string iniName = ConfigurationManager.AppSettings["Version"];
            // Plain string concatenation with no separator added, so the Version setting has to
            // supply the leading path separator itself.
            iniPath = f + iniName;
            Task.Run(() =>
             {
                 CheckVersion();
             });
        }


        private static void CheckVersion()
        {
            try
            {
                Business.Enum.UpdateInformation updateInfo = null;
                // The student build reads update information from the configured URL; every other
                // build asks the cloud server helper for the external channel.
                if (m_isStudentiVersion)
                    updateInfo = GetUpdateInfo();
                else
                {
                    Business.ICloud.ServerHelp updateWindowVM = new Business.ICloud.ServerHelp();
                    updateInfo = updateWindowVM.GetUpdateInformation(Business.Enum.DownloadChannel.external);
                }

                if (updateInfo != null)
                {
                    // ToString(3) keeps major.minor.build, for example 2.1.5 from assembly version
                    // 2.1.5.0.
                    string currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                    // If the server gives no edition or no URL, nothing is stored or downloaded,
                    // and no retry is scheduled.
                    if (!string.IsNullOrEmpty(updateInfo.edition) && !string.IsNullOrEmpty(updateInfo.url))
                    {
                        // The server values are saved before any comparison. StartDownload reads
                        // the address back through GetAddress, and the update window reads the
                        // version, content and policy, so this order is required.
                        Business.ConfigHelper.SetCurrentVersion(currentVersion);
                        Business.ConfigHelper.SetNewVersion(updateInfo.edition);
                        Business.ConfigHelper.SetPolicy(updateInfo.force);
                        Business.ConfigHelper.SetAddress(updateInfo.url);
                        Business.ConfigHelper.SetContent(updateInfo.content);
                        Version publishVersion = Version.Parse(updateInfo.edition);     //最新版本号
                        Version localVersion = Version.Parse(currentVersion);           //本地版本号（MindNetAPP.exe） 
                        string downloadVersion = Business.ConfigHelper.GetDownloadVersion();
                        string fileName = Business.ConfigHelper.GetDownloadName();
                        string updFile = GetUpdateFilePath(fileName);                //下载的文件 暂存的位置
                        // A package from an earlier run is still on disk, and its version was
                        // recorded when that download completed.
                        if (!string.IsNullOrEmpty(downloadVersion) && !string.IsNullOrEmpty(updFile) && System.IO.File.Exists(updFile))
                        {
                            Version local = Version.Parse(downloadVersion);             //下载文件的版本号
                            // Downloads again only if the published version is newer than both the
                            // cached package and the installed build. For example, with published
                            // 2.3.0, cached 2.2.0 and installed 2.1.5, a new download starts.
                            if (publishVersion > local && publishVersion > localVersion)
                            {
                                //下载的安装包版本号较新
                                if (publishVersion > local && publishVersion > localVersion)
                                {
                                    VersionUpdateTool.downloadVersion = publishVersion;
                                    TrackedMessage inM = new TrackedMessage("安装包分发服务器上版本最新，需要下载更新包！");
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                                    StartDownload();
                                }
                                else if (local > localVersion)
                                {
                                    //下载下来的更新包更新
                                    TrackedMessage inM = new TrackedMessage("本地更新包版本最新，直接提示用户是否更新！");
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                                    //补充直接提示升级UI
                                    ShowUpdateInformationFromIni();
                                }
                            }
                            else
                            {
                                //最新安装包版本号低直接提示用户升级
                                ShowUpdateInformationFromIni();
                            }
                        }
                        else
                        {
                            // With no cached package, a download starts only when the server
                            // version is newer. Example: published 2.2.0 against installed 2.1.5.
                            if (publishVersion > localVersion)
                            {
                                VersionUpdateTool.downloadVersion = publishVersion;
                                StartDownload();
                            }
                        }
                    }
                }
                else
                {
                    // A null result is turned into an exception so that it takes the same fallback
                    // path as a failed request.
                    throw new Exception();
                }
            }
            catch (Exception )
            {
                TrackedMessage inM = new TrackedMessage("获取安装信息失败，读取本地信息");
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                // Falls back to any cached package. If that shows nothing, the method waits two
                // minutes and calls itself again on the same background thread, so it keeps
                // retrying until something is shown or handled.
                if (!ShowUpdateInformationFromIni())
                {
                    System.Threading.Thread.Sleep(CheckVersionTime);
                    CheckVersion();
                }
                else return;
            }
        }


        /// <summary>
        /// Returns true when the cached package has been handled: it matches an ignored version, an
        /// update is already flagged, or the window was shown. Returns false when there is no
        /// config file, no cached package, or the package is not newer than the installed build.
        /// </summary>
        private static bool ShowUpdateInformationFromIni()
        {
            Version localVersion = Version.Parse(Assembly.GetExecutingAssembly().GetName().Version.ToString(3));

            if (System.IO.File.Exists(iniPath))
            {
                TrackedMessage inM = new TrackedMessage("获取到本地信息文件，正在解析");
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                string downloadVersion = Business.ConfigHelper.GetDownloadVersion();
                string fileName = Business.ConfigHelper.GetDownloadName();
                string updFile = GetUpdateFilePath(fileName);
                // Needs both a recorded download version and the package file itself.
                // Version.Parse throws on a malformed stored version, and that exception passes to
                // the caller.
                if (!string.IsNullOrEmpty(downloadVersion) && System.IO.File.Exists(updFile))
                {
                    Version downloadVer = Version.Parse(downloadVersion);            //下载文件的版本号
                    inM = new TrackedMessage("正在比较更新包版本与当前版本...");
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                    //补充忽略版本
                    string ignoreVersion = Business.ConfigHelper.GetIgnoreVersion();
                    if (!string.IsNullOrEmpty(ignoreVersion))
                    {
                        Version ignVer = Version.Parse(ignoreVersion);
                        // A package that is not newer than the ignored version is skipped
                        // silently. For example, with ignored 2.2.0 and downloaded 2.2.0, the
                        // method returns true and no window appears.
                        if (ignVer != null && ignVer >= downloadVer)
                        {
                            return true;
                        }
                    }
                    if (downloadVer > localVersion)
                    {
                        Business.JsonData.UpdateContent content = new Business.JsonData.UpdateContent();
                        content.version_code = Business.ConfigHelper.GetNewVersion();
                        content.download_url = Business.ConfigHelper.GetAddress();
                        content.filePath = updFile;
                        // Stored update notes are split on '^', so "Fix A^Fix B" becomes two log
                        // lines.
                        content.update_logs = Business.ConfigHelper.GetContent().Split('^').ToList();
                        // The stored force policy is converted to a short number for the window.
                        content.update_policy = System.Convert.ToInt16(Business.ConfigHelper.GetPolicy());
                        string strIsUpdate = Business.ConfigHelper.GetIsUpdate();
                        // When the IsUpdate setting is exactly "true", no window is shown again,
                        // but the result still counts as handled.
                        if (strIsUpdate == "true")
                        {
                            return true;
                        }
                        else
                        {
                            // The window receives the content under the key "windows".
                            Dictionary<string, Business.JsonData.UpdateContent> dictionary = new Dictionary<string, Business.JsonData.UpdateContent>();
                            dictionary.Add("windows", content);
                            inM = new TrackedMessage("更新版本比当前版本新，提醒用户更新");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                            inM = new TrackedMessage("弹出版本更新窗口！");
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                            // This method runs on background threads (the check task or the
                            // download callback), so the window must be created on the UI thread.
                            // Invoke waits until the modal dialog is closed.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Brings the first main window to the front so the modal dialog
                                // appears above it.
                                if (Application.Current.Windows != null && Application.Current.Windows.Count > 0)
                                {
                                    foreach (var item in Application.Current.Windows)
                                    {
                                        if (item is MindNetForWPF.MainWindow window)
                                        {
                                            window.Activate();
                                            break;
                                        }
                                    }
                                }
                                View.Updater.UpdateWindow updateWindow = new View.Updater.UpdateWindow(dictionary, FinishAction, m_isStudentiVersion);
                                updateWindow.ShowDialog();
                            });
                            return true;
                        }
                    }
                }
            }
            TrackedMessage inM1 = new TrackedMessage("不用更新");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM1);
            return false;
        }

        /// <summary>
        /// 下载刚刚检测到的最新文件
        /// </summary>
        public static void StartDownload()
        {
            // Public, but it relies on iniPath from the public CheckVersion and on the address
            // saved there. The downloadVersion field should also be set before calling it, because
            // the completion handler records that value.
            TrackedMessage inM = new TrackedMessage("准备开始下载更新包！");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);

            if (System.IO.File.Exists(iniPath))
            {
                string address = Business.ConfigHelper.GetAddress();
                inM = new TrackedMessage("更新包下载地址" + address);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                if (!string.IsNullOrEmpty(address))
                {
                    // The local file name is the last segment of the download URL. For example, a
                    // URL ending in Setup.exe is saved as Update\Setup.exe under the base folder.
                    string updFile = GetUpdateFilePath(address);
                    if (!string.IsNullOrEmpty(updFile))
                    {
                        // If a file with that name already exists, the whole Update folder is
                        // emptied, not only that file. Errors while cleaning are ignored and the
                        // download still starts.
                        if (System.IO.File.Exists(updFile))
                        {
                            try
                            {
                                string dir = System.IO.Path.GetDirectoryName(updFile);
                                CleanFolder(dir);
                            }
                            catch (Exception ) { }
                        }
                        // Asynchronous; the result arrives in DownloadFileCompleted.
                        DownloadFile(address, updFile, new System.ComponentModel.AsyncCompletedEventHandler(DownloadFileCompleted));
                    }
                }
            }
        }

        private static void DownloadFile(string url, string saveFile, System.ComponentModel.AsyncCompletedEventHandler downloadFileCompleted)
        {
            TrackedMessage inM = new TrackedMessage("开始下载更新包！");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
            client = new System.Net.WebClient();
            // With Proxy set to null, WebClient skips proxy detection and connects directly.
            client.Proxy = null;       //下载大文件 移除代理 提高下载速度
            if (downloadFileCompleted != null)
            {
                client.DownloadFileCompleted += downloadFileCompleted;   ////下载完成后 回调
            }
            client.DownloadFileAsync(new Uri(url), saveFile);
            // Recorded for the completion handler, which has no other way to learn the target
            // path.
            savefile = saveFile;
        }

        private static void DownloadFileCompleted(Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download removes the partial file, and the download version is
            // not recorded.
            if (e.Error != null || e.Cancelled)
            {
                try { System.IO.File.Delete(savefile); } catch { }
                return;
            }
            TrackedMessage inM = new TrackedMessage("更新包下载完成! 保存路径为：" + savefile);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
            if (System.IO.File.Exists(savefile))
            {
                try
                {
                    System.IO.FileStream fstream = System.IO.File.Open(savefile, System.IO.FileMode.Open);
                    // Files smaller than 1000 bytes are treated as invalid downloads and deleted,
                    // so they are never offered as packages.
                    if (fstream.Length < 1000)
                    {
                        fstream.Close();
                        System.IO.File.Delete(savefile);
                        return;
                    }
                    fstream.Close();
                }
                catch { }
                // This is reached even if opening the file threw, because that exception is
                // swallowed. Recording the version and file name is what lets later checks find
                // the cached package.
                Business.ConfigHelper.SetDownloadVersion(downloadVersion.ToString());
                Business.ConfigHelper.SetDownloadName(System.IO.Path.GetFileName(savefile));
                inM = new TrackedMessage("开始处理更新包..");
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                // Only the student build offers the package right away. Other builds wait for the
                // next CheckVersion run to find it on disk.
                if (m_isStudentiVersion)
                    ShowUpdateInformationFromIni();
            }
        }

        /// <summary>
        /// Creates the base and Update folders as a side effect, even when the argument is empty.
        /// In that case it returns null.
        /// </summary>
        private static string GetUpdateFilePath(string filePath)
        {
            if (!System.IO.Directory.Exists(_basePath))
            {
                System.IO.Directory.CreateDirectory(_basePath);
            }
            string updateDirPath = System.IO.Path.Combine(_basePath, "Update");
            if (!System.IO.Directory.Exists(updateDirPath))
            {
                System.IO.Directory.CreateDirectory(updateDirPath);
            }
            if (!string.IsNullOrEmpty(filePath))
            {
                // GetFileName also works on URLs, because '/' is accepted as a separator on
                // Windows.
                string name = System.IO.Path.GetFileName(filePath);
                string path = System.IO.Path.Combine(updateDirPath, name);
                return path;
            }
            return null;
        }

        /// <summary>
        /// 获取更新信息
        /// </summary>
        /// <returns></returns>
        private static Business.Enum.UpdateInformation GetUpdateInfo()
        {
            try
            {
                Business.Enum.UpdateInformation upInfo = null;
                // The update information URL comes from the UpdateConfigUrl app setting.
                string msg = ConfigurationManager.AppSettings["UpdateConfigUrl"];
                TrackedMessage inM = new TrackedMessage($"开始从安装包分发主机{msg}获取更新信息...");
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                System.Net.WebClient webClient = new System.Net.WebClient();
                byte[] buff = webClient.DownloadData(msg);
                // Uses the static Encoding.Default, reached through the UTF8Encoding type name.
                string downloadMsg = System.Text.UTF8Encoding.Default.GetString(buff);
                inM = new TrackedMessage("已成功从安装包分发主机获取更新信息，正在解析..");
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                upInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<Business.Enum.UpdateInformation>(downloadMsg);
                inM = new TrackedMessage($"版本更新信息解析完成！解析结果:{upInfo}");
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                return upInfo;
            }
            catch (Exception e)
            {
                TrackedMessage inM = new TrackedMessage("版本更新信息获取失败！", MessageType.Exception, e,false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(inM);
                // Any network or parse failure returns null, which makes CheckVersion fall back to
                // cached data and possibly retry.
                return null;
            }
        }

        /// <summary>
        /// Deletes the contents of dir recursively but keeps dir itself. A failure on one entry is
        /// swallowed, and the loop moves on to the next entry.
        /// </summary>
        private static void CleanFolder(string dir)
        {
            foreach (string file in System.IO.Directory.GetFileSystemEntries(dir))
            {
                if (System.IO.File.Exists(file))
                {
                    try
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(file);
                        // The flags enum prints "ReadOnly" when that flag is set. Setting the
                        // attributes to Normal clears it, and every other attribute too, so the
                        // delete can succeed.
                        if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                            fi.Attributes = System.IO.FileAttributes.Normal;
                        System.IO.File.Delete(file);
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(file);
                        // A subfolder is entered only when it directly holds files.
                        // Directory.Delete is not recursive, so it fails on any folder that still
                        // has entries, and that failure is ignored.
                        if (d.GetFiles().Length != 0)
                        {
                            CleanFolder(d.FullName);
                        }

                        System.IO.Directory.Delete(file);
                    }
                    catch { }
                }
            }
        }
    }

    public class MindNetUtil
    {
        public enum AppType
        {
            Student,
            External,
            Internal,
            Knowledge
        }
        /// <summary>
        /// True only when called on the thread of the WPF application's dispatcher, which is
        /// usually the UI thread.
        /// </summary>
        public static bool IsMainThread()
        {
            int currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            int mainThreadId = System.Windows.Application.Current.Dispatcher.Thread.ManagedThreadId;

            return currentThreadId == mainThreadId;
        }

        /// <summary>
        /// The click handler is attached only when one is given, so passing null gives an item with
        /// no handler.
        /// </summary>
        public static MenuItem CreateMenuItem(string name, RoutedEventHandler e)
        {
            MenuItem item = new MenuItem();
            item.Header = name;
            item.Style = null;
            if (e != null)
            {
                item.Click += e;
            }
            return item;
        }

        /// <summary>
        /// app type
        /// </summary>
        /// <returns></returns>
        public static AppType CurrentAppType()
        {
            // Convert.ToInt32 returns 0 for a missing setting, so an absent AppType means Student.
            // Any other number maps to External, and a non-numeric value throws. This method never
            // returns Internal or Knowledge.
            int type = System.Convert.ToInt32(ConfigurationManager.AppSettings["AppType"]);
            if (type == 0) return AppType.Student;
            else return AppType.External;
        }

    }

}

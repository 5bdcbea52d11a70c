/*
 * Keeps one in-progress sync record in memory, fills it from the sync process through the Update
 * and Record methods, and writes it as JSON to a per-account folder split into AutoSync and
 * ManualSync when SaveSyncRecord2Disk is called. Every save attempt, and every skipped empty
 * successful run, resets the in-progress record, so a sync fills it and then saves it once. Saved
 * records are pruned by creation time before each write. They are read back newest first, at most
 * 20, on a background task that hands a copy of the list to a callback. SyncRecordModel carries
 * the record data and adds a success flag and formatted text for display.
 */
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Infrastucture;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MindNetForWPF.Data.SyncVisualization
{
    public class SyncRecordMg
    {
        /// <summary>
        /// Roaming application-data folder shared by all accounts; GetRootPath appends the account
        /// name and a SyncRecords subfolder.
        /// </summary>
        private static readonly string _basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)
     + @"\MindNetAPP\MindNet\1.0.0.0\";

        /// <summary>
        /// Created lazily by GetInstance; the private constructor forces all callers through it.
        /// </summary>
        private static SyncRecordMg sharedMg;

        /// <summary>
        /// Results of the last LoadLocalSyncRecords pass; callers receive copies, never this list
        /// itself.
        /// </summary>
        private List<SyncRecordModel> SyncRecordModels = new List<SyncRecordModel>();

        /// <summary>
        /// The record being filled for the current sync; SaveSyncRecord2Disk replaces it with a
        /// fresh one after a save attempt or a discarded run.
        /// </summary>
        private SyncRecordModel _syncRecordModel = new SyncRecordModel();

        public delegate void LocalSyncRecordLoadCallback(List<SyncRecordModel> syncRecords);

        /// <summary>
        /// Recreates the record if the field is null, so callers can always add to its lists.
        /// </summary>
        public SyncRecordModel CurrentSynceRecord
        {
            get
            {
                if (_syncRecordModel == null)
                {
                    _syncRecordModel = new SyncRecordModel();
                }
                return _syncRecordModel;
            }
        }

        public static SyncRecordMg GetInstance()
        {
            if (sharedMg == null)
            {
                sharedMg = new SyncRecordMg();
            }
            return sharedMg;
        }

        private SyncRecordMg()
        {
        }

        /// <summary>
        /// Keeps the chosen folder near 50 files by deleting the oldest ones, at most 10 per call.
        /// Files are sorted newest first, so the last entry is the oldest, and deletion continues
        /// while 50 or more remain. For example, 55 files drop to 49 after 6 deletions, while 65
        /// files stop at 55 because of the 10-deletion cap.
        /// </summary>
        private void CheckAndClearLocalSyncRecords(bool isAutoSync = true)
        {
            try
            {
                string path = GetRecordRootPath(isAutoSync);
                DirectoryInfo folder = new DirectoryInfo(path);
                if (folder == null)
                {
                    return;
                }
                FileInfo[] files = folder.GetFiles();
                List<FileInfo> fileinfos = new List<FileInfo>(files);
                fileinfos = fileinfos.OrderByDescending((FileInfo p) => p.CreationTime).ToList();
                int deletedNum = 0;
                if (fileinfos.Count >= 50)
                {
                    while (fileinfos.Count >= 50 && deletedNum < 10)
                    {
                        deletedNum++;
                        FileInfo fileInfo = fileinfos.LastOrDefault();
                        if (fileInfo != null)
                        {
                            fileInfo.Delete();
                        }
                        fileinfos.RemoveAt(fileinfos.Count - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("删除本地同步记录时出错！", ex);
            }
        }

        /// <summary>
        /// Reads the newest records from the auto or manual folder on a thread-pool task, so the
        /// callback runs off the calling thread. Files that fail to parse are skipped but still use
        /// up one of the 20 slots, because the limit counts files, not records.
        /// </summary>
        public void LoadLocalSyncRecords(LocalSyncRecordLoadCallback callback, bool isAutoSync = true)
        {
            try
            {
                Task.Run(delegate
                {
                    // The shared list is cleared and rebuilt on each call; the callback gets a new
                    // list, so a later load does not alter the one it already holds.
                    SyncRecordModels.Clear();
                    string path = GetRecordRootPath(isAutoSync);
                    DirectoryInfo folder = new DirectoryInfo(path);
                    if (folder != null)
                    {
                        FileInfo[] files = folder.GetFiles();
                        List<FileInfo> fileinfos = new List<FileInfo>(files);
                        fileinfos = fileinfos.OrderByDescending((FileInfo p) => p.CreationTime).ToList();
                        for (int i = 0; i < fileinfos.Count() && i < 20; i++)
                        {
                            FileInfo fileInfo = fileinfos[i];
                            SyncRecordModel syncRecordModel = LoadLocalSyncRecordFileInfo(fileInfo);
                            if (syncRecordModel != null)
                            {
                                SyncRecordModels.Add(syncRecordModel);
                            }
                        }
                        callback?.Invoke(new List<SyncRecordModel>(SyncRecordModels));
                    }
                });
            }
            catch
            {
                callback?.Invoke(new List<SyncRecordModel>());
            }
        }

        /// <summary>
        /// Returns null for an empty file, a JSON body that deserializes to null, or any read or
        /// parse exception, so one bad file does not stop the load loop.
        /// </summary>
        private SyncRecordModel LoadLocalSyncRecordFileInfo(FileInfo fileInfo)
        {
            try
            {
                string jsonStr = string.Empty;
                SyncRecordModel model = null;
                using (StreamReader reader = fileInfo.OpenText())
                {
                    jsonStr = reader.ReadToEnd();
                    if (!string.IsNullOrEmpty(jsonStr))
                    {
                        SyncRecordExportModel _syncRecordExportModel = JsonConvert.DeserializeObject<SyncRecordExportModel>(jsonStr);
                        if (_syncRecordExportModel != null)
                        {
                            model = _syncRecordExportModel.ToModel();
                        }
                    }
                }
                return model;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the locally modified list with clones of the given maps; null leaves the list
        /// untouched, while an empty list clears it.
        /// </summary>
        public void UpdateLocalModifyFiles(List<MapModel> mapModels)
        {
            if (mapModels != null)
            {
                CurrentSynceRecord.LocalModifiedFiles.Clear();
                foreach (MapModel item in mapModels)
                {
                    CurrentSynceRecord.LocalModifiedFiles.Add(MapModelClone.CloneMapModel(item));
                }
            }
        }

        /// <summary>
        /// Same as UpdateLocalModifyFiles but for the cloud download list.
        /// </summary>
        public void UpdateCloudModifyFiles(List<MapModel> mapModels)
        {
            if (mapModels != null)
            {
                CurrentSynceRecord.CloudDownloadFiles.Clear();
                foreach (MapModel item in mapModels)
                {
                    CurrentSynceRecord.CloudDownloadFiles.Add(MapModelClone.CloneMapModel(item));
                }
            }
        }

        /// <summary>
        /// Clones the root file model of each workspace, skipping workspaces without one, and
        /// replaces the list picked by type; a null or empty input clears that list.
        /// </summary>
        public void RecordWorkspaces(List<WorkSpaceModel> workSpaceModels, WorkspaceListRecordType type)
        {
            List<MapModel> mapModels = new List<MapModel>();
            if (workSpaceModels != null && workSpaceModels.Count > 0)
            {
                workSpaceModels.ForEach(delegate (WorkSpaceModel obj)
                {
                    if (obj.rootFileModel != null)
                    {
                        MapModel mapModel = MapModelClone.CloneMapModel(obj.rootFileModel);
                        mapModels.Add(mapModel);
                    }
                });
            }
            // Any other enum value leaves all lists unchanged.
            switch (type)
            {
                case WorkspaceListRecordType.Local:
                    CurrentSynceRecord.LocalFiles.Clear();
                    CurrentSynceRecord.LocalFiles.AddRange(mapModels);
                    break;
                case WorkspaceListRecordType.Cloud:
                    CurrentSynceRecord.CloudFiles.Clear();
                    CurrentSynceRecord.CloudFiles.AddRange(mapModels);
                    break;
                case WorkspaceListRecordType.Synced:
                    CurrentSynceRecord.SyncedFiles.Clear();
                    CurrentSynceRecord.SyncedFiles.AddRange(mapModels);
                    break;
            }
        }

        /// <summary>
        /// Empties the in-memory list at once, then deletes the whole account folder, AutoSync and
        /// ManualSync alike, on a background task. With no logged-in account GetRootPath is empty
        /// and Directory.Exists returns false, so nothing is deleted.
        /// </summary>
        public void ClearAllSyncRecordsFromDisk()
        {
            try
            {
                SyncRecordModels.Clear();
                Task.Run(delegate
                {
                    string path = GetRootPath();
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, recursive: true);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.LogException("清空同步记录时出错！", ex);
            }
        }

        /// <summary>
        /// Writes the current record only once both start and finished times are set; if either is
        /// missing the method returns before the reset at the end, so the record keeps its data.
        /// </summary>
        public void SaveSyncRecord2Disk(bool isAutoSync = true)
        {
            try
            {
                if (string.IsNullOrEmpty(CurrentSynceRecord.SyncStartTime)
                    || string.IsNullOrEmpty(CurrentSynceRecord.SyncFinishedTime))
                {
                    return;
                }
                // A successful run with no locally modified and no cloud-downloaded files is
                // discarded instead of saved. If either list is null the comparison with 0 is
                // false, so the record is written.
                if (CurrentSynceRecord.SyncFinishedCode == 200 && CurrentSynceRecord.LocalModifiedFiles?.Count == 0 && CurrentSynceRecord.CloudDownloadFiles?.Count == 0)
                {
                    _syncRecordModel = new SyncRecordModel();
                    return;
                }
                SyncRecordExportModel _syncRecordExportModel = CurrentSynceRecord.ToExportEntity();
                string jsonStr = JsonConvert.SerializeObject(_syncRecordExportModel);
                string recordFilePath = GetRecordSavePath(isAutoSync);
                if (!string.IsNullOrEmpty(recordFilePath))
                {
                    // Pruning runs before the write, so the new file is not counted and cannot be
                    // removed by it.
                    CheckAndClearLocalSyncRecords(isAutoSync);
                    File.WriteAllText(recordFilePath, jsonStr);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("保存同步记录至本地时出错！", ex);
            }
            // Reached after a write or a caught exception, so even a failed save leaves an empty
            // record for the next sync.
            _syncRecordModel = new SyncRecordModel();
        }

        /// <summary>
        /// Names the file after SyncStartTime as 17 digits down to milliseconds plus .txt, falling
        /// back to the current time if the start time does not parse. Two saves with the same start
        /// time get the same name, and File.WriteAllText replaces the earlier file. Returns an
        /// empty string when there is no account folder.
        /// </summary>
        public string GetRecordSavePath(bool isAutoSync = true)
        {
            string result = string.Empty;
            string syncRecordPath = GetRecordRootPath(isAutoSync);
            if (string.IsNullOrEmpty(syncRecordPath))
            {
                return result;
            }
            string time = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            DateTime dt;
            bool isSuccess2 = DateTime.TryParse(CurrentSynceRecord.SyncStartTime, out dt);
            if (isSuccess2)
            {
                time = dt.ToString("yyyyMMddHHmmssfff");
            }
            time += ".txt";
            return syncRecordPath + "\\" + time;
        }

        /// <summary>
        /// Returns null with no account; otherwise appends AutoSync or ManualSync and creates that
        /// folder, so loading records also creates it.
        /// </summary>
        public string GetRecordRootPath(bool isAutoSync = true)
        {
            string syncRecordPath = GetRootPath();
            if (string.IsNullOrEmpty(syncRecordPath))
            {
                return null;
            }
            if (isAutoSync)
            {
                syncRecordPath += "\\AutoSync";
            }
            else
            {
                syncRecordPath += "\\ManualSync";
            }
            if (!Directory.Exists(syncRecordPath))
            {
                Directory.CreateDirectory(syncRecordPath);
            }
            return syncRecordPath;
        }

        /// <summary>
        /// Returns an empty string when UserAccount.Account is empty, which GetRecordRootPath turns
        /// into null and GetRecordSavePath into an empty path.
        /// </summary>
        public string GetRootPath()
        {
            string result = string.Empty;
            string ecount = UserAccount.Account;
            if (string.IsNullOrEmpty(ecount))
            {
                return result;
            }
            return _basePath + ecount + "\\SyncRecords";
        }
    }

    /// <summary>
    /// One sync run: timestamps kept as strings, a result code, and the file lists filled by
    /// SyncRecordMg, plus display text built from them.
    /// </summary>
    public class SyncRecordModel
    {
        public string SyncStartTime { get; set; }

        public string SyncFileCompareFinishedTime { get; set; }

        public string SyncFileUploadStartTime { get; set; }

        public string SyncFinishedTime { get; set; }

        /// <summary>
        /// Only code 200 counts as success.
        /// </summary>
        public bool SyncStatus
        {
            get
            {
                if (SyncFinishedCode == 200)
                {
                    return true;
                }
                return false;
            }
        }

        public int SyncFinishedCode { get; set; }

        public List<MapModel> LocalFiles { get; set; }

        public List<MapModel> CloudFiles { get; set; }

        public List<MapModel> LocalModifiedFiles { get; set; } = new List<MapModel>();


        public List<MapModel> CloudDownloadFiles { get; set; } = new List<MapModel>();


        public List<MapModel> SyncedFiles { get; set; }

        /// <summary>
        /// Start time reformatted as date and time to the second when it parses, otherwise returned
        /// as stored.
        /// </summary>
        public string Name
        {
            get
            {
                string time = SyncStartTime;
                DateTime dt;
                bool isSuccess = DateTime.TryParse(SyncStartTime, out dt);
                if (isSuccess)
                {
                    time = dt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                return time;
            }
        }

        public string SyncedResultDescription
        {
            get
            {
                string result = "同步成功!";
                // Code 0 matches no message and keeps the initial success text; codes not listed
                // show the unknown text.
                switch (SyncFinishedCode)
                {
                    case 0:
                        break;
                    case 200:
                        result = "同步成功！";
                        break;
                    case 201:
                        result = "当前不可进行同步操作！";
                        break;
                    case 202:
                        result = "用户已退出登录！";
                        break;
                    case 203:
                        result = "用户Token已失效！";
                        break;
                    case 301:
                        result = "云端文件列表请求失败！";
                        break;
                    case 302:
                        result = "云端删除项目列表请求失败！";
                        break;
                    case 303:
                        result = "本地文件为空！";
                        break;
                    case 304:
                        result = "云端文件为空！";
                        break;
                    case 305:
                        result = "同步后文件列表关系重组失败！";
                        break;
                    case 401:
                        result = "同步过程中发生异常！";
                        break;
                    case 402:
                        result = "保存同步数据至本地时出错！";
                        break;
                    case 403:
                        result = "同步出错！";
                        break;
                    case 404:
                        result = "网络连接出错！";
                        break;
                    case 500:
                        result = "网络请求超时！";
                        break;
                    case 502:
                        result = "用户取消同步操作！";
                        break;
                    default:
                        result = "未知";
                        break;
                }
                return "同步结果： " + result;
            }
        }

        /// <summary>
        /// Each of these description properties shows a placeholder instead of a blank when its
        /// timestamp is empty.
        /// </summary>
        public string SynceStartTimeDesc
        {
            get
            {
                string result = string.IsNullOrEmpty(SyncStartTime) ? "无" : SyncStartTime;
                return "同步开始时间： " + result;
            }
        }

        public string SyncFileCompareFinishedTimeDesc
        {
            get
            {
                string result = string.IsNullOrEmpty(SyncFileCompareFinishedTime) ? "无" : SyncFileCompareFinishedTime;
                return "文件比对完成时间： " + result;
            }
        }

        public string SyncFileUploadStartTimeDesc
        {
            get
            {
                string result = string.IsNullOrEmpty(SyncFileUploadStartTime) ? "无" : SyncFileUploadStartTime;
                return "文件上传开始时间： " + result;
            }
        }

        public string SyncFinishedTimeDesc
        {
            get
            {
                string result = string.IsNullOrEmpty(SyncFinishedTime) ? "无" : SyncFinishedTime;
                return "同步结束时间： " + result;
            }
        }

        /// <summary>
        /// Creates all five lists, replacing the two made by the property initializers, so no list
        /// is null on a new record.
        /// </summary>
        public SyncRecordModel()
        {
            CloudFiles = new List<MapModel>();
            LocalFiles = new List<MapModel>();
            CloudDownloadFiles = new List<MapModel>();
            LocalModifiedFiles = new List<MapModel>();
            SyncedFiles = new List<MapModel>();
        }

        public string RecordLocalPath { get; set; }
    }
}

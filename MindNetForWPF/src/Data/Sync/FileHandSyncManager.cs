/*
 * Runs manual, per-workspace synchronisation between the local SQLite store and the cloud, for
 * both download and upload, on background tasks. Each entry point first calls GetNeedModels, which
 * fetches the cloud file list, reloads local workspaces and fills a SyncCompareResultModel. The
 * caller then branches on the request state and on that result, and may ask the user through a
 * dialog on the UI thread. Map content is always requested with RequestCloudMapData before
 * SaveCloudData2Local runs. Uploads follow saves, and after each upload the returned email and
 * upload time are checked; some branches roll back the local repositories when that check fails.
 * Results go back through the FileSyncCallback, and SyncFiles also clears the shared IsAutoSyncing
 * flag when it runs as an automatic sync.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using DAL;
using Infrastucture;
using MindNetCommon;
using Microsoft.Practices.Prism.Events;
using MindNetForWPF.View.TipWindow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Common;
using MindNetForWPF.Data.Sync;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// Singleton manager. InitSyncTime, RequestCloudFileList, SaveCloudData2Local,
    /// UploadLocalData2Cloud, GetRenderingWorkspaces, FileSyncStartTime and IsAutoSyncing are not
    /// declared in this class, so they come from SyncBaseManager.
    /// </summary>
    public class FileHandSyncManager : SyncBaseManager
    {

        /// <summary>
        /// The one shared instance, created by GetInstance on its first call.
        /// </summary>
        private static FileHandSyncManager _instance;

        /// <summary>
        /// Private, so GetInstance is the only way to obtain a manager.
        /// </summary>
        private FileHandSyncManager() { }

        /// <summary>
        /// Creates the instance on the first call; every later call returns that same object.
        /// </summary>
        public static FileHandSyncManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new FileHandSyncManager();
            }
            return _instance;
        }

        #region 下载最新
        //手动下载文件
        public void DownLoadSingleFile(FileSyncCallback callback, MapModel downloadModel)
        {
            // A null model ends the call silently and the callback is never invoked, so callers
            // get no status for it.
            if (downloadModel == null)
            {
                return;
            }
            // Sync timing is reset on the calling thread before the background work starts.
            InitSyncTime();
            // All further work, including every callback, runs off the calling thread unless it is
            // dispatched explicitly, as the dialog below is.
            Task.Run(() =>
            {
                try
                {
                    MapModel targetMapModel = downloadModel;

                    List<WorkSpaceModel> localWorkspaces;
                    List<MapModel> needDownloadMaps;
                    SyncCompareResultModel compareResultModel;
                    WorkSpaceModel localWorkSpace = null;
                    WorkSpaceModel cloudWorkspace = null;
                    DataRequestResult dataRequestResult;
                    // Fills the local list, the maps to fetch, the compare result and both
                    // workspace refs for the workspace that owns downloadModel. The refs start as
                    // null and stay null if GetNeedModels returns early.
                    GetNeedModels(UpDownLoadType.ManualDownload, out localWorkspaces, out needDownloadMaps, out compareResultModel, downloadModel: downloadModel, localWorkSpace: ref localWorkSpace, cloudWorkspace: ref cloudWorkspace, dataRequestResult: out dataRequestResult);
                    string state = dataRequestResult.State;
                    // "200" is the only state treated as success. Any other state ends the
                    // download before the compare result is read.
                    if (!state.Equals("200"))
                    {
                        // These three states mean the login is no longer valid. This is the only
                        // callback here that passes true in the fourth argument.
                        if (state.Equals("204") || state.Equals("205") || state.Equals("206"))
                        {
                            callback?.Invoke(TaskStatusCode.InvalidToken, null, null, true, "登录信息已失效，请重新登录！");
                        }
                        else
                        {
                            callback?.Invoke(TaskStatusCode.FailRequestData, null, null, false, "获取云端数据失败，请稍后再试！");
                        }
                        return;
                    }
                    // Null here means the fetch succeeded but no cloud workspace has the
                    // identifier of downloadModel's workspace.
                    if (cloudWorkspace == null)
                    {
                        callback(TaskStatusCode.NoCloudData, null, null, false, "云端项目已在其他平台删除！");
                        return;
                    }
                    //若是存在一个Map是其他Workspace的上一个版本
                    if (cloudWorkspace.rootFileModel.ConflictOriginalFile != null)
                    {
                        var conflictOriginalFileId = cloudWorkspace.rootFileModel.ConflictOriginalFile.Identifier;
                        var conflictOriginalSpace = GetRenderingWorkspaces().FirstOrDefault(p => conflictOriginalFileId.Equals(p.rootFileIdentifier));
                        if (conflictOriginalSpace == null)
                        {
                            cloudWorkspace.rootFileModel.ConflictOriginalFile = null;
                        }
                    }

                    // Despite its name, the flag ends up false exactly when the local side has no
                    // pending uploads and no conflicts. Example: NeedUploadMaps 0 and ConflictMaps
                    // 0 gives false; one pending upload leaves it true.
                    bool noNeedSaveData = true;
                    if (compareResultModel.NeedUploadMaps.Count == 0 && compareResultModel.ConflictMaps.Count == 0)
                    {
                        noNeedSaveData = false;
                    }
                    // The local copy is clean and nothing differs in the cloud, so the download
                    // reports success without fetching anything.
                    if (!noNeedSaveData && needDownloadMaps.Count == 0)
                    {
                        callback?.Invoke(TaskStatusCode.Success, null, null, false, "下载成功！");
                        return;
                    }
                    else if (!noNeedSaveData && needDownloadMaps.Count > 0)
                    {
                        // Runs after the map content arrives. It removes duplicates from the
                        // result, saves it, and only after a successful save rebuilds the local
                        // workspace list from the cloud changes for the callback.
                        Action downloadAction = () =>
                        {
                            compareResultModel.Disctinct();
                            List<WorkSpaceModel> cloudWorkspaces = new List<WorkSpaceModel>();
                            cloudWorkspaces.Add(cloudWorkspace);

                            SaveCloudData2Local(compareResultModel, statusCode =>
                            {
                                if (statusCode == TaskStatusCode.Success)
                                {
                                    localWorkspaces = getNewLocalWorkspaceByCloudChangeMaps(localWorkspaces, cloudWorkspaces, compareResultModel, false);
                                    callback?.Invoke(statusCode, localWorkspaces, compareResultModel.NeedSaveMaps, false, "下载成功！");
                                }
                                else
                                {
                                    callback?.Invoke(statusCode, null, null, false, "下载失败！");
                                }
                            });
                        };
                        // Map content is fetched first; the save runs only when the request
                        // succeeds, and a failed request reports FailRequestData.
                        CloudDataTransMg.GetInstance().RequestCloudMapData(needDownloadMaps,
                             (success, dataRequestResult1) =>
                             {
                                 if (success)
                                 {
                                     string email = dataRequestResult1.UserEmail;
                                     downloadAction.Invoke();
                                 }
                                 else
                                 {
                                     callback?.Invoke(TaskStatusCode.FailRequestData, null, null, false, "下载失败！");
                                 }
                             });
                    }
                    else
                    {
                        // The local copy has uploads or conflicts pending. The dialog is shown on
                        // the UI thread, and Dispatcher.Invoke blocks this background task until
                        // the user answers.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBoxResult messageBoxResult = MessageBoxUtil.ShowMutiChoose(
                         "本地文件已有新的改动，是否继续下载云端文件？",
                         "选择下载，云端文件会覆盖本地项目，本地文件将移入回收站；\r\n选择上传，本地修改内容将会上传，若存在冲突，将保留两个版本",
                         "取消", "上传本地修改", "继续下载");
                            // Yes takes the download path: the whole cloud workspace replaces the
                            // local one.
                            if (messageBoxResult == MessageBoxResult.Yes)
                            {
                                // The fetch list becomes every map of the cloud workspace, not
                                // just the changed ones.
                                needDownloadMaps.Clear();
                                var downMaps = cloudWorkspace.GetAllMaps();
                                needDownloadMaps.AddRange(downMaps);
                                // A cloud workspace with no maps ends the operation here, before
                                // anything is deleted locally.
                                if (needDownloadMaps.Count == 0)
                                {
                                    callback?.Invoke(TaskStatusCode.NoCloudData, null, null, false, "云端项目为空！");
                                    return;
                                }
                                // The compare result is rewritten so the save stores exactly the
                                // cloud workspace and its maps, and nothing is uploaded or written
                                // to the recycle store.
                                compareResultModel.NeedSaveWorkspaces.Clear();
                                compareResultModel.NeedSaveWorkspaces.Add(cloudWorkspace);
                                compareResultModel.NeedSaveMaps.Clear();
                                compareResultModel.NeedSaveMaps.AddRange(needDownloadMaps);
                                compareResultModel.NeedUploadMaps.Clear();
                                compareResultModel.NeedUploadWorkspaces.Clear();
                                compareResultModel.NeedSaveRecycleMaps.Clear();

                                List<WorkSpaceModel> cloudWorkspaces = new List<WorkSpaceModel>();
                                cloudWorkspaces.Add(cloudWorkspace);
                                Action downloadAction = () =>
                                {
                                    // Unlike the first download path, the local list is rebuilt
                                    // before the save, and the callback receives every downloaded
                                    // map.
                                    localWorkspaces = getNewLocalWorkspaceByCloudChangeMaps(localWorkspaces, cloudWorkspaces, compareResultModel, false, false);
                                    SaveCloudData2Local(compareResultModel, statusCode =>
                                    {
                                        if (statusCode == TaskStatusCode.Success)
                                        {
                                            callback?.Invoke(statusCode, localWorkspaces, needDownloadMaps, false, "下载成功！");
                                        }
                                        else
                                        {
                                            callback?.Invoke(statusCode, null, null, false, "下载失败！");
                                        }
                                    });
                                };
                                // A local copy, if one exists, is recycled and deleted before the
                                // cloud copy is saved. Images are kept because DeleteNode gets
                                // false for image deletion.
                                Action deleteAndSaveAction = () =>
                                {
                                    if (localWorkSpace != null)
                                    {
                                        NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                                        var maps = localWorkSpace.GetAllMaps();
                                        foreach (var map in maps)
                                        {
                                            nodeRepository.GetNodeModelsByMap(map);
                                        }
                                        // The download continues whatever the delete reports,
                                        // because the success flag is not checked.
                                        DeleteNode(localWorkSpace, success => { downloadAction.Invoke(); }, false);
                                    }
                                    else
                                    {
                                        downloadAction.Invoke();
                                    }
                                };
                                CloudDataTransMg.GetInstance().RequestCloudMapData(needDownloadMaps,
                                   (success, dataRequestResult1) =>
                                   {
                                       if (success)
                                       {
                                           string email = dataRequestResult1.UserEmail;
                                           // The local delete starts only after the cloud content
                                           // has been fetched successfully. A failed fetch leaves
                                           // the local copy untouched.
                                           deleteAndSaveAction.Invoke();
                                       }
                                       else
                                       {
                                           callback?.Invoke(TaskStatusCode.FailRequestData, null, null, false, "下载失败！");
                                       }
                                   });
                            }
                            else if (messageBoxResult == MessageBoxResult.No)
                            {
                                // No takes the upload path and hands the existing compare result
                                // to SyncFiles, which handles conflicts, saves and uploads.
                                // Passing isAutoSync false leaves IsAutoSyncing untouched.
                                SyncFiles(localWorkspaces, cloudWorkspace, compareResultModel, callback, isAutoSync: false);
                            }
                            else
                            {
                                // Cancel, or a closed dialog, reports Cancel. Nothing has been
                                // changed at this point.
                                callback(TaskStatusCode.Cancel, null, null, false, "下载取消！");
                            }

                        });
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions thrown synchronously inside this task reach this handler;
                    // the callback is invoked before the error is logged.
                    callback?.Invoke(TaskStatusCode.Exception, null, null, false, "下载失败！");
                    Infrastucture.Logger.LogException("下载项目时出错！", ex);
                }
                
            });
        }

        #endregion



        #region 上传覆盖云端

        /// <summary>
        /// Copies a workspace or a single map into the recycle database inside one transaction and
        /// returns whether that transaction succeeded. Any other type of object returns false
        /// without doing anything.
        /// </summary>
        private bool RecycleData(object data, bool needDeleteImage = true)
        {
            bool success = false;
            if (data is WorkSpaceModel)
            {
                RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
                success = new TransactionManager(DatabaseType.Recycle).ExecuteTransaction(() =>
                {
                    recycleRepository.RecycleData((WorkSpaceModel)data);
                    // The image flag applies only to workspaces; a recycled map always has its
                    // images deleted.
                    if (needDeleteImage)
                    {
                        MapRepository.DeleteAllImages(((WorkSpaceModel)data).rootFileModel);
                    }
                });
            }
            else if (data is MapModel)
            {
                RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
                success = new TransactionManager(DatabaseType.Recycle).ExecuteTransaction(() =>
                {
                    recycleRepository.RecycleData((MapModel)data);
                    MapRepository.DeleteAllImages((MapModel)data);
                });
            }
            return success;
        }


        #endregion

        #region 上传本地

        /// <summary>
        /// A null workspace returns silently without a callback, as in DownLoadSingleFile.
        /// </summary>
        public void UploadWorkSpace(FileSyncCallback callback, WorkSpaceModel localWorkSpace)
        {
            if (localWorkSpace == null)
            {
                return;
            }

            // Sync timing is reset before the background work starts.
            InitSyncTime();
            Task.Run(() =>
            {
                try
                {
                    List<WorkSpaceModel> localWorkspaces;
                    List<MapModel> needDownloadMaps;
                    SyncCompareResultModel compareResultModel;
                    var cloudWorkspace = default(WorkSpaceModel);
                    // In upload mode, GetNeedModels replaces localWorkSpace through the ref with a
                    // freshly loaded copy that has the same identifier, or with null if the
                    // database has none. The matching cloud workspace comes back the same way.
                    GetNeedModels(UpDownLoadType.ManualUpload, out localWorkspaces, out needDownloadMaps, out compareResultModel, downloadModel: null, localWorkSpace: ref localWorkSpace, cloudWorkspace: ref cloudWorkspace, dataRequestResult: out DataRequestResult dataRequestResult);
                    List<WorkSpaceModel> cloudWorkSpaces = new List<WorkSpaceModel>();
                    string state = dataRequestResult.State;
                    // The cloud workspace list is built before the state check, so it holds at
                    // most one entry.
                    if (cloudWorkspace != null)
                    {
                        cloudWorkSpaces.Add(cloudWorkspace);
                    }
                    if (!state.Equals("200"))
                    {
                        if (state.Equals("204") || state.Equals("205") || state.Equals("206"))//更换服务器时会返回204和205、206
                        {
                            callback?.Invoke(TaskStatusCode.InvalidToken, null, null, true, "登录信息已失效，请重新登录！");
                        }
                        else
                        {
                            callback?.Invoke(TaskStatusCode.FailRequestData, null, null, false, "获取云端数据失败，请稍后再试！");
                        }
                        return;
                    }
                    // Cloud changes or conflicts mean the cloud differs from what the local copy
                    // was based on, so the user must choose. Otherwise the code falls through to a
                    // plain upload.
                    if (compareResultModel.NeedSaveMaps.Count != 0 || compareResultModel.ConflictMaps.Count > 0)
                    {
                        //需要下载
                        WorkSpaceRepository workspaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                        // These repositories are created once, outside the dialog, so the
                        // rollbacks in the upload callbacks use these same instances.
                        MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                        NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                        RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
                        // The dialog runs on the UI thread and blocks this task until the user
                        // answers.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBoxResult messageBoxResult = MessageBoxUtil.ShowMutiChoose(
                         "云端文件已在其他设备修改，是否继续上传？\r\n",
                         "选择上传，本地版本会覆盖云端的版本，云端版本会移入本地回收站；\r\n选择下载云端版本，将会产生两个版本的冲突文件",
                         "取消", "下载云端版本", "上传");
                            // Yes takes the upload path: the cloud version is kept in the local
                            // recycle bin and the local version then overwrites the cloud.
                            if (messageBoxResult == MessageBoxResult.Yes)
                            {
                                // With a cloud root, the fetch list becomes the root's whole map
                                // tree; without one, it keeps the list from GetNeedModels.
                                MapModel cloudRootMap = cloudWorkspace?.rootFileModel;
                                if (cloudRootMap != null)
                                {
                                    List<MapModel> downList = cloudRootMap.GetAllMapModel();
                                    needDownloadMaps.Clear();
                                    needDownloadMaps.AddRange(downList);
                                }
                                Action saveAndUploadAction = () =>
                                {
                                    try
                                    {
                                        if (cloudRootMap != null)
                                        {
                                            // A new result holding only the cloud root in
                                            // NeedSaveRecycleMaps, so the save writes the cloud
                                            // version to the recycle store and nothing else.
                                            SyncCompareResultModel saveCompareResultModel = new SyncCompareResultModel();
                                            saveCompareResultModel.NeedSaveRecycleMaps.Add(cloudRootMap);
                                            SaveCloudData2Local(saveCompareResultModel, statusCode =>
                                            {
                                                // A successful save publishes
                                                // RefreshLocalRecycleList so recycle views reload. A
                                                // failed save reports DataSaveFail and skips the
                                                // upload.
                                                if (statusCode == TaskStatusCode.Success)
                                                {
                                                    //发送消息刷新本地回收站列表
                                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshLocalRecycleList>().Publish(true);
                                                }
                                                else
                                                {
                                                    callback?.Invoke(TaskStatusCode.DataSaveFail, null, null, false, "保存云端数据至本地回收站出错！");
                                                    return;
                                                }

                                                // Every map of the local workspace is uploaded, not
                                                // only the changed ones, so the cloud copy matches
                                                // the local one.
                                                List<MapModel> filesToSyncs = localWorkSpace.GetAllMaps();
                                                List<WorkSpaceModel> upWorkspaces = new List<WorkSpaceModel>() { localWorkSpace };
                                                UploadLocalData2Cloud(upWorkspaces, filesToSyncs, out DataUploadResult dataUploadResult);

                                                // The upload counts as rejected when no user exists,
                                                // the user is offline, a non-empty returned email
                                                // differs from the current user's, or no upload time
                                                // came back. Because && binds tighter than ||, an
                                                // empty email skips the email test, but an empty
                                                // time still fails.
                                                var realEmail = dataUploadResult.UserEmail;
                                                string upTime = dataUploadResult.UploadTime;
                                                //登陆信息不匹配或者用户退出
                                                if (User.Instance == null || !User.Instance.isOnline || !string.IsNullOrEmpty(realEmail) && User.Instance.Email != realEmail || string.IsNullOrEmpty(upTime))
                                                {

                                                    if (cloudRootMap != null)
                                                    {
                                                        // On rejection the cloud copy just saved to the
                                                        // recycle store is rolled back.
                                                        mapRepository.RollBack();
                                                        recycleRepository.RollBack();
                                                    }
                                                    callback?.Invoke(TaskStatusCode.InvalidToken, null, null, false, "上传失败！");
                                                    return;
                                                }
                                                callback?.Invoke(TaskStatusCode.Success, null, null, false, "上传成功！");
                                                return;
                                            }
                                            );
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        callback?.Invoke(TaskStatusCode.Exception, null, null, false, "上传失败！");
                                        Infrastucture.Logger.LogException("保存和上传操作出错！", e);
                                    }
                                };

                                //需要下载最新文件
                                if (needDownloadMaps.Count > 0)
                                {
                                    // The cloud maps are fetched before anything is written to the
                                    // recycle store; if the fetch fails, nothing changes.
                                    CloudDataTransMg.GetInstance().RequestCloudMapData(needDownloadMaps,
                                       (success, dataRequestResult1) =>
                                       {

                                           if (success)
                                           {
                                               string email = dataRequestResult1.UserEmail;
                                               saveAndUploadAction.Invoke();
                                           }
                                           else
                                           {
                                               callback?.Invoke(TaskStatusCode.FailRequestData, null, null, false, "上传失败！");
                                           }
                                       });
                                }
                                else
                                {
                                    // With no maps to fetch, the save-and-upload step runs at once
                                    // on this thread.
                                    saveAndUploadAction.Invoke();
                                }
                            }
                            else if (messageBoxResult == MessageBoxResult.No)
                            {
                                // No takes the download path: conflicts are resolved into two
                                // versions, the cloud data is saved, and any remaining local
                                // changes are uploaded.
                                Action saveAndUploadAction = () =>
                                {
                                    try
                                    {
                                        foreach (var pair in compareResultModel.ConflictMaps)
                                        {
                                            var newLocalWorkspaces = new List<WorkSpaceModel>();
                                            var fileMaps = new List<MapModel>();
                                            var conflictFileMaps = new List<MapModel>();
                                            // Each pair's key is a local map in conflict. It is
                                            // passed with its value and the shared
                                            // compareResultModel to HandleFileConflict.
                                            FileSyncConflictHandler.HandleFileConflict(pair.Key, pair.Value, compareResultModel);
                                            var localMap = pair.Key;
                                        }
                                        compareResultModel.Disctinct();
                                        // The rebuilt list is not assigned here, so the callbacks
                                        // below pass the local list loaded by GetNeedModels.
                                        getNewLocalWorkspaceByCloudChangeMaps(localWorkspaces, cloudWorkSpaces, compareResultModel, false);
                                        SaveCloudData2Local(compareResultModel, statusCode =>
                                        {
                                            if (statusCode == TaskStatusCode.Success)
                                            {
                                                // After the save, nothing left to upload means the
                                                // download alone counts as success.
                                                if (compareResultModel.NeedUploadWorkspaces.Count == 0 && compareResultModel.NeedUploadMaps.Count == 0)
                                                {
                                                    callback?.Invoke(statusCode, localWorkspaces, needDownloadMaps, false, "下载成功！");
                                                }
                                                else
                                                {
                                                    // Remaining uploads go out only after the save
                                                    // succeeds. The same rejection test is applied to
                                                    // the returned email and upload time.
                                                    UploadLocalData2Cloud(compareResultModel.NeedUploadWorkspaces, compareResultModel.NeedUploadMaps, out DataUploadResult dataUploadResult);
                                                    var realEmail = dataUploadResult.UserEmail;
                                                    string upTime = dataUploadResult.UploadTime;
                                                    //登陆信息不匹配或者用户退出
                                                    if (User.Instance == null || !User.Instance.isOnline || !string.IsNullOrEmpty(realEmail) && User.Instance.Email != realEmail || string.IsNullOrEmpty(upTime))
                                                    {
                                                        // Each repository is rolled back only when its
                                                        // matching save list was non-empty, which undoes the
                                                        // save that came before this upload.
                                                        if (compareResultModel.NeedSaveWorkspaces.Count > 0)
                                                        {
                                                            workspaceRepository.RollBack();
                                                        }
                                                        if (compareResultModel.NeedSaveMaps.Count > 0 || compareResultModel.NeedSaveRecycleMaps.Count > 0)
                                                        {
                                                            mapRepository.RollBack();
                                                            nodeRepository.RollBack();
                                                        }
                                                        if (compareResultModel.NeedSaveRecycleMaps.Count > 0)
                                                        {
                                                            recycleRepository.RollBack();
                                                        }
                                                        callback?.Invoke(TaskStatusCode.InvalidToken, null, null, false, "下载失败！");
                                                        return;
                                                    }
                                                    // After both the save and the upload succeed, the
                                                    // caller gets the local list and the fetched maps so
                                                    // it can refresh.
                                                    callback?.Invoke(TaskStatusCode.Success, localWorkspaces, needDownloadMaps, false, "下载成功！");
                                                }
                                            }
                                            else
                                            {
                                                callback?.Invoke(statusCode, null, null, false, "下载失败！");
                                            }
                                        });
                                    }
                                    catch (Exception e)
                                    {
                                        callback?.Invoke(TaskStatusCode.Exception, null, null, false, "上传失败！");
                                        Infrastucture.Logger.LogException("保存和上传项目时出错！", e);
                                    }
                                };

                                //需要下载最新文件
                                if (needDownloadMaps.Count > 0)
                                {
                                    // The conflict handling and the save wait for the cloud
                                    // content. A failed fetch reports FailRequestData with nothing
                                    // saved.
                                    CloudDataTransMg.GetInstance().RequestCloudMapData(needDownloadMaps,
                                       (success, dataRequestResult1) =>
                                       {

                                           if (success)
                                           {
                                               string email = dataRequestResult1.UserEmail;
                                               saveAndUploadAction.Invoke();
                                           }
                                           else
                                           {
                                               callback?.Invoke(TaskStatusCode.FailRequestData, null, null, false, "下载失败！");
                                           }
                                       });
                                }
                                else
                                {
                                    saveAndUploadAction.Invoke();
                                }
                            }
                            else
                            {
                                // Cancel, or a closed dialog, reports Cancel without any change.
                                callback?.Invoke(TaskStatusCode.Cancel, null, null, false, "操作取消！");
                            }
                        });
                    }
                    else
                    {
                        //不需要下载
                        if (compareResultModel.NeedUploadMaps.Count == 0)
                        {
                            // Only NeedUploadMaps is checked here; when it is empty the method
                            // reports success without contacting the server again.
                            callback?.Invoke(TaskStatusCode.Success, null, null, false, "没有需要上传的文件！");
                            return;
                        }
                        // No local save preceded this upload, so a rejection has nothing to roll
                        // back and only reports InvalidToken.
                        UploadLocalData2Cloud(compareResultModel.NeedUploadWorkspaces, compareResultModel.NeedUploadMaps, out DataUploadResult dataUploadResult);
                        var realEmail = dataUploadResult.UserEmail;
                        string upTime = dataUploadResult.UploadTime;
                        //登陆信息不匹配或者用户退出
                        if (User.Instance == null || !User.Instance.isOnline || !string.IsNullOrEmpty(realEmail) && User.Instance.Email != realEmail || string.IsNullOrEmpty(upTime))
                        {
                            callback?.Invoke(TaskStatusCode.InvalidToken, null, null, false, "上传失败！");
                            return;
                        }
                        callback?.Invoke(TaskStatusCode.Success, null, null, false, "上传成功！");
                    }
                }
                catch (Exception ex)
                {
                    // The handler covers only synchronous failures in this task; work that
                    // finishes later in callbacks is not guarded by it.
                    callback?.Invoke(TaskStatusCode.Exception, null, null, false, "上传失败！");
                    Infrastucture.Logger.LogException("上传项目时出错！", ex);
                }
            });
        }

        //手动删除本地数据
        private void DeleteNode(WorkSpaceModel workSpaceModel, DeleteCallback deleteCallback, bool needDeleteImege = true)
        {
            // Runs on its own task. The workspace is copied into the recycle store first, and the
            // local delete happens only if that copy succeeded.
            Task.Run(() =>
            {
                try
                {
                    bool success = RecycleData(workSpaceModel, needDeleteImege);
                    if (!success)
                    {
                        deleteCallback?.Invoke(false);
                        return;
                    }
                    // The recursive delete of the workspace and its contents runs through
                    // DataInstanceManager with saveHistory false. Its result arrives in the second
                    // delegate.
                    DataInstanceManager.DataTransactionChangeAction(() =>
                    {
                        WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                        workSpaceRepository.DeleteByRecursion(workSpaceModel);
                    }, (bool success1) =>
                      {
                          // Listeners close the workspace if it is open. The callback reports the
                          // delete's own result.
                          EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<CheckAndClearCurrentSpace>().Publish(workSpaceModel);
                          deleteCallback?.Invoke(success1);

                      }, saveHistory: false);
                }
                catch (Exception e)
                {
                    // An exception reports false, so the caller's callback is still invoked once.
                    Infrastucture.Logger.LogException("删除本地文件时出错！", e);
                    deleteCallback?.Invoke(false);
                }
            });
        }
        #endregion

        #region 自动同步


        /// <summary>
        /// Resolves a full two-way sync from an existing compare result. It fetches the needed
        /// cloud content, resolves conflicts, saves cloud changes, uploads local ones and rolls
        /// back the saves if the upload is rejected. When isAutoSync is true, every terminal path
        /// also clears IsAutoSyncing.
        /// </summary>
        private void SyncFiles(List<WorkSpaceModel> localWorkspaces, WorkSpaceModel cloudWorkSpace, SyncCompareResultModel compareResultModel, FileSyncCallback callback, bool isAutoSync = true)
        {
            List<MapModel> needDownloadMaps = new List<MapModel>();
            List<WorkSpaceModel> cloudWorkSpaces = new List<WorkSpaceModel>();
            if (cloudWorkSpace != null)
            {
                cloudWorkSpaces.Add(cloudWorkSpace);
            }
            // Content to fetch includes the cloud maps and cloud recycle maps selected by the
            // comparison.
            needDownloadMaps.AddRange(compareResultModel.NeedSaveCloudMaps);
            needDownloadMaps.AddRange(compareResultModel.NeedSaveCloudRecycleMaps);
            //Get all maps that need to download to solve conflict
            if (compareResultModel.ConflictMaps != null)
            {
                // Each conflicting map brings its whole map tree into the fetch. Its entry in
                // NeedSaveMaps is removed so the conflict handler, not a plain save, decides what
                // happens to it.
                foreach (var conflictMap in compareResultModel.ConflictMaps.Keys)
                {
                    List<MapModel> downloadMaps = conflictMap.GetAllMapModel();
                    needDownloadMaps.AddRange(downloadMaps);
                    if (compareResultModel.NeedSaveMaps.Count > 0)
                    {
                        var mapConvert = compareResultModel.NeedSaveMaps.Find(p => p.Identifier.Equals(conflictMap.Identifier));
                        if (mapConvert != null)
                        {
                            compareResultModel.NeedSaveMaps.Remove(mapConvert);
                        }
                    }
                }
            }
            // Created before the fetch so the rejection branch rolls back the same instances the
            // save used.
            WorkSpaceRepository workspaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
            MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
            NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
            RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
            Action saveAndUploadAction = () =>
            {
                // Conflicts are resolved only after the content arrives, because the handler works
                // on the downloaded maps.
                if (compareResultModel.ConflictMaps != null)
                {
                    foreach (var pair in compareResultModel.ConflictMaps)
                    {
                        FileSyncConflictHandler.HandleFileConflict(pair.Key, pair.Value, compareResultModel);
                    }
                }
                compareResultModel.Disctinct();
                getNewLocalWorkspaceByCloudChangeMaps(localWorkspaces, cloudWorkSpaces, compareResultModel, false);
                // Measured after conflict handling and duplicate removal. It decides whether the
                // callback receives the local list and the fetched maps, which tells the caller to
                // reload.
                bool cloudUpdateExist = compareResultModel.NeedSaveMaps.Any() || compareResultModel.NeedSaveWorkspaces.Any();

                //If the cloud map and local map has the same identifier, but is parent-child relation, the node model data should be rebuilded
                if (cloudUpdateExist)
                {
                    // Runs only when cloud data will be saved, and before the save itself, so the
                    // saved node data already reflects the rebuild against the rendering
                    // workspaces.
                    SyncDataRebuilder.UpdateSyncedMapsNodeDataAndContentMapInfo(localWorkspaces, GetRenderingWorkspaces());
                }
                SaveCloudData2Local(compareResultModel, statusCode =>
                {
                    //MapModel 更新后再上传
                    if (statusCode == TaskStatusCode.Success)
                    {
                        List<MapModel> syncedMaps = new List<MapModel>();
                        if (compareResultModel.NeedUploadMaps != null)
                        {
                            syncedMaps.AddRange(compareResultModel.NeedUploadMaps);
                        }
                        if (compareResultModel.NeedSaveMaps != null)
                        {
                            syncedMaps.AddRange(compareResultModel.NeedSaveMaps);
                        }
                        syncedMaps = syncedMaps.Distinct(new MapComparer()).ToList();

                        // With nothing to upload, the sync ends after the save. The lists are
                        // passed only when cloud data was saved; otherwise the caller gets nulls
                        // and has nothing to reload.
                        if (compareResultModel.NeedUploadWorkspaces.Count == 0 && compareResultModel.NeedUploadMaps.Count == 0)
                        {
                            if (isAutoSync)
                            {
                                IsAutoSyncing = false;
                            }
                            if (cloudUpdateExist)
                            {
                                callback?.Invoke(TaskStatusCode.Success, localWorkspaces, needDownloadMaps, false, "下载成功！");
                            }
                            else
                            {
                                callback?.Invoke(TaskStatusCode.Success, null, null, false, "下载成功！");
                            }

                        }
                        else
                        {
                            // The upload happens only after a successful save. The rejection test
                            // matches the other upload paths.
                            UploadLocalData2Cloud(compareResultModel.NeedUploadWorkspaces, compareResultModel.NeedUploadMaps, out DataUploadResult dataUploadResult);
                            var realEmail = dataUploadResult.UserEmail;
                            string upTime = dataUploadResult.UploadTime;
                            //登陆信息不匹配或者用户退出
                            if (User.Instance == null || !User.Instance.isOnline || !string.IsNullOrEmpty(realEmail) && User.Instance.Email != realEmail || string.IsNullOrEmpty(upTime))
                            {
                                // Each rollback targets a repository whose save list was
                                // non-empty. NeedSaveRecycleMaps is null-checked here before its
                                // count is read.
                                if (compareResultModel.NeedSaveWorkspaces.Count > 0)
                                {
                                    workspaceRepository.RollBack();
                                }
                                if (compareResultModel.NeedSaveMaps.Count > 0 || (compareResultModel.NeedSaveRecycleMaps != null && compareResultModel.NeedSaveRecycleMaps.Count > 0))
                                {
                                    mapRepository.RollBack();
                                    nodeRepository.RollBack();
                                }
                                if (compareResultModel.NeedSaveRecycleMaps != null && compareResultModel.NeedSaveRecycleMaps.Count > 0)
                                {
                                    recycleRepository.RollBack();
                                }
                                // This path reports DataUploadFail, whereas UploadWorkSpace
                                // reports InvalidToken for the same rejection.
                                callback?.Invoke(TaskStatusCode.DataUploadFail, null, null, false, "上传失败！");
                                if (isAutoSync)
                                {
                                    IsAutoSyncing = false;
                                }
                            }
                            else
                            {
                                if (cloudUpdateExist)
                                {
                                    callback?.Invoke(TaskStatusCode.Success, localWorkspaces, needDownloadMaps, false, "上传成功！");
                                }
                                else
                                {
                                    // When only uploads happened, the synced info of the uploaded
                                    // maps and workspaces is updated inside the rendering
                                    // workspaces, and the callback passes nulls so the caller does
                                    // not reload.
                                    UpdateSyncedFilesInfo(compareResultModel.NeedUploadMaps, compareResultModel.NeedUploadWorkspaces, GetRenderingWorkspaces());
                                    callback?.Invoke(TaskStatusCode.Success, null, null, false, "上传成功！");

                                }

                                if (isAutoSync)
                                {
                                    IsAutoSyncing = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed save skips the upload entirely and forwards the save's status
                        // code.
                        callback?.Invoke(statusCode, null, null, false, "下载失败!");
                        if (isAutoSync)
                        {
                            IsAutoSyncing = false;
                        }
                    }
                });
            };
            // MapComparer removes duplicates before the request. For example, a map found both in
            // NeedSaveCloudMaps and in a conflict tree is fetched once.
            needDownloadMaps = needDownloadMaps.Distinct(new MapComparer()).ToList();
            //需要下载最新文件
            if (needDownloadMaps.Count == 0)
            {
                // With nothing to fetch, the save and upload run at once on the current thread.
                saveAndUploadAction.Invoke();
            }
            else
            {
                CloudDataTransMg.GetInstance().RequestCloudMapData(needDownloadMaps,
                   (success, dataRequestResult) =>
                   {

                       if (success)
                       {
                           string email = dataRequestResult.UserEmail;
                           saveAndUploadAction.Invoke();
                       }
                       else
                       {
                           // A failed fetch ends the sync before any conflict handling or save,
                           // and still clears IsAutoSyncing for automatic runs.
                           callback?.Invoke(TaskStatusCode.FailRequestData, null, null, false, "下载失败！");
                           if (isAutoSync)
                           {
                               IsAutoSyncing = false;
                           }
                       }
                   });
            }
        }

        //获取本地数据和云端数据之间比对的数据
        private void GetNeedModels(UpDownLoadType upDownLoadType, out List<WorkSpaceModel> localWorkspaces, out List<MapModel> needDownloadMaps, out SyncCompareResultModel compareResultModel, MapModel downloadModel, ref WorkSpaceModel localWorkSpace, ref WorkSpaceModel cloudWorkspace, out DataRequestResult dataRequestResult)
        {
            // Every out parameter is assigned before the first return, so callers get empty lists
            // and an empty result, never null, even when the fetch fails. The ref workspaces keep
            // whatever the caller passed in until a later step replaces them.
            compareResultModel = new SyncCompareResultModel();
            needDownloadMaps = new List<MapModel>();
            localWorkspaces = new List<WorkSpaceModel>();
            List<MapModel> fullLocalMaps = new List<MapModel>();

            //从云端请求得到数据
            RequestCloudFileList(out List<WorkSpaceModel> cloudWorkspaces, out List<MapModel> cloudRecycleMaps, out dataRequestResult);
            // Any non-"200" state returns at once; the caller reads the state from
            // dataRequestResult and reports the error itself.
            string state = dataRequestResult.State;
            if (!state.Equals("200"))
            {
                return;
            }
            // The sync start time is recorded only after a successful fetch of the cloud list.
            FileSyncStartTime = Common.Utils.GetCurrentTimeStamp();

            // For a download, the cloud workspace is found by the identifier of downloadModel's
            // workspace. If none matches, the method returns with empty results and cloudWorkspace
            // still null.
            if (upDownLoadType == UpDownLoadType.ManualDownload)
            {
                var downWorkspace = downloadModel.WorkSpaceModel;
                cloudWorkspace = cloudWorkspaces.Find(p => p.identifier == downWorkspace.identifier);
                if (cloudWorkspace == null)
                {
                    return;
                }
                // Local workspaces are reloaded from storage for each manual sync, not taken from
                // memory.
                localWorkspaces = ORMDataManager.GetInstance().GetWorkspaceModels(true);
                var cloud = cloudWorkspace;
                // The ref parameter is copied into a local first, because C# does not let a lambda
                // capture a ref parameter.
                localWorkSpace = localWorkspaces.Find(p => p.identifier == cloud.identifier);
                if (localWorkSpace != null)
                {
                    lock (fullLocalMaps)
                    {
                        if (localWorkSpace.rootFileModel != null)
                        {
                            fullLocalMaps.AddRange(localWorkSpace.rootFileModel.GetAllMapModel());
                        }
                    }
                }
            }
            else if (upDownLoadType == UpDownLoadType.ManualUpload)
            {
                //需要重新获取本地数据服务器没有最新的本地单一文件数据
                localWorkspaces = ORMDataManager.GetInstance().GetWorkspaceModels(true);
                // The copy keeps the caller's workspace, so both lookups below use its identifier
                // even after localWorkSpace is reassigned. If storage has no match, localWorkSpace
                // becomes null.
                var local = localWorkSpace;
                localWorkSpace = localWorkspaces.Find(p => p.identifier == local.identifier);
                if (localWorkSpace != null)
                {
                    lock (fullLocalMaps)
                    {
                        if (localWorkSpace.rootFileModel != null)
                        {
                            fullLocalMaps.AddRange(localWorkSpace.rootFileModel.GetAllMapModel());
                        }
                    }
                }
                // The cloud counterpart is matched by the same identifier and is null when the
                // cloud has none.
                cloudWorkspace = cloudWorkspaces.Find(p => p.identifier == local.identifier);
            }

            //依次地图对比    
            if (localWorkSpace != null)
            {
                // Both roots present means a map-by-map comparison. Only a cloud root means every
                // cloud map is saved. Otherwise every local map is uploaded; if both roots are
                // null, that call throws, the error is logged and the result stays empty.
                MapModel cloudRootFile = cloudWorkspace?.rootFileModel;
                MapModel localRootFile = localWorkSpace?.rootFileModel;

                if (cloudRootFile != null && localRootFile != null)
                {
                    FileSyncComparator.CompareFile(cloudRootFile, localRootFile, compareResultModel);
                }
                else if (cloudRootFile != null)
                {
                    List<MapModel> allCloudMaps = cloudRootFile.GetAllMapModel();
                    compareResultModel.NeedSaveMaps.AddRange(allCloudMaps);
                    compareResultModel.NeedSaveWorkspaces.Add(cloudWorkspace);
                }
                else
                {
                    try
                    {
                        List<MapModel> allLocalMaps = localRootFile.GetAllMapModel();
                        compareResultModel.NeedUploadMaps.AddRange(allLocalMaps);
                        compareResultModel.NeedUploadWorkspaces.Add(localWorkSpace);
                    }
                    catch (Exception e)
                    {
                        Infrastucture.Logger.LogException("文件比对出错！", e);
                    }
                }
            }
            else if (cloudWorkspace != null)
            {
                //本地没有数据 不需要上传的
                List<MapModel> allCloudMaps = cloudWorkspace.GetAllMaps();
                // With no local copy, the whole cloud workspace and all its maps are marked for
                // saving and nothing is uploaded.
                compareResultModel.NeedSaveMaps.AddRange(allCloudMaps);
                compareResultModel.NeedSaveWorkspaces.Add(cloudWorkspace);
            }

            // The fetch list combines the maps to save, the recycle maps and every map tree with a
            // conflict at its root. It is not de-duplicated here, so a map can appear more than
            // once.
            needDownloadMaps.AddRange(compareResultModel.NeedSaveMaps);
            needDownloadMaps.AddRange(compareResultModel.NeedSaveRecycleMaps);
            foreach (var conflictMap in compareResultModel.ConflictMaps.Keys)
            {
                List<MapModel> downloadMaps = conflictMap.GetAllMapModel();
                needDownloadMaps.AddRange(downloadMaps);
            }
        }
        #endregion 

    }
}

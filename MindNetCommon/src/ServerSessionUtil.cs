/*
 * Wraps calls on ServerHelp for accounts, passwords, cloud download, backup, upload, version
 * checks, feedback and teacher/student data, and turns server failures into status strings, null
 * or empty results, or callback invocations. Each method creates its own ServerHelp and passes
 * status back by ref parameter, out parameter or callback. An exception whose message is exactly
 * "500" is usually mapped to status "500", and other exceptions are rethrown, though the download
 * and upload paths swallow them. Several methods also write the shared static state field, and
 * some publish a TrackedMessage through the event aggregator so the error reaches the UI. Project
 * download runs either as an awaited task or through progress callbacks that end with a save to
 * the local database.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Infrastucture;
using Business;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.ICloud;
using Infrastucture.EventNames;
using Business.Enum;
using Business.BusinessModel.Extension;
using Microsoft.Practices.Prism.Events;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Business.JsonData;

namespace MindNetCommon
{
    public class ServerSessionUtil
    {
        /// <summary>
        /// Process-wide status string that several methods write, including the download wrappers,
        /// RequestDataInfoList, both RequestProjectData forms and RequestStudentMapData. A value
        /// left by one call can be what a later call reports when that call does not set its own.
        /// </summary>
        public static string state = "";

        /// <summary>
        /// Progress callback for the callback form of RequestProjectData. Progress is a percentage
        /// rounded to two decimals, shouldReload is true only on a final 100 call when workspaces
        /// or files were downloaded, and state carries the server status or "500".
        /// </summary>
        public delegate void DownloadCallback(double progress, bool shouldReload, string state);
        /// <summary>
        /// Receives the nodes downloaded for one student's map, or null when nothing was
        /// downloaded, together with the current value of the static state field.
        /// </summary>
        public delegate void StuMapDldCallback(List<NodeModel> nodeList, string state);

        #region 注册登录

        /// <summary>
        /// ServerHelp fills state through the ref. An exception whose message is exactly "500"
        /// becomes state "500" with a null result, and any other exception reaches the caller.
        /// </summary>
        public static string UserRegister(ref string state)
        {
            try
            {
                return new ServerHelp().UserRegister(ref state);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        public static string UserLogIn(ref string state, bool shareSwitch = false)
        {
            try
            {
                ServerHelp serverHelp = new ServerHelp();
                // The shared-account login runs only when shareSwitch is true and the current
                // email equals User.ShareEmail. With the shared email but shareSwitch false, the
                // normal login runs.
                if (shareSwitch && User.Instance.Email == User.ShareEmail)
                {
                    return serverHelp.ShareAccountLogIn(ref state);//共享账号 登录
                }
                return serverHelp.UserLogIn(ref state);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        public static void UserTokenLogin(ref string state)
        {
            try
            {
                var serverHelp = new ServerHelp();
                // Unlike UserLogIn, the token login chooses the shared path from the email alone;
                // there is no switch parameter.
                if (User.Instance.Email == User.ShareEmail)
                {
                    serverHelp.SharedTokenLogin(ref state);
                }
                else
                {
                    serverHelp.UserTokenLogin(ref state);
                }
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return;
                }
                throw e;
            }
        }

        public static string UserLogOut()
        {
            // Logs out locally through User.Instance and returns "200" without any server call.
            User.Instance.LogOut();
            return "200";
        }
        #endregion

        #region 密码修改

        public static string ChangePassword(ref string state)
        {
            try
            {
                return new ServerHelp().ChangePassword(ref state);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        public static string ResetPassword(ref string state)
        {
            try
            {
                return new ServerHelp().ResetPassword(ref state);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        /// <summary>
        /// There is no state parameter here, so a "500" failure comes back as the result string
        /// itself and must be treated as an error value.
        /// </summary>
        public static string GetVerifyCode(string email, int codeType)
        {
            try
            {
                return new ServerHelp().GetVerifyCode(email, codeType);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    return "500";
                }
                throw e;
            }
        }

        public static string CheckVerifyCode(string email, string verifyCode, ref string state)
        {
            try
            {
                return new ServerHelp().CheckVerifyCode(email, verifyCode, ref state);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        public static SchoolInfoModel GetSchoolInfo(ref string state)
        {
            try
            {
                return new ServerHelp().GetSchoolInfo(ref state);
            }
            catch (Exception e)
            {
                // The error message is published for every exception, before the "500" check
                // decides between returning null and rethrowing.
                var message = new TrackedMessage("获取学校学生信息时出错！", MessageType.Error, e, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        public static string GetSpecialWebUrl(ref string state)
        {
            try
            {
                return new ServerHelp().GetSpecialWebUrl(ref state);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }
        #endregion

        #region 云端下载


        public static List<ProjectListItem> RequestProjectList(ref string state)
        {
            try
            {
                // Only the name and identifier of each server project are kept in the returned
                // ProjectListItem list.
                return new ServerHelp().RequestProjectList(ref state).Select(p => new ProjectListItem(p.name, p.identifier)).ToList();
            }
            catch (Exception e)
            {
                // Any exception returns null rather than propagating. State becomes "500" only
                // when the message is "500"; otherwise it keeps whatever ServerHelp last wrote
                // into it.
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                }
                return null;
            }
        }

        /// <summary>
        /// 请求云端删除记录
        /// </summary>
        /// <param name="user"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static WorkspaceDelInfo RequestCloudWorkspaceDelRecords(User user, ref string state)
        {
            try
            {
                var workspaceDelInfo = new WorkspaceDelInfo();
                return new ServerHelp().RequestWorkspaceDelRecords(user, ref state);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        public static CloudDataInfo RequestDataInfoList(User user, List<string> workspaceid, out DataRequestResult dataRequestResult)
        {
            try
            {
                var cloudData = new CloudDataInfo();
                // The status of the request comes back through the out parameter rather than a
                // state string.
                return new ServerHelp().RequestDataInfoList(user, workspaceid, out dataRequestResult);
            }
            catch (Exception e)
            {
                // dataRequestResult is assigned before branching because an out parameter must be
                // set on every path, including the rethrow.
                dataRequestResult = new DataRequestResult() { State = "500" };
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    // The method has no state parameter, so this assignment writes the static
                    // state field.
                    state = "500";
                    return null;
                }
                throw e;
            }
        }

        #region 云端回收站

        public static List<CloudRecycleItem> RequestCloudRecycleFileList(User user, ref string state)
        {
            try
            {
                return new ServerHelp().RequestCloudRecycleList(ref state);
            }
            catch (Exception e)
            {
                // Every exception is published as an error and returns null; a "500" message also
                // sets state.
                var message = new TrackedMessage("加载云端回收站文件列表时出错！", MessageType.Error, e, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                }
                return null;
            }
        }
        #endregion

        #region 下载文件列表

        public static void RequestFileList(List<FileList> fileLists, ref HttpWebRequest httpWebRequest, ServerHelp.DataDownloadCallBack callback)
        {
            try
            {
                // Progress and the downloaded data arrive through callback. httpWebRequest is
                // passed by ref, so a request object ServerHelp assigns is visible to the caller.
                new ServerHelp().DownloadCloudFile(fileLists, ref httpWebRequest, callback);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                }
                // A failure is reported through the same callback as progress 0, no data and State
                // "500", so a caller waiting on the callback is still notified.
                var dataRequestResult = new DataRequestResult() { State = "500" };
                callback?.Invoke(0, null, dataRequestResult);
            }

        }

        public static Dictionary<string, List<CloudImageURI>> RequestImageURIs(List<MapModel> mapModels, ref HttpWebRequest httpWebRequest, out DataRequestResult dataRequestResult)
        {
            try
            {
                // ServerHelp sets dataRequestResult on success; the catch below sets it on
                // failure.
                return new ServerHelp().RequestImageURIs(mapModels, ref httpWebRequest, out dataRequestResult);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                }
                dataRequestResult = new DataRequestResult() { State = "500" };
                // Failure yields an empty dictionary rather than null, so callers can enumerate
                // the result without a null check; State "500" tells them it failed.
                return new Dictionary<string, List<CloudImageURI>>();
            }
        }

        public static void RequestCloudFileList(List<FileList> fileLists, ref HttpWebRequest httpWebRequest, ServerHelp.DataDownloadCallBack callback)
        {
            try
            {
                // Same call and the same failure reporting as RequestFileList.
                new ServerHelp().DownloadCloudFile(fileLists, ref httpWebRequest, callback);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    state = "500";
                }
                var dataRequestResult = new DataRequestResult() { State = "500" };
                callback?.Invoke(0, null, dataRequestResult);
            }
        }

        public static void RequestCloudRecycleFileList(List<string> fileIDs, ref HttpWebRequest httpWebRequest, ServerHelp.DataDownloadCallBack dataDownloadCallBack)
        {
            try
            {
                // Recycle-bin files are fetched by ID. Failures go to the callback as progress 0
                // with State "500", and the static state field is not changed here.
                new ServerHelp().DownloadCloudRecycleFile(fileIDs, ref httpWebRequest, dataDownloadCallBack);
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {

                }
                var dataRequestResult = new DataRequestResult() { State = "500" };
                dataDownloadCallBack?.Invoke(0, null, dataRequestResult);
            }
        }
        #endregion

        #region 文件备份及下载

        public static CloudBackupInfo RequestCloudBackupInfo(User user)
        {
            // The backup and restore calls in this region have no try/catch, so any exception from
            // ServerHelp reaches the caller unchanged.
            return new ServerHelp().RequestCloudBackupInfo(user);
        }

        public static void BackupCloudData(User user, ref string state)
        {
            new ServerHelp().BackupCloudData(user, ref state);
        }

        public static void RestoreCloudHistoryData(User user, CloudDataRestoreInfo dataRestoreInfo, ref string state, out string uploadTime)
        {
            // uploadTime is filled only by ServerHelp; this wrapper adds nothing to the result.
            new ServerHelp().RestoreCloudHistoryData(user, dataRestoreInfo, ref state, out uploadTime);
        }

        public static CloudBackupProjectInfo RequestDataBackupProjectList(User user, ref HttpWebRequest httpWebRequest, string lineId)
        {
            return new ServerHelp().RequestDataBackupProjectList(user, ref httpWebRequest, lineId);
        }

        public static CloudBackupFileInfo RequestDataBackupFileInfo(User user, ref HttpWebRequest httpWebRequest, string fileId)
        {
            return new ServerHelp().RequestDataBackupFileInfo(user, ref httpWebRequest, fileId);
        }

        public static void RequestUsersCloudDataInfo(User user, ref HttpWebRequest httpWebRequest, ServerHelp.DataRestoreDownloadCallBack downloadCallBack)
        {
            new ServerHelp().RequestUsersCloudDataInfo(user, ref httpWebRequest, downloadCallBack);
        }
        #endregion

        public static async Task<Tuple<List<WorkSpaceModel>, string>> RequestProjectData(List<ProjectListItem> items, ClientType clientType)
        {
            try
            {
                string state = "";
                // A tracking event is published before the request, so the download is recorded
                // even if it then fails.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<TrackMessageEvent>().Publish("Cloud_User_Download");
                var dataDownloader = new ServerHelp();
                var infoes = new System.Collections.Generic.List<Project>();
                // Only identifier and name are copied from each item into the Project sent to the
                // server.
                foreach (var item in items)
                {
                    var info = new Project();
                    info.identifier = item.identifier;
                    info.name = item.name;
                    infoes.Add(info);
                }

                var downloadModel = dataDownloader.RequestProjectData(infoes, ref state);
                // The state returned inside the download model replaces the value ServerHelp set
                // through the ref.
                state = downloadModel.state;
                // "500" returns an empty list at once, and nothing is saved.
                if (!String.IsNullOrEmpty(state) && state.Equals("500"))
                {
                    return new Tuple<List<WorkSpaceModel>, string>(new List<WorkSpaceModel>(), state);
                }

                // Only "200" leads to saving. Any other state, including an empty one, returns an
                // empty list with that state so the caller can inspect it.
                if (!String.IsNullOrEmpty(state) && state.Equals("200"))
                {
                    var result = await SaveData(downloadModel, clientType);
                    return new Tuple<List<WorkSpaceModel>, string>(result, state);
                }
                return new Tuple<List<WorkSpaceModel>, string>(new List<WorkSpaceModel>(), state);
            }
            catch (Exception e)
            {
                // Inside this catch, state refers to the static field, not the local declared in
                // the try block, so it is set here before it is returned.
                state = "500";
                return new Tuple<List<WorkSpaceModel>, string>(new List<WorkSpaceModel>(), state);
            }
        }

        public static void RequestProjectData(List<ProjectListItem> items, ClientType clientType, DownloadCallback downloadCallback)
        {
            try
            {
                // The tracking event is published once per call, before any progress arrives.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<TrackMessageEvent>().Publish("Cloud_User_Download");
                var dataDownloader = new ServerHelp();
                var infoes = new System.Collections.Generic.List<Project>();
                foreach (var item in items)
                {
                    var info = new Project();
                    info.identifier = item.identifier;
                    info.name = item.name;
                    infoes.Add(info);
                }

                // ServerHelp calls this lambda repeatedly as the download proceeds, each time with
                // the progress, the model (when there is one) and the request result.
                dataDownloader.RequestProjectData(infoes, async (double progress, DownloadModel downloadModel, DataRequestResult dataRequestResult) =>
                {
                    string state = dataRequestResult.State;
                    // Progress is rounded to two decimals before the threshold test. For example,
                    // 99.999 rounds to 100 and enters the completion branch.
                    progress = Math.Round(progress, 2);
                    if (progress >= 100)
                    {
                        //为了确保状态相应，值写为99.99%
                        //对数据的完整性确认做处理
                        if (progress >= 100)
                        {
                            progress = 99.99;
                        }
                        // Completion is first reported as 99.99, so the caller does not see 100
                        // until the save below has finished or failed.
                        downloadCallback?.Invoke(progress, false, state);

                        // With no model there is nothing to save, so the run ends with 100 and
                        // shouldReload false.
                        if (downloadModel == null)
                        {
                            downloadCallback?.Invoke(100, false, state);
                            return;
                        }
                        try
                        {
                            // SaveToDatabase is awaited before the final report, so shouldReload
                            // true means the data is already stored locally.
                            await downloadModel.SaveToDatabase(clientType);
                        }
                        catch (Exception ex)
                        {
                            var message = new TrackedMessage("保存下载数据至本地时出错！", MessageType.Error, ex);
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                            // A save failure publishes the error and finishes with state "500"
                            // instead of the server's state.
                            downloadCallback?.Invoke(100, false, "500");
                            return;
                        }

                        // shouldReload is true when at least one workspace or file arrived. For
                        // example, one tfile and null tworkspaces gives (100, true, state).
                        if ((downloadModel.tworkspaces != null && downloadModel.tworkspaces.Any()) ||
                            (downloadModel.tfiles != null && downloadModel.tfiles.Any()))
                        {
                            downloadCallback?.Invoke(100, true, state);
                        }
                        else
                        {
                            downloadCallback?.Invoke(100, false, state);
                        }
                    }
                    else
                    {
                        // Below 100, the rounded progress is forwarded unchanged and shouldReload
                        // stays false.
                        downloadCallback?.Invoke(progress, false, state);
                    }
                });
            }
            catch (Exception e)
            {
                // This writes the static field. It runs when the synchronous part fails, for
                // example while building the project list or starting the request.
                state = "500";
                // Because the caller may be waiting for completion, a failure is also reported as
                // 100.
                downloadCallback?.Invoke(100, false, state);
            }
        }

        /// <summary>
        /// 保存云端数据
        /// </summary>
        /// <param name="downloadModel"></param>
        /// <param name="clientType"></param>
        /// <returns></returns>
        private static async Task<List<WorkSpaceModel>> SaveData(DownloadModel downloadModel, ClientType clientType)
        {
            try
            {
                // The stored workspace models come from DownloadModel.SaveData and end up in the
                // returned list.
                var list = await downloadModel.SaveData(clientType);
                var localList = new List<WorkSpaceModel>();
                var resultList = new List<WorkSpaceModel>();
                var deleteSpaceList = new List<WorkSpaceModel>();
                foreach (var localModel in localList)
                {
                    var spaceModel = list.Find(
                        m => m.identifier.Equals(localModel.identifier));

                    if (spaceModel == null)
                    {
                        deleteSpaceList.Add(localModel);
                    }
                }

                resultList.AddRange(deleteSpaceList);
                resultList.AddRange(list);
                return resultList;
            }
            catch (Exception e)
            {
                // Save errors are published and an empty list is returned. RequestProjectData then
                // still reports "200", but with no workspaces.
                var message = new TrackedMessage("保存下载数据至本地时出错！", MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                return new List<WorkSpaceModel>();
            }
        }


        #endregion

        public static void UploadFileData(User user, UploadDataInfo uploadDataInfo, out DataUploadResult dataUploadResult)
        {
            try
            {
                // Each model type is moved from its client list into the matching server entity
                // list before anything is sent.
                if (uploadDataInfo.WorkspaceModels.Count > 0)
                {
                    uploadDataInfo.ServerSpaceModels.AddRange(uploadDataInfo.WorkspaceModels.ToEntityList());
                    // Clearing after copying means the client lists are empty afterwards, and a
                    // second call with the same UploadDataInfo does not add them again.
                    uploadDataInfo.WorkspaceModels.Clear();
                }
                if (uploadDataInfo.MapModels.Count > 0)
                {
                    // Maps without a WorkSpaceIdentifier must get one before conversion: first
                    // from their own WorkSpaceModel, otherwise from a map whose ChildsIdentifiers
                    // lists them.
                    var emptyList = uploadDataInfo.MapModels.FindAll(s => string.IsNullOrEmpty(s.WorkSpaceIdentifier));
                    if (emptyList != null && emptyList.Any())
                    {
                        emptyList.ForEach(map =>
                        {

                            if (map.WorkSpaceModel != null)
                            {
                                map.WorkSpaceIdentifier = map.WorkSpaceModel.identifier;
                            }
                            else
                                uploadDataInfo.MapModels.ForEach(p =>
                                {
                                    if (p.ChildsIdentifiers != null && p.ChildsIdentifiers.Any() &&
                                        p.ChildsIdentifiers.Contains(map.Identifier))
                                    {
                                        if (p.WorkSpaceModel != null)
                                        {
                                            map.WorkSpaceIdentifier = p.WorkSpaceModel.identifier;
                                        }
                                        else if (!string.IsNullOrEmpty(p.WorkSpaceIdentifier))
                                        {
                                            // A parent without a WorkSpaceModel can still supply
                                            // an identifier, including one filled earlier in this
                                            // same pass. A map with no matching parent keeps its
                                            // empty identifier.
                                            map.WorkSpaceIdentifier = p.WorkSpaceIdentifier;
                                        }
                                    }
                                });
                        });
                    }

                    uploadDataInfo.ServerMapModels.AddRange(uploadDataInfo.MapModels.ToEntityList());
                    uploadDataInfo.MapModels.Clear();
                }
                if (uploadDataInfo.NodeModels.Count > 0)
                {
                    uploadDataInfo.ServerNodeModels.AddRange(uploadDataInfo.NodeModels.ToEntityList());
                    uploadDataInfo.NodeModels.Clear();
                }

                // The server upload sees only the entity lists prepared above; its result comes
                // back through dataUploadResult.
                new ServerHelp().UploadFileData(user, uploadDataInfo, out dataUploadResult);
            }
            catch (Exception e)
            {
                // On failure dataUploadResult is a new default instance and the error is
                // published. Nothing is rethrown, so callers must inspect the result.
                dataUploadResult = new DataUploadResult();
                var message = new TrackedMessage("文件上传时出错！", MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        public static string UploadImageData(User user, List<ImageRecord> imageRecords)
        {
            // Neither image upload has a try/catch; the server's string result or its exception
            // goes straight to the caller.
            return new ServerHelp().UploadImageData(user, imageRecords);
        }


        public static string UploadImageDataWithoutBinary(User user, List<ImageRecord> imageRecords)
        {
            return new ServerHelp().UploadImageDataWithoutBinary(user, imageRecords);
        }

        #region 版本更新 

        /// <summary>
        /// 获取服务端版本信息
        /// </summary>
        /// <returns>返回版本号,为null则表示获取失败</returns>
        public static VersionInfo GetServerVersion(string channel)
        {
            try
            {
                // The server reply is parsed as JSON, and the fields are read below by key.
                var jObject = (JObject)JsonConvert.DeserializeObject(new ServerHelp().GetServerVersion(channel));
                var stateString = (string)jObject["state"];
                // Only a state of "200" produces a VersionInfo; any other state returns null.
                if (!String.IsNullOrEmpty(stateString) && stateString.Equals("200"))
                {
                    VersionInfo versionInfo = new VersionInfo();
                    var version = (string)jObject["edition"];
                    // A "200" reply without an edition still counts as a failure and returns null.
                    if (String.IsNullOrEmpty(version))
                    {
                        return null;
                    }
                    versionInfo.version = version;
                    var contentString = (string)jObject["content"];
                    versionInfo.content = contentString;
                    var forceUpdateString = (string)jObject["force"];
                    // forceUpdate is set only when "force" is present and non-empty. "1" gives
                    // true, and any other text such as "0" gives false. An absent value leaves
                    // VersionInfo's default.
                    if (!String.IsNullOrEmpty(forceUpdateString))
                    {
                        if (forceUpdateString.Equals("1"))
                        {
                            versionInfo.forceUpdate = true;
                        }
                        else
                        {
                            versionInfo.forceUpdate = false;
                        }
                    }
                    // The download URL is copied as given and may be null when the reply has no
                    // url key.
                    versionInfo.downloadUrl = (string)jObject["url"];
                    return versionInfo;
                }
                return null;
            }
            catch (Exception e)
            {
                if (!String.IsNullOrEmpty(e.Message) && e.Message.Equals("500"))
                {
                    return null;
                }
                throw e;
            }
        }
        #endregion

        #region 发送反馈意见 

        private static bool DateEquals(DateTime dateTime1, DateTime dateTime2)
        {
            TimeSpan nowTimeSpan = dateTime1 - dateTime2;
            if (Math.Abs(nowTimeSpan.Days) > 0 || Math.Abs(nowTimeSpan.Hours) > 0 || Math.Abs(nowTimeSpan.Minutes) > 0 || Math.Abs(nowTimeSpan.Seconds) > 0)
            {
                return false;
            }
            return true;

        }
        private static bool IsEmail(string value)
        {
            return Regex.IsMatch(value, @"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
        }

        /// <summary>
        /// 上报反馈意见
        /// </summary>
        /// <param name="feedBack"></param>
        /// <param name="contactInfo"></param>
        /// <param name="applicationName"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string SendFeedBack2Server(string feedBack, string contactInfo, string applicationName, string version)
        {
            try
            {
                ServerHelp serverHelp = new ServerHelp();
                // Validation returns null before anything is sent, in this order: empty feedback,
                // a non-empty contact that fails IsEmail, an empty application name, an empty
                // version. An empty contact is allowed.
                if (String.IsNullOrEmpty(feedBack))
                {
                    return null;
                }
                //邮箱
                if (!String.IsNullOrEmpty(contactInfo))
                {
                    if (!IsEmail(contactInfo))
                    {
                        return null;
                    }
                }
                if (String.IsNullOrEmpty(applicationName))
                {
                    return null;
                }
                if (String.IsNullOrEmpty(version))
                {
                    return null;
                }
                // Feedback, contact, application name and version come from the caller; the other
                // arguments are fixed literals.
                return serverHelp.SendFeedBack2Server(feedBack, contactInfo, applicationName, "MindNet", "window PC", "DeviceID", version, "CN", "CN");
            }
            catch (Exception e)
            {
                // The error is published with a fixed error code and then rethrown, so the caller
                // still sees the exception.
                var message = new TrackedMessage(ErrorCode.WorkSpaceErrorCode.InitWorkSpacesFailed, MessageType.Error, e, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                throw e;
            }
        }
        #endregion

        private static byte[] ImageToByte(string imagePath)
        {
            if (imagePath == null)
            {
                return new byte[0];
            }
            return System.IO.File.ReadAllBytes(imagePath);
        }

        /// <summary>
        /// 请求老师登录 , 返回登录状态及详细信息
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static async Task<List<string>> GetTeacherLogStateAsync(User user)
        {
            // The lambda captures this local. TeacherLogin sets it through the ref on the pool
            // thread, and it is read after the await completes.
            string state = "";
            try
            {
                var estring = await Task.Run(() => { return new ServerHelp().TeacherLogin(ref state); });
                // The result list always has two entries: the status first, then the string
                // TeacherLogin returned.
                return new List<string>() { state, estring };
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown to the awaiting caller.
                LogUtil.RecordException("", e);
                throw e;
            }
        }

        /// <summary>
        /// 请求老师知识点库 
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static async Task<bool> GetKnowledgeSnycRightAsync(User user)
        {
            try
            {
                var result = await Task.Run(() => { return new ServerHelp().KnowledgeSnycRightVerify(); });
                // The check passes only when the server returns exactly "200"; any other value
                // gives false.
                if (result == "200")
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // Exceptions are logged and reported as false, so a caller cannot tell a failure
                // apart from a denied check.
                LogUtil.RecordException("", e);
                return false;
            }
        }

        public static async Task<List<SchoolInfo>> GetSchoolInfoAsync()
        {
            // The status filled by GetStudentList is discarded, and only the list is returned.
            return await Task.Run(() => { var state = ""; return new ServerHelp().GetStudentList(ref state); });
        }

        public static void RequestStudentMapData(string studentId, MapModel mapModel, StuMapDldCallback callback)
        {
            // Stays null unless the download succeeds, so every callback path that skips the
            // download passes null.
            List<NodeModel> nodeList = null;

            try
            {
                var serverHelp = new ServerHelp();
                // With a null token nothing is requested. The callback at the end then gets null
                // nodes and the static state as it was.
                if (User.Instance.token != null)
                {
                    var tfile = mapModel?.Identifier;
                    if (!String.IsNullOrEmpty(studentId) && !String.IsNullOrEmpty(tfile))
                    {
                        // The static state field is passed by ref, so the status ServerHelp writes
                        // is what the callback receives.
                        nodeList = serverHelp.DownloadStudentTfile(User.Instance.token, studentId, tfile, ref state);
                        callback(nodeList, state);
                        // Returning here keeps the callback from running a second time at the end
                        // of the method.
                        return;
                    }
                    else
                    {
                        // A missing student ID or map identifier is reported as "500" through the
                        // final callback.
                        state = "500";
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.RecordException("", e);
                // A download exception is logged and reported through the same final callback as
                // "500".
                state = "500";
            }
            callback(nodeList, state);
        }

        public static void DeleteCloudData()
        {
            // Any exception in this method is caught and discarded, so the caller gets no sign of
            // success or failure.
            try
            {
                var user = Util.GetUserInfo();

                if (user == null)
                {
                    return;
                }
                // Without a token there is no authenticated session, and nothing is requested.
                if (string.IsNullOrEmpty(user.token))
                {
                    return;
                }

                // A null workspace list is passed, and the result's workspaces are then used as
                // the deletion targets.
                var result = RequestDataInfoList(user, null, out var dataRequestResult);

                if (result == null)
                {
                    return;
                }
                if (result.tworkspaces == null)
                {
                    return;
                }
                var workspaceIds = new List<string>();
                // Null entries and workspaces with empty identifiers are skipped, so only real
                // identifiers are sent for deletion.
                result.tworkspaces.ForEach(obj =>
                {
                    if (obj == null)
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(obj.identifier))
                    {
                        return;
                    }
                    workspaceIds.Add(obj.identifier);
                });

                // With no identifiers collected, the delete request is not made at all.
                if (workspaceIds.Count <= 0)
                {
                    return;
                }

                new ServerHelp().DeleteCloudData(workspaceIds);
            }
            catch (Exception e)
            {
            }
        }

        public static void TestUploadTableData()
        {
            // Calls ServerHelp's table upload test directly, with no error handling around it.
            new ServerHelp().UploadTableDataTest();
        }
    }
}

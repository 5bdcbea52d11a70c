/*
 * Client for the cloud API. Every call goes through one Post method, which serializes an anonymous
 * body to JSON, POSTs it to ServerUrl plus "/api/" plus the method name, and parses the whole
 * reply as a JObject. Success is the reply's "state" string being "200". Callers receive it
 * through a ref parameter, a DataRequestResult or a return value. Any exception in building,
 * sending, reading or parsing is replaced by Exception("500"). Only Succeeded, GetStudentTfileList
 * and GetQQInfo catch that exception; elsewhere it reaches the caller. Download-style calls expose
 * the HttpWebRequest through a ref parameter so it can be aborted, and they report read progress
 * through a callback.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.JsonData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Business.ICloud
{
    /// <summary>
    /// 云端接口：每个调用以 JSON 发送 POST {CloudServerUrl}api/方法名，回复中的 state 为状态码（"200" 成功）。
    /// 账号、密码和 token 取自 User.Instance（带 User 参数的调用取自该参数）。网络或服务端出错时抛出 Exception("500")
    /// </summary>
    public class ServerHelp
    {
        /// <summary>
        /// Download calls this with a null model while reading, then once more at 100 with the
        /// final model and state.
        /// </summary>
        public delegate void DataDownloadCallBack(double progress, DownloadModel downloadModel, DataRequestResult dataRequestResult);
        public delegate void DataRestoreDownloadCallBack(double progress, DataRestoreModel dataRestoreModel, DataRequestResult dataRequestResult);

        /// <summary>
        /// 云端地址，默认取 App.config 的 CloudServerUrl
        /// </summary>
        public static string ServerUrl { get; set; } = ConfigurationManager.AppSettings["CloudServerUrl"];

        #region 通信

        /// <summary>
        /// Overload for calls that need neither an abortable handle nor progress. The request
        /// handle stays local and is discarded.
        /// </summary>
        private static JObject Post(string method, object body)
        {
            HttpWebRequest request = null;
            return Post(method, body, ref request, null);
        }

        /// <summary>
        /// 发送请求并读取回复；request 在发送前写出，调用方可以 Abort；progress 随读取报告 0~99
        /// </summary>
        private static JObject Post(string method, object body, ref HttpWebRequest request, Action<double> progress)
        {
            try
            {
                // TrimEnd('/') makes a base with or without a trailing slash give exactly one
                // slash before "api". Because request is a ref parameter, the caller's variable
                // holds the request as soon as it is created.
                request = (HttpWebRequest)WebRequest.Create(ServerUrl.TrimEnd('/') + "/api/" + method);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                // A null body serializes new object(), so the server receives {}. Serialization
                // runs inside the try, so an error raised while the body is enumerated also
                // becomes "500".
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body ?? new object()));
                // The length is the UTF-8 byte count, not the character count, so non-ASCII text
                // is declared correctly.
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    // The reply is read into memory in 80 KB chunks.
                    var buffer = new byte[81920];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        memory.Write(buffer, 0, count);
                        // Progress is reported only when the server sends a Content-Length.
                        // Without one, ContentLength is -1 and no progress is reported until the
                        // caller's final step.
                        if (response.ContentLength > 0)
                        {
                            // Capped at 99 so that only the final callback reports completion. For
                            // example, 50,000 bytes read of 200,000 reports 25.
                            progress?.Invoke(Math.Min(99, memory.Length * 100.0 / response.ContentLength));
                        }
                    }
                    // The whole body must be a JSON object. An empty body or a JSON array fails to
                    // parse here and surfaces as "500".
                    return JObject.Parse(Encoding.UTF8.GetString(memory.ToArray()));
                }
            }
            catch (Exception)
            {
                // The original exception is dropped. Its message "500" equals the failure state
                // that callers compare against.
                throw new Exception("500");
            }
        }

        /// <summary>
        /// 发送请求，回复中的 state 写入 state
        /// </summary>
        private static JObject Post(string method, object body, ref string state)
        {
            // state is overwritten by every reply, successful or not. If Post throws, state keeps
            // its earlier value.
            var reply = Post(method, body);
            state = State(reply);
            return reply;
        }

        /// <summary>
        /// Null when the reply has no "state" key.
        /// </summary>
        private static string State(JObject reply) => (string)reply["state"];

        /// <summary>
        /// Returns default(T), which is null for the reference types used here, when the key is
        /// missing.
        /// </summary>
        private static T Get<T>(JObject reply, string key) => reply[key] == null ? default(T) : reply[key].ToObject<T>();

        /// <summary>
        /// 下载类调用：读取时报告进度，最后以 100 回调；state 不是 "200" 时模型为 null
        /// </summary>
        private static void Download<T>(string method, object body, ref HttpWebRequest request, Action<double, T, DataRequestResult> callback) where T : class
        {
            // Progress callbacks carry a null model and a State of "200" no matter what the final
            // state turns out to be.
            var reply = Post(method, body, ref request, p => callback(p, null, new DataRequestResult { State = "200" }));
            var result = new DataRequestResult { State = State(reply) };
            // The final callback always reports 100. The whole reply object, not a single key, is
            // mapped onto T, and only when the state is "200".
            callback(100, result.State == "200" ? reply.ToObject<T>() : null, result);
        }

        #endregion

        #region 账号

        public string GetVerifyCode(string email, int type)
        {
            // Only the state string is returned.
            return State(Post("GetVerifyCode", new { email, type }));
        }

        public string CheckVerifyCode(string email, string code, ref string state)
        {
            // Returns the reply's tempToken, or null when it has none.
            return (string)Post("CheckVerifyCode", new { email, code }, ref state)["tempToken"];
        }

        public string UserRegister(ref string state)
        {
            // UserRegister and ResetPassword differ only in the API method name.
            return SetPassword("UserRegister", ref state);
        }

        public string ResetPassword(ref string state)
        {
            return SetPassword("ResetPassword", ref state);
        }

        private string SetPassword(string method, ref string state)
        {
            var user = User.Instance;
            // Email, password and tempToken are all read from User.Instance, so they must be set
            // before the call.
            return (string)Post(method, new { email = user.Email, password = user.Password, tempToken = user.tempToken }, ref state)["token"];
        }

        public string UserLogIn(ref string state)
        {
            return LogIn("UserLogIn", ref state);
        }

        public string ShareAccountLogIn(ref string state)
        {
            return LogIn("ShareAccountLogIn", ref state);
        }

        private string LogIn(string method, ref string state)
        {
            // Returns the reply's token, or null when it has none.
            return (string)Post(method, new { email = User.Instance.Email, password = User.Instance.Password }, ref state)["token"];
        }

        public void UserTokenLogin(ref string state)
        {
            // Only the state is returned to the caller.
            Post("UserTokenLogin", new { token = User.Instance.token }, ref state);
        }

        public void SharedTokenLogin(ref string state)
        {
            Post("SharedTokenLogin", new { token = User.Instance.token }, ref state);
        }

        public string ChangePassword(ref string state)
        {
            var user = User.Instance;
            Post("ChangePassword", new { email = user.Email, oldPassword = user.oldPassword, password = user.Password }, ref state);
            // Returns the same state string that was written to the ref parameter.
            return state;
        }

        public SchoolInfoModel GetSchoolInfo(ref string state)
        {
            // The school info is read from the "data" key.
            return Get<SchoolInfoModel>(Post("GetSchoolInfo", new { token = User.Instance.token }, ref state), "data");
        }

        public string GetSpecialWebUrl(ref string state)
        {
            return (string)Post("GetSpecialWebUrl", new { token = User.Instance.token }, ref state)["url"];
        }

        #endregion

        #region 云端数据

        public List<Project> RequestProjectList(ref string state)
        {
            // Never null when the call returns: a missing "data" key gives an empty list.
            return Get<List<Project>>(Post("RequestProjectList", new { token = User.Instance.token }, ref state), "data") ?? new List<Project>();
        }

        public DownloadModel RequestProjectData(List<Project> projects, ref string state)
        {
            // Newtonsoft enumerates the lazy identifier Select while serializing. The whole reply
            // is mapped to DownloadModel, and its state field is copied out.
            var model = Post("RequestProjectData", new { token = User.Instance.token, identifiers = projects.Select(p => p.identifier) }).ToObject<DownloadModel>();
            state = model.state;
            return model;
        }

        public void RequestProjectData(List<Project> projects, DataDownloadCallBack callBack)
        {
            HttpWebRequest request = null;
            // The request handle is local here, so this download cannot be aborted by the caller.
            Download<DownloadModel>("RequestProjectData", new { token = User.Instance.token, identifiers = projects.Select(p => p.identifier) }, ref request, callBack.Invoke);
        }

        public CloudDataInfo RequestDataInfoList(User user, List<string> workspaceIds, out DataRequestResult dataRequestResult)
        {
            // The info is mapped and returned even when the state is not "200", so callers have to
            // check dataRequestResult.
            var reply = Post("RequestDataInfoList", new { token = user.token, workspaceIds });
            dataRequestResult = new DataRequestResult { State = State(reply) };
            return reply.ToObject<CloudDataInfo>();
        }

        public WorkspaceDelInfo RequestWorkspaceDelRecords(User user, ref string state)
        {
            // The reply is mapped whatever its state.
            return Post("RequestWorkspaceDelRecords", new { token = user.token }, ref state).ToObject<WorkspaceDelInfo>();
        }

        public void DownloadCloudFile(List<FileList> fileLists, ref HttpWebRequest httpWebRequest, DataDownloadCallBack callBack)
        {
            // The caller's variable receives the request and can abort it while the download is
            // running.
            Download<DownloadModel>("DownloadCloudFile", new { token = User.Instance.token, identifiers = fileLists.Select(f => f.identifier) }, ref httpWebRequest, callBack.Invoke);
        }

        public void RequestUsersCloudDataInfo(User user, ref HttpWebRequest httpWebRequest, DataRestoreDownloadCallBack callBack)
        {
            Download<DataRestoreModel>("RequestUsersCloudDataInfo", new { token = user.token }, ref httpWebRequest, callBack.Invoke);
        }

        public void UploadFileData(User user, UploadDataInfo uploadDataInfo, out DataUploadResult dataUploadResult)
        {
            // Only weights and the three Server lists are sent; the local model lists are ignored.
            var reply = Post("UploadFileData", new
            {
                token = user.token,
                weights = uploadDataInfo.weights,
                tworkspaces = uploadDataInfo.ServerSpaceModels,
                tfiles = uploadDataInfo.ServerMapModels,
                tnodes = uploadDataInfo.ServerNodeModels,
            });
            // Success means exactly "200". The upload time and email are read regardless and are
            // null when missing.
            dataUploadResult = new DataUploadResult
            {
                Success = State(reply) == "200",
                UploadTime = (string)reply["uploadTime"],
                UserEmail = (string)reply["email"],
            };
        }

        /// <summary>
        /// 上传所选项目（工作空间及其全部地图和节点）
        /// </summary>
        public void UploadSelectProjectData(List<WorkSpaceModel> workSpaceModels, ref string state, Action<double> progress)
        {
            var uploadDataInfo = new UploadDataInfo();
            var nodeRepository = new NodeRepository();
            foreach (var workSpaceModel in workSpaceModels)
            {
                // A project without a root map contributes no files.
                var maps = workSpaceModel.rootFileModel?.GetAllMapModel() ?? new List<MapModel>();
                // Each map's WorkSpaceIdentifier is overwritten in memory with its project's
                // identifier before conversion, so every uploaded file names the project it was
                // collected under.
                maps.ForEach(map => map.WorkSpaceIdentifier = workSpaceModel.identifier);
                uploadDataInfo.ServerMapModels.AddRange(maps.ToEntityList());
                // Maps whose nodes were never loaded (RootNodeModel null) get their nodes from a
                // NodeRepository on its default database. Loaded maps use their nodes in memory.
                uploadDataInfo.ServerNodeModels.AddRange(maps.SelectMany(map => map.RootNodeModel == null
                    ? nodeRepository.GetNodeModelsByMap(map) : map.GetNodeModels().ToList()).ToList().ToEntityList());
            }
            // The project rows are converted after all files and nodes have been collected.
            uploadDataInfo.ServerSpaceModels.AddRange(workSpaceModels.ToEntityList());
            UploadFileData(User.Instance, uploadDataInfo, out var result);
            // The state is collapsed to "200" or "500". An exception from Post propagates instead,
            // and progress is not called.
            state = result.Success ? "200" : "500";
            // Progress is reported once, at 100, and only after the upload returns.
            progress?.Invoke(100);
        }

        public void UploadTableDataTest()
        {
            // Sends an empty upload and discards the result.
            UploadFileData(User.Instance, new UploadDataInfo(), out _);
        }

        public void DeleteCloudData(List<string> workspaceIds)
        {
            // The reply is ignored, while a request error still throws.
            Post("DeleteCloudData", new { token = User.Instance.token, workspaceIds });
        }

        #endregion

        #region 云端回收站

        public bool RequestRecycleData(List<string> workspaceIds, List<string> fileIds)
        {
            return Succeeded("RequestRecycleData", new { token = User.Instance.token, workspaceIds, fileIds });
        }

        public bool RestoreDataRecycle(List<string> workspaceIds, List<string> fileIds)
        {
            return Succeeded("RestoreDataRecycle", new { token = User.Instance.token, workspaceIds, fileIds });
        }

        public bool DeleteRecycle(List<string> workspaceIds, List<string> fileIds)
        {
            return Succeeded("DeleteRecycle", new { token = User.Instance.token, workspaceIds, fileIds });
        }

        /// <summary>
        /// 回收站操作是否成功：调用方只看结果，网络或服务端出错也算失败
        /// </summary>
        private static bool Succeeded(string method, object body)
        {
            try
            {
                // Any failure, including the "500" exception from Post, becomes false.
                return State(Post(method, body)) == "200";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public List<CloudRecycleItem> RequestCloudRecycleList(ref string state)
        {
            // Null when the reply has no "data" key.
            return Get<List<CloudRecycleItem>>(Post("RequestCloudRecycleList", new { token = User.Instance.token }, ref state), "data");
        }

        public List<CloudRecycleItem> RequestDataRecycleList()
        {
            string state = null;
            // Never null. The state is discarded.
            return RequestCloudRecycleList(ref state) ?? new List<CloudRecycleItem>();
        }

        public bool RequestDataRecycleDownload(List<string> workspaceIds, List<string> fileIds, out List<ServerSpaceModel> spaceModels,
            out List<ServerMapModel> mapModels, out List<ServerNodeModel> nodeModels)
        {
            // Null lists are replaced with empty ones. The out lists are filled even when the
            // method returns false.
            var model = Post("RequestDataRecycleDownload", new { token = User.Instance.token, workspaceIds, fileIds }).ToObject<DownloadModel>();
            spaceModels = model.tworkspaces ?? new List<ServerSpaceModel>();
            mapModels = model.tfiles ?? new List<ServerMapModel>();
            nodeModels = model.tnodes ?? new List<ServerNodeModel>();
            return model.state == "200";
        }

        public void DownloadCloudRecycleFile(List<string> fileIds, ref HttpWebRequest httpWebRequest, DataDownloadCallBack callBack)
        {
            // The caller's variable receives the request and can abort it.
            Download<DownloadModel>("DownloadCloudRecycleFile", new { token = User.Instance.token, identifiers = fileIds }, ref httpWebRequest, callBack.Invoke);
        }

        #endregion

        #region 备份

        public CloudBackupInfo RequestCloudBackupInfo(User user)
        {
            // The reply is mapped without checking its state; callers read the state field.
            return Post("RequestCloudBackupInfo", new { token = user.token }).ToObject<CloudBackupInfo>();
        }

        public void BackupCloudData(User user, ref string state)
        {
            Post("BackupCloudData", new { token = user.token }, ref state);
        }

        public void RestoreCloudHistoryData(User user, CloudDataRestoreInfo dataRestoreInfo, ref string state, out string uploadTime)
        {
            // lineId and identifiers are sent as top-level keys. The upload time is read even when
            // the state is not "200".
            var reply = Post("RestoreCloudHistoryData", new { token = user.token, dataRestoreInfo.lineId, dataRestoreInfo.identifiers }, ref state);
            uploadTime = (string)reply["uploadTime"];
        }

        public CloudBackupProjectInfo RequestDataBackupProjectList(User user, ref HttpWebRequest httpWebRequest, string lineId)
        {
            // The caller gets an abortable handle, and no progress is reported.
            return Post("RequestDataBackupProjectList", new { token = user.token, lineId }, ref httpWebRequest, null).ToObject<CloudBackupProjectInfo>();
        }

        public CloudBackupFileInfo RequestDataBackupFileInfo(User user, ref HttpWebRequest httpWebRequest, string fileId)
        {
            return Post("RequestDataBackupFileInfo", new { token = user.token, fileId }, ref httpWebRequest, null).ToObject<CloudBackupFileInfo>();
        }

        #endregion

        #region 图片

        /// <summary>
        /// 上传图片文件，返回服务端的 JSON（ImageUploadResult）
        /// </summary>
        public string UploadImageData(User user, List<ImageRecord> imageRecords)
        {
            var images = imageRecords.Select(record =>
            {
                // Each image sends the record's serialized fields plus fileName and the whole file
                // as base64. The Select is lazy, so files are read during serialization inside
                // Post, and a missing file surfaces as "500".
                var image = JObject.FromObject(record);
                image["fileName"] = Path.GetFileName(record.imagePath);
                image["data"] = Convert.ToBase64String(File.ReadAllBytes(record.imagePath));
                return image;
            });
            // Returns the full reply as compact JSON, state included.
            return Post("UploadImageData", new { token = user.token, images }).ToString(Formatting.None);
        }

        /// <summary>
        /// 在云端复制已有图片，返回服务端的 JSON（ImageCloneResult）
        /// </summary>
        public string UploadImageDataWithoutBinary(User user, List<ImageRecord> imageRecords)
        {
            // Only the records are sent, with no file bytes.
            return Post("UploadImageDataWithoutBinary", new { token = user.token, images = imageRecords }).ToString(Formatting.None);
        }

        public Dictionary<string, List<CloudImageURI>> RequestImageURIs(List<MapModel> mapModels, ref HttpWebRequest httpWebRequest, out DataRequestResult dataRequestResult)
        {
            var reply = Post("RequestImageURIs", new { token = User.Instance.token, mapIdentifiers = mapModels.Select(m => m.Identifier) }, ref httpWebRequest, null);
            dataRequestResult = new DataRequestResult { State = State(reply) };
            // Empty when the reply has no "data" key.
            return Get<Dictionary<string, List<CloudImageURI>>>(reply, "data") ?? new Dictionary<string, List<CloudImageURI>>();
        }

        public void DownloadImage(string url, string path)
        {
            // Uses WebClient directly rather than Post, so failures surface as WebException rather
            // than "500".
            using (var client = new WebClient())
            {
                client.DownloadFile(url, path);
            }
        }

        #endregion

        #region 教师与知识库

        public string TeacherLogin(ref string state)
        {
            // Returns the reply's token, or null when it has none.
            return (string)Post("TeacherLogin", new { token = User.Instance.token }, ref state)["token"];
        }

        public List<SchoolInfo> GetStudentList(ref string state)
        {
            // Null when the reply has no "data" key.
            return Get<List<SchoolInfo>>(Post("GetStudentList", new { token = User.Instance.token }, ref state), "data");
        }

        /// <summary>
        /// 学生的工作空间和地图列表；失败时（含网络出错，state 为 "500"）返回 null
        /// </summary>
        public DownloadModel GetStudentTfileList(string token, string studentId, ref string state)
        {
            DownloadModel model;
            try
            {
                // Catches the "500" exception so this call reports failure through state instead
                // of throwing.
                model = Post("GetStudentTfileList", new { token, studentId }).ToObject<DownloadModel>();
            }
            catch (Exception)
            {
                state = "500";
                return null;
            }
            state = model.state;
            // state is always set. The model is returned only on "200".
            return state == "200" ? model : null;
        }

        public List<NodeModel> DownloadStudentTfile(string token, string studentId, string mapId, ref string state)
        {
            // The nodes from "tnodes" are converted to local models. The result is null when the
            // key is missing.
            return Get<List<ServerNodeModel>>(Post("DownloadStudentTfile", new { token, studentId, mapId }, ref state), "tnodes")?.ToModelList();
        }

        public string KnowledgeSnycRightVerify()
        {
            return State(Post("KnowledgeSnycRightVerify", new { token = User.Instance.token }));
        }

        public List<string> RequestKnowledgeLibDirectory(User user, ref string state)
        {
            // Null when the reply has no "data" key.
            return Get<List<string>>(Post("RequestKnowledgeLibDirectory", new { token = user.token }, ref state), "data");
        }

        public List<KnowledgeUploadResultModel> UploadKnowledgeLib(User user, string directory, string source, List<Dictionary<string, string>> maps, ref string state)
        {
            // Each dictionary in maps is sent as a JSON object.
            return Get<List<KnowledgeUploadResultModel>>(Post("UploadKnowledgeLib", new { token = user.token, directory, source, maps }, ref state), "data");
        }

        #endregion

        #region 版本、反馈与QQ群

        /// <summary>
        /// 返回服务端的 JSON：state, edition, content, force, url
        /// </summary>
        public string GetServerVersion(string channel)
        {
            // Returns the whole reply as compact JSON.
            return Post("GetServerVersion", new { channel }).ToString(Formatting.None);
        }

        public UpdateInformation GetUpdateInformation(DownloadChannel channel)
        {
            // The enum is sent by name; for example, DownloadChannel.external is sent as
            // "external".
            var reply = Post("GetUpdateInformation", new { channel = channel.ToString() });
            // Null unless the state is "200". Errors still throw here, unlike in GetQQInfo.
            return State(reply) == "200" ? reply.ToObject<UpdateInformation>() : null;
        }

        public string SendFeedBack2Server(string feedback, string contact, string appName, string product, string platform, string deviceId,
            string version, string country, string language)
        {
            // Only the state string is returned.
            return State(Post("SendFeedBack2Server", new { feedback, contact, appName, product, platform, deviceId, version, country, language }));
        }

        /// <summary>
        /// 产品交流QQ群号及群二维码图片地址；没有或云端无应答时返回 null（调用方此时沿用保存的群号）
        /// </summary>
        public QQInfo GetQQInfo()
        {
            try
            {
                // A null body is sent as {}.
                var reply = Post("GetQQInfo", null);
                return State(reply) == "200" ? reply.ToObject<QQInfo>() : null;
            }
            catch (Exception)
            {
                // A request error gives null, the same result as a missing group.
                return null;
            }
        }

        #endregion
    }

    /// <summary>
    /// 产品交流QQ群：群号与群二维码图片地址
    /// </summary>
    public class QQInfo
    {
        public string qq { get; set; }
        public string url { get; set; }
    }
}

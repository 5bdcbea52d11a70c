// Stand-in for the sign-in service and the cloud that Business.ICloud.ServerHelp talks to (accounts, sync, images,
// recycle bin, backups, teacher view, knowledge library, version info, feedback). It serves 127.0.0.1 only and does the
// work itself, in memory and in its data folder.
//
// Start: mono CloudServer.exe PORT [DATADIR]   (DATADIR defaults to ./clouddata)
//        or in-process: var s = new CloudServer.CloudService(); s.Start(port, dir); ... s.Stop();  (port 0 picks a free one, see Port)
//
// PROTOCOL. Every call is POST http://127.0.0.1:PORT/api/<ServerHelp method name> (name case-insensitive) with a UTF-8 JSON
// object body; the reply is a JSON object with at least "state": "200" ok, other codes below, "500" server error (HTTP 500).
// An unknown endpoint answers HTTP 404. Calls marked [T] carry "token" (from a login) in the body; an unknown or missing
// token gives state "204" (login expired). Tokens never expire; each login adds one. Times are "yyyy-MM-dd HH:mm:ss".
//
// Accounts
//   GetVerifyCode      {email, type: 1 register | 2 reset} -> {state}  201 bad email (or type 2 not registered), 202 registered.
//                      The 6-digit code is printed to the console; it lives 5 minutes.
//   CheckVerifyCode    {email, code} -> {state, tempToken}  201 bad email, 202 no code, 203 expired, 205 wrong code. tempToken lives 30 min.
//   UserRegister       {email, password, tempToken} -> {state, token}  201 bad email, 204 registered, 301 temp token unknown or
//   ResetPassword      {email, password, tempToken} -> {state, token}      expired, 302 temp token of another email, 303 of the other type
//                                                                           (reset: 201 also when not registered)
//   UserLogIn          {email, password} -> {state, token, name}  201 no such user, 202 wrong password
//   ShareAccountLogIn  {email, password} -> same; creates the shared account on its first login and marks it shared;
//                      201 for an email that holds a personal account
//   UserTokenLogin / SharedTokenLogin [T] -> {state, name}
//   ChangePassword     {email, oldPassword, password} -> {state}  201 bad email, 203 not registered, 202 wrong old password
//   GetSchoolInfo [T]  -> {state, data: {name, school, classes, entranceYear, identity (1 teacher, 2 student), email} | null}
//   GetSpecialWebUrl [T] -> {state, url}  (web.json)
// Cloud data. Stored objects are the client's server entities, kept as sent; the keys read (any letter case) are
//   workspace: identifier, name; map: identifier, workSpaceIdentifier, parentIdentifier (sub-map); node: identifier, mapIdentifier.
//   Upload and restores set "uploadTime" on workspaces and maps. Lists come as tworkspaces / tfiles / tnodes.
//   RequestProjectList [T] -> {state, data: [{name, identifier}]} (workspaces)
//   RequestProjectData [T] {identifiers: [workspaceId]} -> {state, tworkspaces, tfiles, tnodes}
//   RequestDataInfoList [T] {workspaceIds: [..] | null or [] (all)} -> {state, tworkspaces, tfiles (no nodes), weights}
//                      weights: the account's data version, raised by every change.
//   UploadFileData [T] {weights, tworkspaces, tfiles, tnodes} -> {state, uploadTime, email, weights}
//                      Objects replace those with the same identifier; the nodes sent for a map replace all its nodes.
//                      Uploading a workspace drops its delete record.
//   DownloadCloudFile [T] {identifiers: [mapId]} -> {state, tfiles, tnodes} (just those maps)
//   RequestUsersCloudDataInfo [T] -> {state, tworkspaces, tfiles, tnodes} (everything)
//   RequestWorkspaceDelRecords [T] -> {state, data: [{identifier, name, delType: 0 (DelType.Workspace), uploadTime}]}
//   DeleteCloudData [T] {workspaceIds} -> {state}  deletes them for good and records their deletion
// Recycle bin (a workspace goes with its maps, a map with its sub-maps, each with their nodes)
//   RequestRecycleData / RestoreDataRecycle / DeleteRecycle [T] {workspaceIds, fileIds} -> {state}  201 when an id was not
//                      found. Recycling a workspace records its deletion, restoring drops the record.
//   RequestCloudRecycleList [T] -> {state, data: [{type: 1 workspace | 2 file, identifier,
//                      recycleTime, tworkspace, tfiles}]}
//   RequestDataRecycleDownload / DownloadCloudRecycleFile [T] {workspaceIds, fileIds, identifiers} -> {state, tworkspaces,
//                      tfiles, tnodes}: a recycled item whole, or a single map (with its nodes) found inside one.
// Backups
//   BackupCloudData [T] -> {state, lineId}   snapshot of the account's cloud data
//   RequestCloudBackupInfo [T] -> {state, userDataBackups: [{lineId, backupTime}]} (newest first)
//   RestoreCloudHistoryData [T] {lineId, identifiers: [workspaceId or mapId] (empty: all)} -> {state, uploadTime}  201 no backup.
//                      A whole restore makes the data equal to the backup and records the deletion of newer workspaces.
//   RequestDataBackupProjectList [T] {lineId} -> {state, tworkspaces, tfiles}  (remembers lineId for the next call)
//   RequestDataBackupFileInfo [T] {fileId, lineId (optional: the last one listed)} -> {state, tnodes}
// Images (files in DATADIR/images/<email>/, served by GET /images/<email>/<name>; the url holds the account)
//   UploadImageData [T] {images: [{identifier (node id), fileName, data (base64), ...}]} -> {state, token, imageNameMap: {fileName: url}}
//   UploadImageDataWithoutBinary [T] {images: [{identifier (node id), srcImageUrl, ...}]} -> {state, token, imageMap: {nodeId:
//                      the record sent, srcImageUrl now the copy's url}}  (a missing source leaves the node out)
//   RequestImageURIs [T] {mapIdentifiers} -> {state, data: {mapId: [{identifier (node id), imageUrl}]}}  (stored nodes of the map
//                      whose node id had an image uploaded or cloned)
// Teacher (DATADIR/teacher.json, optional, read at start; its accounts are created when missing):
//   {"email", "password", "name", "school", "knowledgeRight": true, "classes": [{"name", "entranceYear",
//    "students": [{"email", "password", "name"}]}]}.  A student's userId is the student's email.
//   TeacherLogin [T] -> {state, token}  201 not the teacher
//   GetStudentList [T] -> {state, data: [{schoolName, classInfo: [{className, entranceYear, students: [{userId, name}]}]}]}
//   GetStudentTfileList [T] {studentId} -> {state, tworkspaces, tfiles}        201 not the teacher or not a student
//   DownloadStudentTfile [T] {studentId, mapId} -> {state, tnodes}
// Knowledge library (DATADIR/knowledge.json {directories, uploads})
//   KnowledgeSnycRightVerify [T] -> {state}  200 for the teacher with knowledgeRight and for shared accounts, else 201
//   RequestKnowledgeLibDirectory [T] -> {state, data: [directory]}
//   UploadKnowledgeLib [T] {directory, source, maps: [{identifier, rootNodeIdentifier, name}]} -> {state, data: [{identifier,
//                      state}]}  call 201 without the right; item 201 for an unknown directory. Keeps the map's stored nodes.
// Other (no token)
//   GetServerVersion / GetUpdateInformation {channel} -> {state, edition, content, force ("1" forced), url}  (version.json)
//   SendFeedBack2Server {feedback, contact, appName, product, platform, deviceId, version, country, language} -> {state}
//                      (appended as a JSON line to feedback.txt)
//   GetQQInfo -> {state, qq, url}  (qq.json; 201 while qq is empty)
//   GET /config.txt -> version.json as it is, {edition, url, force, content}: the update check of the student version (App.config
//                      UpdateConfigUrl).
// version.json, qq.json, web.json and knowledge.json are written with defaults when missing; "{base}" in the first three
// becomes http://127.0.0.1:PORT. Accounts and their data: DATADIR/accounts/<email>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// 云端服务替身：HttpListener 上的 JSON 接口
    /// </summary>
    public class CloudService
    {
        private const string Expired = "204";
        private readonly object locker = new object();
        private readonly Dictionary<string, JObject> accounts = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Tuple<string, int, DateTime>> codes = new Dictionary<string, Tuple<string, int, DateTime>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Tuple<string, int, DateTime>> tempTokens = new Dictionary<string, Tuple<string, int, DateTime>>();
        private readonly Dictionary<string, Func<JObject, JObject>> handlers;
        private readonly Random random = new Random();
        private HttpListener listener;
        private string dataDir;
        private string baseUrl;
        private JObject teacher;
        private JObject knowledge;

        public int Port { get; private set; }

        public string DataDir => dataDir;

        public CloudService()
        {
            Func<JObject, JObject> version = r => Reply("200", ReadData("version.json"));
            Func<JObject, JObject> recycleDownload = WithAccount(RecycleDownload);
            Func<JObject, JObject> tokenLogin = WithAccount((a, r) => Reply("200", "name", a["name"]));
            handlers = new Dictionary<string, Func<JObject, JObject>>(StringComparer.OrdinalIgnoreCase)
            {
                ["GetVerifyCode"] = GetVerifyCode,
                ["CheckVerifyCode"] = CheckVerifyCode,
                ["UserRegister"] = r => SetPassword(r, 1),
                ["ResetPassword"] = r => SetPassword(r, 2),
                ["UserLogIn"] = r => LogIn(r, false),
                ["ShareAccountLogIn"] = r => LogIn(r, true),
                ["UserTokenLogin"] = tokenLogin,
                ["SharedTokenLogin"] = tokenLogin,
                ["ChangePassword"] = ChangePassword,
                ["GetSchoolInfo"] = WithAccount((a, r) => Reply("200", "data", SchoolInfo(a))),
                ["GetSpecialWebUrl"] = WithAccount((a, r) => Reply("200", "url", Str(ReadData("web.json"), "url"))),
                ["RequestProjectList"] = WithAccount((a, r) => Reply("200", "data", new JArray(Section(Store(a), "workspaces").Properties()
                    .Select(p => new JObject { ["name"] = Str(p.Value, "name"), ["identifier"] = p.Name })))),
                ["RequestProjectData"] = WithAccount((a, r) => Flat(Take(Store(a), Ids(r, "identifiers"), null, false), true, Reply("200"))),
                ["RequestDataInfoList"] = WithAccount((a, r) => Flat(Ids(r, "workspaceIds").Count == 0 ? Store(a) : Take(Store(a), Ids(r, "workspaceIds"), null, false),
                    false, Reply("200", "weights", a["weights"].ToString()))),
                ["UploadFileData"] = WithAccount(Upload, true),
                ["DownloadCloudFile"] = WithAccount((a, r) => Flat(Take(Store(a), null, Ids(r, "identifiers"), false, false), true, Reply("200"))),
                ["RequestUsersCloudDataInfo"] = WithAccount((a, r) => Flat(Store(a), true, Reply("200"))),
                ["RequestWorkspaceDelRecords"] = WithAccount((a, r) => Reply("200", "data", a["delRecords"])),
                ["DeleteCloudData"] = WithAccount(DeleteCloudData, true),
                ["RequestRecycleData"] = WithAccount(Recycle, true),
                ["RestoreDataRecycle"] = WithAccount(RestoreRecycle, true),
                ["DeleteRecycle"] = WithAccount(DeleteRecycle, true),
                ["RequestCloudRecycleList"] = WithAccount(RecycleList),
                ["RequestDataRecycleDownload"] = recycleDownload,
                ["DownloadCloudRecycleFile"] = recycleDownload,
                ["BackupCloudData"] = WithAccount(Backup, true),
                ["RequestCloudBackupInfo"] = WithAccount((a, r) => Reply("200", "userDataBackups", new JArray(((JArray)a["backups"]).Reverse()
                    .Select(b => new JObject { ["lineId"] = b["lineId"], ["backupTime"] = b["backupTime"] })))),
                ["RestoreCloudHistoryData"] = WithAccount(RestoreBackup, true),
                ["RequestDataBackupProjectList"] = WithAccount(BackupProjectList, true),
                ["RequestDataBackupFileInfo"] = WithAccount(BackupFileInfo),
                ["UploadImageData"] = WithAccount(UploadImages, true),
                ["UploadImageDataWithoutBinary"] = WithAccount(CloneImages, true),
                ["RequestImageURIs"] = WithAccount(ImageURIs),
                ["TeacherLogin"] = WithAccount((a, r) => IsTeacher(a) ? Reply("200", "token", Str(r, "token")) : Reply("201")),
                ["GetStudentList"] = WithAccount(StudentList),
                ["GetStudentTfileList"] = WithAccount((a, r) => Student(a, r) is JObject s ? Flat(Store(s), false, Reply("200")) : Reply("201")),
                ["DownloadStudentTfile"] = WithAccount((a, r) => Student(a, r) is JObject s
                    ? Reply("200", "tnodes", Section(Store(s), "nodes")[Str(r, "mapId") ?? ""] ?? new JArray()) : Reply("201")),
                ["KnowledgeSnycRightVerify"] = WithAccount((a, r) => Reply(KnowledgeRight(a) ? "200" : "201")),
                ["RequestKnowledgeLibDirectory"] = WithAccount((a, r) => Reply("200", "data", knowledge["directories"])),
                ["UploadKnowledgeLib"] = WithAccount(UploadKnowledge),
                ["GetServerVersion"] = version,
                ["GetUpdateInformation"] = version,
                ["SendFeedBack2Server"] = Feedback,
                ["GetQQInfo"] = r => { var q = ReadData("qq.json"); return string.IsNullOrEmpty(Str(q, "qq")) ? Reply("201") : Reply("200", q); },
            };
        }

        public static void Main(string[] args)
        {
            var service = new CloudService();
            string dir = args.Length > 1 ? args[1] : "clouddata";
            service.Start(int.Parse(args[0]), dir);
            Console.WriteLine("CloudServer (stand-in for the cloud) on http://127.0.0.1:{0}/, data in {1}", service.Port, Path.GetFullPath(dir));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port, string dataDir)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            this.dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(this.dataDir, "accounts"));
            Directory.CreateDirectory(Path.Combine(this.dataDir, "images"));
            foreach (var file in Directory.GetFiles(Path.Combine(this.dataDir, "accounts"), "*.json"))
            {
                var account = JObject.Parse(File.ReadAllText(file));
                accounts[(string)account["email"]] = account;
                foreach (var token in account["tokens"])
                {
                    tokens[(string)token] = (string)account["email"];
                }
            }
            Default("version.json", new JObject { ["edition"] = "1.0.0", ["content"] = "", ["force"] = "0", ["url"] = "" });
            Default("qq.json", new JObject { ["qq"] = "", ["url"] = "" });
            Default("web.json", new JObject { ["url"] = "" });
            Default("knowledge.json", new JObject { ["directories"] = new JArray("高中数学"), ["uploads"] = new JArray() });
            knowledge = JObject.Parse(File.ReadAllText(Path.Combine(this.dataDir, "knowledge.json")));
            string teacherFile = Path.Combine(this.dataDir, "teacher.json");
            teacher = File.Exists(teacherFile) ? JObject.Parse(File.ReadAllText(teacherFile)) : null;
            foreach (var person in teacher == null ? new JObject[0] : new[] { teacher }.Concat(Students()))
            {
                if (!accounts.ContainsKey(Str(person, "email")))
                {
                    Save(NewAccount(Str(person, "email"), Str(person, "password"), Str(person, "name")));
                }
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener?.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] body = null;
                if (path.StartsWith("/images/"))
                {
                    string file = LocalImage(path);
                    if (file != null && File.Exists(file))
                    {
                        body = File.ReadAllBytes(file);
                        response.ContentType = "application/octet-stream";
                    }
                }
                else if (path == "/config.txt")
                {
                    lock (locker)
                    {
                        baseUrl = "http://" + context.Request.Url.Authority;
                        body = Encoding.UTF8.GetBytes(ReadData("version.json").ToString(Formatting.None));
                    }
                    response.ContentType = "application/json; charset=utf-8";
                }
                else if (path.StartsWith("/api/") && handlers.TryGetValue(path.Substring(5), out var handler))
                {
                    string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var request = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                    JObject result;
                    lock (locker)
                    {
                        baseUrl = "http://" + context.Request.Url.Authority;
                        result = handler(request);
                    }
                    body = Encoding.UTF8.GetBytes(result.ToString(Formatting.None));
                    response.ContentType = "application/json; charset=utf-8";
                }
                if (body == null)
                {
                    response.StatusCode = 404;
                    body = new byte[0];
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                try
                {
                    response.StatusCode = 500;
                    byte[] body = Encoding.UTF8.GetBytes(Reply("500").ToString(Formatting.None));
                    response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        #region 工具

        /// <summary>
        /// 需要登录的接口：按 token 找到账号，找不到时返回 204（登录已过期）
        /// </summary>
        private Func<JObject, JObject> WithAccount(Func<JObject, JObject, JObject> handler, bool save = false)
        {
            return request =>
            {
                string email;
                if (!tokens.TryGetValue(Str(request, "token") ?? "", out email))
                {
                    return Reply(Expired);
                }
                var account = accounts[email];
                var result = handler(account, request);
                if (save)
                {
                    Save(account);
                }
                return result;
            };
        }

        private static JObject Reply(string state, params object[] pairs)
        {
            var result = new JObject { ["state"] = state };
            for (int i = 0; i < pairs.Length; i += 2)
            {
                result[(string)pairs[i]] = pairs[i + 1] as JToken ?? (pairs[i + 1] == null ? JValue.CreateNull() : JToken.FromObject(pairs[i + 1]));
            }
            return result;
        }

        /// <summary>
        /// 状态加上一个数据文件的全部字段
        /// </summary>
        private static JObject Reply(string state, JObject fields)
        {
            var result = Reply(state);
            result.Merge(fields);
            return result;
        }

        private static JToken Get(JToken o, string key) => (o as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase);

        private static string Str(JToken o, string key)
        {
            var value = Get(o, key);
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }

        private static void Set(JObject o, string key, JToken value)
        {
            var property = o.Properties().FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
            if (property != null)
            {
                property.Value = value;
            }
            else
            {
                o[key] = value;
            }
        }

        private static IEnumerable<JObject> Arr(JToken o, string key) => (Get(o, key) as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

        private static List<string> Ids(JToken o, string key) => (Get(o, key) as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>();

        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        private static bool IsEmail(string value) => value != null && Regex.IsMatch(value, @"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");

        private JObject ReadData(string name) => JObject.Parse(File.ReadAllText(Path.Combine(dataDir, name)).Replace("{base}", baseUrl));

        private void Default(string name, JObject content)
        {
            string file = Path.Combine(dataDir, name);
            if (!File.Exists(file))
            {
                File.WriteAllText(file, content.ToString());
            }
        }

        private string LocalImage(string url)
        {
            int index = url.IndexOf("/images/", StringComparison.Ordinal);
            string relative = index < 0 ? ".." : Uri.UnescapeDataString(url.Substring(index + 8));
            return relative.Contains("..") ? null : Path.Combine(dataDir, "images", relative);
        }

        #endregion

        #region 账号

        private JObject NewAccount(string email, string password, string name)
        {
            var account = new JObject
            {
                ["email"] = email, ["password"] = password, ["name"] = name ?? email.Split('@')[0], ["shared"] = false,
                ["tokens"] = new JArray(), ["weights"] = 0, ["data"] = NewStore(), ["delRecords"] = new JArray(),
                ["recycle"] = new JArray(), ["backups"] = new JArray(), ["images"] = new JObject(),
            };
            accounts[email] = account;
            return account;
        }

        private void Save(JObject account)
        {
            string email = (string)account["email"];
            string name = string.Concat(email.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            File.WriteAllText(Path.Combine(dataDir, "accounts", name + ".json"), account.ToString(Formatting.None));
        }

        private string NewToken(JObject account)
        {
            string token = Guid.NewGuid().ToString("N");
            ((JArray)account["tokens"]).Add(token);
            tokens[token] = (string)account["email"];
            Save(account);
            return token;
        }

        private JObject GetVerifyCode(JObject request)
        {
            string email = Str(request, "email");
            int.TryParse(Str(request, "type"), out int type);
            bool registered = email != null && accounts.ContainsKey(email);
            if (!IsEmail(email) || (type != 1 && type != 2) || (type == 2 && !registered))
            {
                return Reply("201");
            }
            if (type == 1 && registered)
            {
                return Reply("202");
            }
            string code = random.Next(0, 1000000).ToString("D6");
            codes[email] = Tuple.Create(code, type, DateTime.Now.AddMinutes(5));
            Console.WriteLine("验证码 / verify code for {0} (type {1}): {2}", email, type, code);
            return Reply("200");
        }

        private JObject CheckVerifyCode(JObject request)
        {
            string email = Str(request, "email");
            if (!IsEmail(email))
            {
                return Reply("201");
            }
            if (!codes.TryGetValue(email, out var code))
            {
                return Reply("202");
            }
            if (code.Item3 < DateTime.Now)
            {
                codes.Remove(email);
                return Reply("203");
            }
            if (code.Item1 != Str(request, "code"))
            {
                return Reply("205");
            }
            codes.Remove(email);
            string tempToken = Guid.NewGuid().ToString("N");
            tempTokens[tempToken] = Tuple.Create(email, code.Item2, DateTime.Now.AddMinutes(30));
            return Reply("200", "tempToken", tempToken);
        }

        /// <summary>
        /// 注册（type 1）或重置密码（type 2）
        /// </summary>
        private JObject SetPassword(JObject request, int type)
        {
            string email = Str(request, "email"), password = Str(request, "password");
            bool registered = email != null && accounts.ContainsKey(email);
            if (!IsEmail(email) || string.IsNullOrEmpty(password) || (type == 2 && !registered))
            {
                return Reply("201");
            }
            if (type == 1 && registered)
            {
                return Reply("204");
            }
            string tempToken = Str(request, "tempToken") ?? "";
            if (!tempTokens.TryGetValue(tempToken, out var temp) || temp.Item3 < DateTime.Now)
            {
                return Reply("301");
            }
            if (!string.Equals(temp.Item1, email, StringComparison.OrdinalIgnoreCase))
            {
                return Reply("302");
            }
            if (temp.Item2 != type)
            {
                return Reply("303");
            }
            tempTokens.Remove(tempToken);
            var account = registered ? accounts[email] : NewAccount(email, password, null);
            account["password"] = password;
            return Reply("200", "token", NewToken(account));
        }

        private JObject LogIn(JObject request, bool share)
        {
            string email = Str(request, "email") ?? "";
            accounts.TryGetValue(email, out var account);
            if (account == null && share && IsEmail(email))
            {
                account = NewAccount(email, Str(request, "password"), null);
                account["shared"] = true;
            }
            // 个人账号不能以共享账号登录
            if (account == null || (share && !(bool)account["shared"]))
            {
                return Reply("201");
            }
            if ((string)account["password"] != Str(request, "password"))
            {
                return Reply("202");
            }
            return Reply("200", "token", NewToken(account), "name", account["name"]);
        }

        private JObject ChangePassword(JObject request)
        {
            string email = Str(request, "email");
            if (!IsEmail(email))
            {
                return Reply("201");
            }
            if (!accounts.TryGetValue(email, out var account))
            {
                return Reply("203");
            }
            if ((string)account["password"] != Str(request, "oldPassword"))
            {
                return Reply("202");
            }
            account["password"] = Str(request, "password");
            Save(account);
            return Reply("200");
        }

        #endregion

        #region 云端数据

        // A store holds workspaces {id: obj}, maps {id: obj} and nodes {mapId: [obj]}: the live data of an account, a
        // recycled item, a backup.
        private static JObject NewStore() => new JObject { ["workspaces"] = new JObject(), ["maps"] = new JObject(), ["nodes"] = new JObject() };

        private static JObject Section(JObject store, string kind) => (JObject)store[kind];

        private static JObject Store(JObject account) => (JObject)account["data"];

        /// <summary>
        /// 取出（remove 时移走）工作空间及其全部地图、地图（descend 时连同子图）以及这些地图的节点
        /// </summary>
        private static JObject Take(JObject store, IEnumerable<string> workspaceIds, IEnumerable<string> mapIds, bool remove, bool descend = true)
        {
            var part = NewStore();
            var workspaces = new HashSet<string>(workspaceIds ?? new string[0]);
            var maps = new HashSet<string>(mapIds ?? new string[0]);
            foreach (var map in Section(store, "maps").Properties())
            {
                if (workspaces.Contains(Str(map.Value, "workSpaceIdentifier")))
                {
                    maps.Add(map.Name);
                }
            }
            for (bool more = descend; more;)
            {
                more = false;
                foreach (var map in Section(store, "maps").Properties())
                {
                    if (!maps.Contains(map.Name) && maps.Contains(Str(map.Value, "parentIdentifier")))
                    {
                        more = maps.Add(map.Name);
                    }
                }
            }
            foreach (var id in workspaces.Where(id => id != null))
            {
                Move(store, part, "workspaces", id, remove);
            }
            foreach (var id in maps.Where(id => id != null))
            {
                Move(store, part, "maps", id, remove);
                Move(store, part, "nodes", id, remove);
            }
            return part;
        }

        private static void Move(JObject from, JObject to, string kind, string id, bool remove)
        {
            var value = Section(from, kind)[id];
            if (value != null)
            {
                Section(to, kind)[id] = value.DeepClone();
                if (remove)
                {
                    Section(from, kind).Remove(id);
                }
            }
        }

        /// <summary>
        /// 把 part 合入 store；time 不为空时写入工作空间和地图的 uploadTime
        /// </summary>
        private static void Put(JObject store, JObject part, string time)
        {
            foreach (var kind in new[] { "workspaces", "maps", "nodes" })
            {
                foreach (var property in Section(part, kind).Properties())
                {
                    var value = property.Value.DeepClone();
                    if (time != null && kind != "nodes")
                    {
                        Set((JObject)value, "uploadTime", time);
                    }
                    Section(store, kind)[property.Name] = value;
                }
            }
        }

        private static JObject Flat(JObject store, bool nodes, JObject result)
        {
            result["tworkspaces"] = new JArray(Section(store, "workspaces").Properties().Select(p => p.Value));
            result["tfiles"] = new JArray(Section(store, "maps").Properties().Select(p => p.Value));
            if (nodes)
            {
                result["tnodes"] = new JArray(Section(store, "nodes").Properties().SelectMany(p => p.Value));
            }
            return result;
        }

        private static void Changed(JObject account)
        {
            account["weights"] = (int)account["weights"] + 1;
        }

        private static void DelRecord(JObject account, string id, JToken workspace, string time)
        {
            Undelete(account, new[] { id });
            ((JArray)account["delRecords"]).Add(new JObject { ["identifier"] = id, ["name"] = Str(workspace, "name"), ["delType"] = 0, ["uploadTime"] = time });
        }

        private static void Undelete(JObject account, IEnumerable<string> ids)
        {
            var set = new HashSet<string>(ids);
            foreach (var record in account["delRecords"].Where(r => set.Contains((string)r["identifier"])).ToList())
            {
                record.Remove();
            }
        }

        private JObject Upload(JObject account, JObject request)
        {
            var part = NewStore();
            foreach (var workspace in Arr(request, "tworkspaces"))
            {
                Section(part, "workspaces")[Str(workspace, "identifier")] = workspace;
            }
            foreach (var map in Arr(request, "tfiles"))
            {
                Section(part, "maps")[Str(map, "identifier")] = map;
            }
            foreach (var group in Arr(request, "tnodes").GroupBy(n => Str(n, "mapIdentifier") ?? ""))
            {
                Section(part, "nodes")[group.Key] = new JArray(group);
            }
            string time = Now();
            Put(Store(account), part, time);
            Undelete(account, Section(part, "workspaces").Properties().Select(p => p.Name));
            Changed(account);
            return Reply("200", "uploadTime", time, "email", account["email"], "weights", account["weights"].ToString());
        }

        private JObject DeleteCloudData(JObject account, JObject request)
        {
            string time = Now();
            foreach (var id in Ids(request, "workspaceIds"))
            {
                var workspace = Section(Store(account), "workspaces")[id];
                if (workspace != null)
                {
                    DelRecord(account, id, workspace, time);
                    Take(Store(account), new[] { id }, null, true);
                }
            }
            Changed(account);
            return Reply("200");
        }

        #endregion

        #region 云端回收站

        private static IEnumerable<JObject> Recycled(JObject account) => ((JArray)account["recycle"]).OfType<JObject>();

        private static JObject Entry(JObject account, string id) => Recycled(account).FirstOrDefault(e => (string)e["identifier"] == id);

        private JObject Recycle(JObject account, JObject request)
        {
            string time = Now();
            bool all = true;
            foreach (var (ids, type) in new[] { (Ids(request, "workspaceIds"), 1), (Ids(request, "fileIds"), 2) })
            {
                foreach (var id in ids)
                {
                    var item = Section(Store(account), type == 1 ? "workspaces" : "maps")[id];
                    if (item == null)
                    {
                        all = false;
                        continue;
                    }
                    var part = type == 1 ? Take(Store(account), new[] { id }, null, true) : Take(Store(account), null, new[] { id }, true);
                    ((JArray)account["recycle"]).Add(new JObject { ["type"] = type, ["identifier"] = id, ["recycleTime"] = time, ["data"] = part });
                    if (type == 1)
                    {
                        DelRecord(account, id, item, time);
                    }
                }
            }
            Changed(account);
            return Reply(all ? "200" : "201");
        }

        private JObject RestoreRecycle(JObject account, JObject request)
        {
            string time = Now();
            bool all = true;
            foreach (var id in Ids(request, "workspaceIds").Concat(Ids(request, "fileIds")))
            {
                var entry = Entry(account, id);
                if (entry == null)
                {
                    all = false;
                    continue;
                }
                Put(Store(account), (JObject)entry["data"], time);
                entry.Remove();
                Undelete(account, new[] { id });
            }
            Changed(account);
            return Reply(all ? "200" : "201");
        }

        private JObject DeleteRecycle(JObject account, JObject request)
        {
            bool all = true;
            foreach (var id in Ids(request, "workspaceIds").Concat(Ids(request, "fileIds")))
            {
                var entry = Entry(account, id);
                all &= entry != null;
                entry?.Remove();
            }
            return Reply(all ? "200" : "201");
        }

        private JObject RecycleList(JObject account, JObject request)
        {
            return Reply("200", "data", new JArray(Recycled(account).Select(e => new JObject
            {
                ["type"] = e["type"], ["identifier"] = e["identifier"], ["recycleTime"] = e["recycleTime"],
                ["tworkspace"] = Section((JObject)e["data"], "workspaces").Properties().Select(p => p.Value).FirstOrDefault(),
                ["tfiles"] = new JArray(Section((JObject)e["data"], "maps").Properties().Select(p => p.Value)),
            })));
        }

        private JObject RecycleDownload(JObject account, JObject request)
        {
            var result = NewStore();
            foreach (var id in Ids(request, "workspaceIds").Concat(Ids(request, "fileIds")).Concat(Ids(request, "identifiers")))
            {
                var entry = Entry(account, id) ?? Recycled(account).FirstOrDefault(e => Section((JObject)e["data"], "maps")[id] != null);
                if (entry != null)
                {
                    Put(result, (string)entry["identifier"] == id ? (JObject)entry["data"] : Take((JObject)entry["data"], null, new[] { id }, false, false), null);
                }
            }
            return Flat(result, true, Reply("200"));
        }

        #endregion

        #region 备份

        private static JObject BackupOf(JObject account, string lineId) => account["backups"].OfType<JObject>().FirstOrDefault(b => (string)b["lineId"] == lineId);

        private JObject Backup(JObject account, JObject request)
        {
            string lineId = Guid.NewGuid().ToString("N");
            ((JArray)account["backups"]).Add(new JObject { ["lineId"] = lineId, ["backupTime"] = Now(), ["data"] = Store(account).DeepClone() });
            return Reply("200", "lineId", lineId);
        }

        private JObject RestoreBackup(JObject account, JObject request)
        {
            var backup = BackupOf(account, Str(request, "lineId"));
            if (backup == null)
            {
                return Reply("201");
            }
            string time = Now();
            var ids = Ids(request, "identifiers");
            var part = ids.Count == 0 ? (JObject)backup["data"] : Take((JObject)backup["data"], ids, ids, false);
            if (ids.Count == 0)
            {
                foreach (var workspace in Section(Store(account), "workspaces").Properties().Where(p => Section(part, "workspaces")[p.Name] == null).ToList())
                {
                    DelRecord(account, workspace.Name, workspace.Value, time);
                }
                account["data"] = NewStore();
            }
            Put(Store(account), part, time);
            Undelete(account, Section(part, "workspaces").Properties().Select(p => p.Name));
            Changed(account);
            return Reply("200", "uploadTime", time);
        }

        private JObject BackupProjectList(JObject account, JObject request)
        {
            var backup = BackupOf(account, Str(request, "lineId"));
            if (backup == null)
            {
                return Reply("201");
            }
            account["lastLineId"] = backup["lineId"];
            return Flat((JObject)backup["data"], false, Reply("200"));
        }

        private JObject BackupFileInfo(JObject account, JObject request)
        {
            var backup = BackupOf(account, Str(request, "lineId") ?? Str(account, "lastLineId"));
            if (backup == null)
            {
                return Reply("201");
            }
            return Reply("200", "tnodes", Section((JObject)backup["data"], "nodes")[Str(request, "fileId") ?? ""] ?? new JArray());
        }

        #endregion

        #region 图片

        /// <summary>
        /// 在账号图片目录下新建一个文件名，返回其相对地址 /images/&lt;email&gt;/&lt;name&gt;
        /// </summary>
        private string NewImage(JObject account, string nodeId, string extension, out string file)
        {
            string email = (string)account["email"], name = Guid.NewGuid().ToString("N") + extension;
            Directory.CreateDirectory(Path.Combine(dataDir, "images", email));
            file = Path.Combine(dataDir, "images", email, name);
            string relative = "/images/" + email + "/" + name;
            ((JObject)account["images"])[nodeId ?? ""] = relative;
            return baseUrl + relative;
        }

        private JObject UploadImages(JObject account, JObject request)
        {
            var nameMap = new JObject();
            foreach (var image in Arr(request, "images"))
            {
                string fileName = Str(image, "fileName") ?? "";
                string url = NewImage(account, Str(image, "identifier"), Path.GetExtension(fileName), out string file);
                File.WriteAllBytes(file, Convert.FromBase64String(Str(image, "data") ?? ""));
                nameMap[fileName] = url;
            }
            return Reply("200", "token", Str(request, "token"), "imageNameMap", nameMap);
        }

        private JObject CloneImages(JObject account, JObject request)
        {
            var imageMap = new JObject();
            foreach (var image in Arr(request, "images"))
            {
                string source = LocalImage(Str(image, "srcImageUrl") ?? "");
                if (source == null || !File.Exists(source))
                {
                    continue;
                }
                string nodeId = Str(image, "identifier") ?? "";
                string url = NewImage(account, nodeId, Path.GetExtension(source), out string file);
                File.Copy(source, file);
                var record = (JObject)image.DeepClone();
                Set(record, "srcImageUrl", url);
                imageMap[nodeId] = record;
            }
            return Reply("200", "token", Str(request, "token"), "imageMap", imageMap);
        }

        private JObject ImageURIs(JObject account, JObject request)
        {
            var images = (JObject)account["images"];
            var result = new JObject();
            foreach (var mapId in Ids(request, "mapIdentifiers"))
            {
                var nodes = Section(Store(account), "nodes")[mapId] ?? new JArray();
                result[mapId] = new JArray(nodes.Select(n => Str(n, "identifier")).Where(id => id != null && images[id] != null)
                    .Select(id => new JObject { ["identifier"] = id, ["imageUrl"] = baseUrl + (string)images[id] }));
            }
            return Reply("200", "data", result);
        }

        #endregion

        #region 教师、学生与知识库

        private IEnumerable<JObject> Classes() => Arr(teacher, "classes");

        private IEnumerable<JObject> Students() => Classes().SelectMany(c => Arr(c, "students"));

        private bool IsTeacher(JObject account) => teacher != null && string.Equals(Str(teacher, "email"), (string)account["email"], StringComparison.OrdinalIgnoreCase);

        private bool KnowledgeRight(JObject account) => (IsTeacher(account) && (bool?)Get(teacher, "knowledgeRight") == true) || (bool)account["shared"];

        private JObject SchoolInfo(JObject account)
        {
            string email = (string)account["email"];
            if (IsTeacher(account))
            {
                return new JObject
                {
                    ["name"] = account["name"], ["school"] = Str(teacher, "school"), ["classes"] = string.Join(",", Classes().Select(c => Str(c, "name"))),
                    ["entranceYear"] = "", ["identity"] = 1, ["email"] = email,
                };
            }
            var schoolClass = Classes().FirstOrDefault(c => Arr(c, "students").Any(s => string.Equals(Str(s, "email"), email, StringComparison.OrdinalIgnoreCase)));
            return schoolClass == null ? null : new JObject
            {
                ["name"] = account["name"], ["school"] = Str(teacher, "school"), ["classes"] = Str(schoolClass, "name"),
                ["entranceYear"] = Str(schoolClass, "entranceYear"), ["identity"] = 2, ["email"] = email,
            };
        }

        private JObject StudentList(JObject account, JObject request)
        {
            if (!IsTeacher(account))
            {
                return Reply("201");
            }
            var classInfo = new JArray(Classes().Select(c => new JObject
            {
                ["className"] = Str(c, "name"), ["entranceYear"] = Str(c, "entranceYear"),
                ["students"] = new JArray(Arr(c, "students").Select(s => new JObject { ["userId"] = Str(s, "email"), ["name"] = Str(s, "name") })),
            }));
            return Reply("200", "data", new JArray(new JObject { ["schoolName"] = Str(teacher, "school"), ["classInfo"] = classInfo }));
        }

        /// <summary>
        /// 老师自己班上的学生账号；否则为空
        /// </summary>
        private JObject Student(JObject account, JObject request)
        {
            string id = Str(request, "studentId") ?? "";
            bool own = IsTeacher(account) && Students().Any(s => string.Equals(Str(s, "email"), id, StringComparison.OrdinalIgnoreCase));
            return own && accounts.TryGetValue(id, out var student) ? student : null;
        }

        private JObject UploadKnowledge(JObject account, JObject request)
        {
            if (!KnowledgeRight(account))
            {
                return Reply("201");
            }
            string directory = Str(request, "directory");
            bool known = knowledge["directories"].Any(d => (string)d == directory);
            var uploads = (JArray)knowledge["uploads"];
            var results = new JArray();
            foreach (var map in Arr(request, "maps"))
            {
                string id = Str(map, "identifier");
                bool ok = known && id != null;
                if (ok)
                {
                    foreach (var old in uploads.Where(u => (string)u["identifier"] == id && (string)u["directory"] == directory).ToList())
                    {
                        old.Remove();
                    }
                    uploads.Add(new JObject
                    {
                        ["directory"] = directory, ["source"] = Str(request, "source"), ["identifier"] = id, ["rootNodeIdentifier"] = Str(map, "rootNodeIdentifier"),
                        ["name"] = Str(map, "name"), ["email"] = account["email"], ["uploadTime"] = Now(), ["tnodes"] = Section(Store(account), "nodes")[id] ?? new JArray(),
                    });
                }
                results.Add(new JObject { ["identifier"] = id, ["state"] = ok ? "200" : "201" });
            }
            File.WriteAllText(Path.Combine(dataDir, "knowledge.json"), knowledge.ToString());
            return Reply("200", "data", results);
        }

        #endregion

        private JObject Feedback(JObject request)
        {
            request["time"] = Now();
            File.AppendAllText(Path.Combine(dataDir, "feedback.txt"), request.ToString(Formatting.None) + Environment.NewLine);
            return Reply("200");
        }
    }
}

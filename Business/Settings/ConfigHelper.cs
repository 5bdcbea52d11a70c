/*
 * Persists settings as top-level keys in JSON files: machine-wide values go in the root folder's
 * config.json and per-account values in the account folder's config.json. Every read parses the
 * whole file and returns the caller's default when the file or key is missing. Every write rereads
 * the file, replaces one key and rewrites it, so other keys survive. A guest or empty account
 * resolves to the root folder, so its account settings share the machine settings file and are
 * kept apart only by key names. All file access goes through one process-wide lock.
 */
using System.Collections.Generic;
using System.IO;
using Business.BusinessModel;
using Business.Enum;
using Common;
using Infrastucture;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Business
{
    /// <summary>
    /// 本地设置：本机设置存于 根目录\config.json，账户设置存于 账户目录\config.json（游客的账户目录即根目录）
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// Serializes every read-modify-write cycle. The lock is reentrant, which WriteEntry relies
        /// on when it calls Read and Write while already holding it.
        /// </summary>
        private static readonly object fileLock = new object();

        internal static string MachineFile => Path.Combine(Utils.GetRootFolder(), "config.json");

        private static string AccountFile
        {
            get
            {
                string account = UserAccount.Account;
                // The account is read on every access, so settings follow UserAccount.Account
                // after it changes; an email account maps to root\email\config.json.
                string folder = string.IsNullOrEmpty(account) || account == DAL.DataBase.GuestAccount ? Utils.GetRootFolder() : Path.Combine(Utils.GetRootFolder(), account);
                return Path.Combine(folder, "config.json");
            }
        }

        private static T Read<T>(string file, string key, T defaultValue)
        {
            lock (fileLock)
            {
                // An absent key gives a null token and the default is returned; a present key is
                // converted to T by Json.NET.
                JToken token = File.Exists(file) ? JObject.Parse(File.ReadAllText(file))[key] : null;
                return token == null ? defaultValue : token.ToObject<T>();
            }
        }

        /// <summary>
        /// 把 key 下保存的对象读入 target；没有保存时返回 false
        /// </summary>
        internal static bool Populate(string file, string key, object target)
        {
            JObject saved = Read<JObject>(file, key, null);
            if (saved == null)
            {
                return false;
            }
            // PopulateObject overwrites only the properties present in the saved JSON, so target's
            // other members keep their current values.
            JsonConvert.PopulateObject(saved.ToString(), target);
            return true;
        }

        internal static void Write(string file, string key, object value)
        {
            lock (fileLock)
            {
                // The whole file is reloaded inside the lock so keys written by other calls are
                // kept; a missing file starts from an empty object.
                JObject settings = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                // A null value is stored as an explicit JSON null rather than removing the key.
                settings[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                // Creates the account folder on the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, settings.ToString());
            }
        }

        /// <summary>
        /// 写入 key 下对象中的一项（按导图保存的设置）
        /// </summary>
        private static void WriteEntry(string file, string key, string name, JToken value)
        {
            lock (fileLock)
            {
                // The lock is held across both the read and the write, so two entries written at
                // the same time cannot overwrite each other. A missing object starts empty, and
                // the whole object is written back under key.
                JObject entries = Read(file, key, new JObject());
                entries[name] = value;
                Write(file, key, entries);
            }
        }

        #region 本机设置
        // 隐私协议：启动时在确定账户前读取，属本机
        public static bool GetPrivacyAndTermsState() => Read(MachineFile, "PrivacyAndTermsState", false);
        public static void UpdatePrivacyAndTermsState(bool agree) => Write(MachineFile, "PrivacyAndTermsState", agree);

        // 更新信息：与账户无关，属本机（MindNetUtil 先检查 %APPDATA% + AppSettings["Version"] 存在，该键应指向此文件）
        public static void SetCurrentVersion(string version) => Write(MachineFile, "CurrentVersion", version);
        public static string GetNewVersion() => Read(MachineFile, "NewVersion", "");
        public static void SetNewVersion(string version) => Write(MachineFile, "NewVersion", version);
        public static string GetPolicy() => Read(MachineFile, "Policy", "");
        public static void SetPolicy(string policy) => Write(MachineFile, "Policy", policy);
        public static string GetAddress() => Read(MachineFile, "Address", "");
        public static void SetAddress(string address) => Write(MachineFile, "Address", address);
        public static string GetContent() => Read(MachineFile, "Content", "");
        public static void SetContent(string content) => Write(MachineFile, "Content", content);
        public static string GetDownloadVersion() => Read(MachineFile, "DownloadVersion", "");
        public static void SetDownloadVersion(string version) => Write(MachineFile, "DownloadVersion", version);
        public static string GetDownloadName() => Read(MachineFile, "DownloadName", "");
        public static void SetDownloadName(string name) => Write(MachineFile, "DownloadName", name);
        public static string GetIgnoreVersion() => Read(MachineFile, "IgnoreVersion", "");
        public static void SetIgnoreVersion(string version) => Write(MachineFile, "IgnoreVersion", version);
        public static string GetIsUpdate() => Read(MachineFile, "IsUpdate", "");

        // QQ群号：与账户无关，属本机
        public static string GetQQ() => Read(MachineFile, "QQ", "");
        public static void SaveQQ(string qq) => Write(MachineFile, "QQ", qq);

        // 自动同步间隔：登录后在切换账户目录之前读取（CloudSyncTimeInitial），属本机
        public static string GetAutoSyncInterval() => Read(MachineFile, "AutoSyncInterval", "");
        /// <summary>
        /// The interval is stored as text, which is why GetAutoSyncInterval returns a string.
        /// </summary>
        public static void UpdateAutoSyncInterval(int interval) => Write(MachineFile, "AutoSyncInterval", interval.ToString());

        // 左右面板折叠、联想开关（默认开启）：界面布局，属本机
        public static bool GetIsFoldedLeftView() => Read(MachineFile, "IsFoldedLeftView", false);
        public static void UpdateLeftListFoldedState(bool folded) => Write(MachineFile, "IsFoldedLeftView", folded);
        public static bool GetIsFoldedRightView() => Read(MachineFile, "IsFoldedRightView", false);
        public static void UpdateRightViewFoldedState(bool folded) => Write(MachineFile, "IsFoldedRightView", folded);
        public static bool GetAssociateState() => Read(MachineFile, "AssociateState", true);
        public static void UpdateAssociateState(bool open) => Write(MachineFile, "AssociateState", open);

        // 用户日志：启动时据此确定账户，属本机
        public static void UpdateUserLog() => Write(MachineFile, "UserLog", User.Instance);

        /// <summary>
        /// 把用户日志读入 User.Instance 并返回它；没有日志时返回 null
        /// </summary>
        public static User GetUserLog()
        {
            // Fills the shared User.Instance rather than a new object, so a found log changes the
            // live user in place.
            return Populate(MachineFile, "UserLog", User.Instance) ? User.Instance : null;
        }
        #endregion

        #region 账户设置
        // 项目顺序、排序方式、上次打开的项目、页面滚动位置、单个导图的联想开关：都指向账户自己的数据，属账户
        public static List<string> GetSortedProjectIdList() => Read(AccountFile, "SortedProjectIdList", new List<string>());
        public static void UpdateSortedProjectIdList(List<string> ids) => Write(AccountFile, "SortedProjectIdList", ids);
        public static FileSortType GetFileSortType() => Read(AccountFile, "FileSortType", default(FileSortType));
        public static void UpdateFileListSortType(FileSortType sortType) => Write(AccountFile, "FileSortType", sortType);
        public static string GetLastMindNetId() => Read(AccountFile, "LastMindNetId", "");
        public static void UpdateLastMindNetId(string spaceId) => Write(AccountFile, "LastMindNetId", spaceId);

        /// <summary>
        /// Each map's position is kept as an [x, y] array under its identifier inside the
        /// PageScrollPos object.
        /// </summary>
        public static void UpdatePageScrollPos(string mapId, int x, int y) => WriteEntry(AccountFile, "PageScrollPos", mapId, new JArray(x, y));

        /// <summary>
        /// 导图上次的滚动位置，没有保存时为 null
        /// </summary>
        public static System.Windows.Point? GetPageScrollPos(string mapId)
        {
            // An unknown map identifier, or an entry with fewer than two numbers, gives null.
            JArray pos = Read(AccountFile, "PageScrollPos", new JObject())[mapId] as JArray;
            return pos == null || pos.Count < 2 ? null : new System.Windows.Point((int)pos[0], (int)pos[1]);
        }

        /// <summary>
        /// A map with no stored entry defaults to associate on.
        /// </summary>
        public static bool GetAssociateState(MapModel map) => Read(AccountFile, "MapAssociateState", new JObject()).Value<bool?>(map.Identifier) ?? true;

        /// <summary>
        /// 保存单个导图的联想开关；没有导图时不保存，返回 false
        /// </summary>
        public static bool UpdateAssociateState(MapModel map, bool open)
        {
            if (map == null)
            {
                return false;
            }
            // Stored under the map's identifier inside the MapAssociateState object of the account
            // file.
            WriteEntry(AccountFile, "MapAssociateState", map.Identifier, open);
            return true;
        }
        #endregion
    }
}

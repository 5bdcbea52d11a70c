/*
 * Keeps an in-memory map from each image node's preview file name to the name of its source image,
 * one map per user account, and stores it as JSON in a file under the root folder. A single shared
 * instance loads the list of accounts already seeded when it is constructed. It reloads the map
 * from the current account's file when a login notification arrives while the user has a token and
 * is online. InitImageCachesForCurrentAccount seeds the map once per account by scanning the image
 * nodes of the given workspaces, and InsertOrUpdateImageCache keeps it current afterwards; both
 * write the whole map back to disk. Failures are not thrown but published as error messages
 * through SendMessageEvent.
 */
using Business;
using Business.BusinessModel;
using Business.Enum;
using Infrastucture;
using MindNetCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Infrastucture.EventNames;

namespace WPFMindControls.Data
{
    public class ImageCacheMg
    {
        /// <summary>
        /// Root folder that all cache file paths are built from by plain string concatenation, so
        /// it has to end with a path separator for the appended names to land inside it.
        /// </summary>
        private static readonly string _basePath = Common.Utils.GetRootFolder();

        private static ImageCacheMg instance = null;
        /// <summary>
        /// Keyed by the preview file name without extension, taken from Util.CreateImageResPath of
        /// the node identifier; the value is the source image URL's file name without extension.
        /// Holds only the entries of the account last loaded.
        /// </summary>
        private Dictionary<string, string> ImageCaches;
        /// <summary>
        /// Accounts whose map has already been seeded from their workspaces; kept in
        /// imageCachesInitInfo.txt so seeding happens once per account across runs.
        /// </summary>
        private List<string> infoAccounts;

        /// <summary>
        /// Lazily creates the shared instance on the first call, without any locking.
        /// </summary>
        public static ImageCacheMg GetInstance()
        {
            if (instance == null)
            {
                instance = new ImageCacheMg();
            }
            return instance;
        }
        /// <summary>
        /// Both collections must exist before GetImageCacheInitInfo fills infoAccounts. Subscribing
        /// loads nothing, so the map stays empty until a login notification or one of the writing
        /// methods fills it.
        /// </summary>
        internal ImageCacheMg()
        {
            ImageCaches = new Dictionary<string, string>();
            infoAccounts = new List<string>();
            GetImageCacheInitInfo();
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(GetUserInformation);
        }
        /// <summary>
        /// Returns at once for an empty account or one already in infoAccounts. Otherwise it
        /// collects every map of every workspace's root file, then every image node of those maps,
        /// and hands them to the private overload.
        /// </summary>
        public void InitImageCachesForCurrentAccount(List<WorkSpaceModel> workSpaceModels)
        {
            string account = UserAccount.Account;
            if (string.IsNullOrEmpty(account))
            {
                return;
            }
            bool exist = AccountExist(account);
            if (exist)
            {
                return;
            }
            try
            {
                List<MapModel> mapModels = new List<MapModel>();
                foreach (var item in workSpaceModels)
                {
                    var rootMap = item.rootFileModel;
                    if (rootMap != null)
                    {
                        List<MapModel> maps = rootMap.GetAllMapModel();
                        mapModels.AddRange(maps);
                    }
                }
                if (mapModels.Count > 0)
                {
                    List<NodeModel> imageNodes = new List<NodeModel>();
                    foreach (var item in mapModels)
                    {
                        var rootNode = item.RootNodeModel;
                        if (rootNode != null)
                        {
                            List<NodeModel> nodeModels = rootNode.GetAllNodes().ToList();
                            nodeModels = nodeModels.FindAll(p => p.NodeType == MMNodeType.ImageNode);
                            imageNodes.AddRange(nodeModels);
                        }
                    }
                    if (imageNodes.Count > 0)
                    {
                        InitImageCachesForCurrentAccount(imageNodes);
                    }
                }
                // The account is recorded even when no image nodes were found. The overload
                // reports its own exceptions instead of rethrowing, so a seeding that fails part
                // way is not retried on a later call.
                infoAccounts.Add(account);
                SaveImageCacheInitInfo();
            }
            catch (Exception ex)
            {
                TrackedMessage tm = new TrackedMessage("初始化图片缓存信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
            }
        }

        /// <summary>
        /// Adds an entry only for a node that has a source URL and whose preview file exists on
        /// disk, and never overwrites a key already present, so entries loaded from the account's
        /// file are kept. Example: a preview path ending in abc.png and a source URL ending in
        /// photo.jpg give the entry abc → photo.
        /// </summary>
        private void InitImageCachesForCurrentAccount(List<NodeModel> imageNodes)
        {
            try
            {
                foreach (var item in imageNodes)
                {
                    string previewPath = Util.CreateImageResPath(item.identifier);
                    string sourcePath = item.ContentImageUrl;
                    if (!string.IsNullOrEmpty(sourcePath) && File.Exists(previewPath))
                    {
                        string imageCode = Path.GetFileNameWithoutExtension(previewPath);
                        string url;
                        bool existSource = ImageCaches.TryGetValue(imageCode, out url);
                        if (!existSource)
                        {
                            url = Path.GetFileNameWithoutExtension(sourcePath);
                            ImageCaches.Add(imageCode, url);
                        }
                    }
                }
                // Called even when nothing was added; SaveAllImageCaches2Local writes nothing
                // while the map is empty.
                SaveAllImageCaches2Local();
            }
            catch (Exception ex)
            {
                TrackedMessage tm = new TrackedMessage("初始化图片缓存信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the recorded accounts; null or empty never counts as
        /// recorded.
        /// </summary>
        private bool AccountExist(string account)
        {
            if (!string.IsNullOrEmpty(account))
            {
                string accountStr = infoAccounts.FirstOrDefault(s => s.Equals(account));
                if (!string.IsNullOrEmpty(accountStr))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handler for LoginNotify. The bool payload is ignored, and the map is reloaded only for a
        /// user who has a token and is online.
        /// </summary>
        private void GetUserInformation(bool state)
        {
            if (!string.IsNullOrEmpty(User.Instance.token) && User.Instance.isOnline)
            {
                LoadImageCaches();
            }
        }

        /// <summary>
        /// Replaces infoAccounts with the JSON string list read from the file; a missing file or
        /// empty content leaves the list unchanged.
        /// </summary>
        private void GetImageCacheInitInfo()
        {
            string filePath = GetImageCacheInitInfoFilePath();
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            try
            {
                string json = string.Empty;
                if (!File.Exists(filePath))
                {
                    return;
                }
                using (StreamReader sr = new StreamReader(filePath))
                {
                    json = sr.ReadToEnd();
                }
                if (!string.IsNullOrEmpty(json))
                {
                    List<string> savedItems = JsonConvert.DeserializeObject<List<string>>(json);
                    infoAccounts.Clear();
                    infoAccounts.AddRange(savedItems);
                }
            }
            catch (Exception ex)
            {
                TrackedMessage tm = new TrackedMessage("读取本地图片缓存账户初始化信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
            }
        }
        /// <summary>
        /// Writes the whole account list as JSON, but only when it has at least one entry, so an
        /// empty list never overwrites the file.
        /// </summary>
        private void SaveImageCacheInitInfo()
        {
            try
            {
                if (infoAccounts.Count > 0)
                {
                    var json = JsonConvert.SerializeObject(infoAccounts);
                    File.WriteAllText(GetImageCacheInitInfoFilePath(), json);
                }
            }
            catch (Exception ex)
            {
                TrackedMessage tm = new TrackedMessage("保存本地图片缓存账户初始化信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
            }
        }
        private string GetImageCacheInitInfoFilePath()
        {
            string filePath = string.Empty;
            string fileName = "imageCachesInitInfo.txt";
            filePath = _basePath + fileName;
            return filePath;
        }

        /// <summary>
        /// Compares the URL's file name without extension against the map's values, not its keys,
        /// so D:\img\photo.png and E:\x\photo.jpg both match a stored photo. The lookup scans all
        /// values one by one.
        /// </summary>
        public bool ImageCacheExsit(string imageUrl)
        {
            if (!string.IsNullOrEmpty(imageUrl))
            {
                var urlCode = Path.GetFileNameWithoutExtension(imageUrl);
                bool exsit = ImageCaches.Values.Contains(urlCode);
                if (exsit)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike seeding, this overwrites any existing entry for the node's preview name and does
        /// not check that the preview file exists. A node with no source URL changes nothing.
        /// </summary>
        public void InsertOrUpdateImageCache(NodeModel nodeModel)
        {
            var sourcePath = nodeModel.ContentImageUrl;
            if (!string.IsNullOrEmpty(sourcePath))
            {
                string previewPath = Util.CreateImageResPath(nodeModel.identifier);
                string imageCode = Path.GetFileNameWithoutExtension(previewPath);
                var urlCode = Path.GetFileNameWithoutExtension(sourcePath);
                string url;
                if (ImageCaches.TryGetValue(imageCode, out url))
                {
                    ImageCaches.Remove(imageCode);
                }
                ImageCaches.Add(imageCode, urlCode);
                SaveAllImageCaches2Local();
            }
        }

        /// <summary>
        /// Loads the current account's cache file into the map, replacing what was held before.
        /// </summary>
        private void LoadImageCaches()
        {
            string account = UserAccount.Account;
            string filePath = GetImageCachesFilePath(account);
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            try
            {
                // Whatever is held in memory for the previous account is dropped first, so an
                // account without a cache file starts empty.
                ImageCaches.Clear();
                string json = string.Empty;
                if (!File.Exists(filePath))
                {
                    return;
                }
                using (StreamReader sr = new StreamReader(filePath))
                {
                    json = sr.ReadToEnd();
                }
                if (!string.IsNullOrEmpty(json))
                {
                    // Entries are copied one by one. Because the map was just cleared, each key
                    // from the file ends up holding the file's value.
                    var items = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    foreach (var item in items.Keys)
                    {
                        if (items.TryGetValue(item, out string content))
                        {
                            if (ImageCaches.Keys.Contains(item))
                            {
                                ImageCaches.Remove(item);
                            }
                            ImageCaches.Add(item, content);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TrackedMessage tm = new TrackedMessage("读取本地保存的缓存记录信息出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
            }
        }

        /// <summary>
        /// Serializes the whole map to the current account's file, replacing its content. Nothing
        /// is written while the map is empty, so an emptied map leaves the old file in place. A
        /// per-account folder is not created here; if it is missing, File.WriteAllText throws and
        /// the error is published.
        /// </summary>
        public void SaveAllImageCaches2Local()
        {
            try
            {
                var account = UserAccount.Account;
                if (ImageCaches.Count > 0)
                {
                    var json = JsonConvert.SerializeObject(ImageCaches);
                    File.WriteAllText(GetImageCachesFilePath(account), json);
                }
            }
            catch (Exception ex)
            {
                TrackedMessage tm = new TrackedMessage("保存本地保存的缓存记录信息出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
            }
        }
        /// <summary>
        /// A null or empty account falls back to UserAccount.Account and is then trimmed. The
        /// account "guest" and a still-empty account share imageCaches.txt directly under the root;
        /// any other account gets its own subfolder, so " alice " maps to the root plus
        /// alice\imageCaches.txt.
        /// </summary>
        private string GetImageCachesFilePath(string userAccount = null)
        {
            string filePath = string.Empty;
            string fileName = "imageCaches.txt";
            if (string.IsNullOrEmpty(userAccount))
            {
                userAccount = UserAccount.Account;
            }
            userAccount = userAccount?.Trim();
            if (!string.IsNullOrEmpty(userAccount))
            {
                if (userAccount == "guest")
                {
                    filePath = _basePath + fileName;
                }
                else
                {
                    filePath = _basePath + userAccount + "\\" + fileName;
                }
            }
            else
            {
                filePath = _basePath + fileName;
            }
            return filePath;
        }
    }
}

/*
 * Keeps the image URLs of image nodes in open maps up to date from the server, with separate paths
 * for the currently rendering map and for the other open file maps. A one-second timer started
 * after login adds to two counters and starts a fetch once a counter reaches the twenty-second
 * interval. The rendering map is fetched synchronously on the timer thread, and its results are
 * applied directly. Other maps are split into batches of at most MaxFetchImagesCount images, and
 * each batch becomes an ImageURIFetchTask. These tasks run one at a time: a task enters
 * FetchingTaskPool while it runs, and the next one is taken from ImageURIFetchTaskQueue when a
 * finished task is removed from the pool. Every result goes to UpdateNodesImageURIInfo, which sets
 * the node URLs, saves them to SQLite and tells the view about the nodes that changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Infrastucture;
using Infrastucture.EventNames;
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using MindNetCommon;
using Business.Enum;
using MindNetForWPF.Data.Sync;
using Business.ICloud;
using Business.BusinessModel.Repository;
using DAL;
using Microsoft.Practices.Prism.Events;
namespace MindNetForWPF.Data
{
    public class ImageURIFetcher
    {
        /// <summary>
        /// Stays false until the login notification finds a token and an online user. While it is
        /// false, each timer tick returns without advancing either counter.
        /// </summary>
        private bool FetchImageURIsEnabled = false;
        /// <summary>
        /// Holds batches that are waiting because another batch is running. GetImageURIFetchTask
        /// takes the most recently added task first.
        /// </summary>
        private readonly ObservableCollection<ImageURIFetchTask> ImageURIFetchTaskQueue = new ObservableCollection<ImageURIFetchTask>();
        /// <summary>
        /// Holds the batch being fetched at the moment, so at most one task sits here in normal
        /// flow. When a task is removed, the Remove handler starts the next task.
        /// </summary>
        private readonly ObservableCollection<ImageURIFetchTask> FetchingTaskPool = new ObservableCollection<ImageURIFetchTask>();
        private static ImageURIFetcher instance;
        private System.Threading.Timer threadTimer;
        /// <summary>
        /// These counters hold milliseconds since the last fetch of each kind. A counter grows only
        /// while its kind is not fetching.
        /// </summary>
        private int renderingCounter = 0;
        private int nonRenderingCounter = 0;
        private readonly object locker = new object();
        private readonly int MaxFetchImagesCount = 1000;
        private readonly int autoSyncDelay = 1000;
        private readonly int autoFetchInterval = 20 * 1000;

        private bool autoFetchEnabled = true;
        /// <summary>
        /// Set while CancelAllTasks runs, so that neither collection handler starts a new task
        /// partway through the clear.
        /// </summary>
        private bool isClearing = false;
        private bool isFetchingRenderingImageURIs = false;
        private bool isFetchingNonRenderingImageURIs = false;
        public static ImageURIFetcher GetInstance()
        {
            if (instance == null)
                instance = new ImageURIFetcher();
            return instance;
        }

        public ImageURIFetcher()
        {
            ImageURIFetchTaskQueue.CollectionChanged += ImageURIFetchTaskQueue_CollectionChanged;
            FetchingTaskPool.CollectionChanged += FetchingTaskPool_CollectionChanged;
        }

        /// <summary>
        /// Prism event subscription. Each login notification turns fetching on or off according to
        /// the current User state.
        /// </summary>
        public void SubScribLoginState()
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(GetUserInformation);
        }

        private void GetUserInformation(bool state)
        {
            // A missing token or an offline user stops fetching and cancels queued and running
            // batches. Otherwise fetching is turned on, and the timer is started if it does not
            // exist yet.
            if (string.IsNullOrEmpty(User.Instance.token) || !User.Instance.isOnline) {
                FetchImageURIsEnabled = false;
                CancelAllTasks();
            }
            else {
                FetchImageURIsEnabled = true;
                AutoFetchImageURI();
            }
        }

        private void ImageURIFetchTaskQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isClearing)
                return;
            // A task added to the queue only starts itself when nothing is running. If a task is
            // running, the next Remove on the pool starts the queued task.
            if (e.Action == NotifyCollectionChangedAction.Add && FetchingTaskPool.Count == 0) {
                ImageURIFetchTask imageURIFetchTask = GetImageURIFetchTask();
                if (imageURIFetchTask != null) {
                    imageURIFetchTask.FetchImageURIFromRemoteServer();
                }
            }
        }

        private void FetchingTaskPool_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isClearing)
                return;
            // Once a task leaves the pool, the next queued task is started. If the queue is empty,
            // the non-rendering flag is cleared, so the timer can count toward the next batch
            // round.
            if (e.Action == NotifyCollectionChangedAction.Remove) {
                ImageURIFetchTask imageURIFetchTask = GetImageURIFetchTask();
                if (imageURIFetchTask != null) {
                    imageURIFetchTask.FetchImageURIFromRemoteServer();
                }
                else {
                    isFetchingNonRenderingImageURIs = false;
                }
            }
        }

        /// <summary>
        /// Moves the last queued task into the pool under the lock and returns it, or returns null
        /// when the queue is empty. Adding it to the pool before removing it from the queue keeps
        /// it in at least one collection the whole time.
        /// </summary>
        private ImageURIFetchTask GetImageURIFetchTask()
        {
            lock (locker) {
                ImageURIFetchTask uRIfetchTask = null;
                if (ImageURIFetchTaskQueue.Any())
                    uRIfetchTask = ImageURIFetchTaskQueue.LastOrDefault();

                if (uRIfetchTask != null) {
                    if (!FetchingTaskPool.Contains(uRIfetchTask))
                        FetchingTaskPool.Add(uRIfetchTask);
                    if (ImageURIFetchTaskQueue.Contains(uRIfetchTask))
                        ImageURIFetchTaskQueue.Remove(uRIfetchTask);
                }
                return uRIfetchTask;
            }
        }

        /// <summary>
        /// Each running task is cancelled before the pool is cleared, so a late result can no
        /// longer call back and change the pool. Errors are reported through SendMessageEvent and
        /// reset isClearing.
        /// </summary>
        private void CancelAllTasks()
        {
            isClearing = true;
            try {
                lock (locker) {
                    ImageURIFetchTaskQueue.Clear();
                    foreach (ImageURIFetchTask fetchingTask in FetchingTaskPool) {
                        fetchingTask.Cancel();
                    }
                    FetchingTaskPool.Clear();
                    isFetchingNonRenderingImageURIs = false;
                }
                isClearing = false;
            }
            catch (Exception ex) {
                isClearing = false;
                TrackedMessage msg = new TrackedMessage("取消图片URI请求任务时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(msg);
            }
        }

        /// <summary>
        /// Sets the counter straight to the interval, so the next tick (20000 + 1000 ≥ 20000)
        /// fetches the rendering map, unless a rendering fetch is already running.
        /// </summary>
        public void ForceToFetchImageURI()
        {
            renderingCounter = autoFetchInterval;
        }

        /// <summary>
        /// autoFetchEnabled guards the timer so it is created only once, however many logins
        /// follow. The timer first fires after autoSyncDelay and then every autoSyncDelay. For
        /// example, after 20 idle ticks a counter reaches 20000, is reset to 0, and its fetch
        /// starts.
        /// </summary>
        public void AutoFetchImageURI()
        {
            if (!autoFetchEnabled)
                return;
            autoFetchEnabled = false;
            threadTimer = new System.Threading.Timer(delegate (object state)
            {
                if (!FetchImageURIsEnabled)
                    return;

                if (!isFetchingRenderingImageURIs) {
                    renderingCounter += autoSyncDelay;
                }
                if (!isFetchingNonRenderingImageURIs) {
                    nonRenderingCounter += autoSyncDelay;
                }

                bool renderingReady = renderingCounter >= autoFetchInterval && !isFetchingRenderingImageURIs;
                bool nonRenderingReady = nonRenderingCounter >= autoFetchInterval && !isFetchingNonRenderingImageURIs;

                if (renderingReady) {
                    renderingCounter = 0;
                    FecthRenderingFileImageURIs();
                }

                if (nonRenderingReady) {
                    nonRenderingCounter = 0;
                    FetchNonRenderingFileImageURIs();
                    GetNonRenderingImageURIFetchModels();
                }
            }, null, autoSyncDelay, autoSyncDelay);
        }

        /// <summary>
        /// Runs on the timer thread and blocks until the server replies. The flag stays true for
        /// that time, so later ticks neither count nor start a second rendering fetch.
        /// </summary>
        private void FecthRenderingFileImageURIs()
        {
            isFetchingRenderingImageURIs = true;
            try {
                MapModel renderingMap = FileSyncManager.GetInstance().RenderingMap;
                if (renderingMap == null) {
                    isFetchingRenderingImageURIs = false;
                    return;
                }

                List<NodeModel> nodeModels = renderingMap.GetNodeModels().ToList();
                // Image nodes whose URL already contains the current account name are dropped from
                // this list. The list only decides whether a request is needed, and the request
                // still sends the whole map.
                List<NodeModel> imageNodes = nodeModels.FindAll(p => p.NodeType == MMNodeType.ImageNode);
                string currentAccount = UserAccount.Account;
                //判断本地图片节点是否已经是缩略图地址
                List<NodeModel> imageNodesTemp = new List<NodeModel>(imageNodes);
                imageNodesTemp.ForEach(nodeModel =>
                {
                    string nodeImageURL = nodeModel.ContentImageUrl;
                    if (!string.IsNullOrEmpty(nodeImageURL) && nodeImageURL.Contains(currentAccount)) {
                        imageNodes.Remove(nodeModel);
                    }
                });
                if (imageNodes.Count == 0) {
                    isFetchingRenderingImageURIs = false;
                    return;
                }
                HttpWebRequest httpRequest = null;
                DataRequestResult dataRequestResult;
                Dictionary<string, List<CloudImageURI>> imageURIInfo
                    = ServerSessionUtil.RequestImageURIs(new List<MapModel>() { renderingMap }, ref httpRequest, out dataRequestResult);

                // Only a "200" state applies the result. Any other state only clears the flag, and
                // the next try comes after another full interval.
                if (dataRequestResult.State == "200") {
                    UpdateNodesImageURIInfo(imageURIInfo);
                }
                isFetchingRenderingImageURIs = false;

            }
            catch (Exception ex) {
                isFetchingRenderingImageURIs = false;
                TrackedMessage msg = new TrackedMessage("请求图片节点URI信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(msg);
            }
        }

        /// <summary>
        /// The flag set here stays true after this method returns while batches are queued or
        /// running. The pool handler clears it when the last batch finishes.
        /// </summary>
        private void FetchNonRenderingFileImageURIs()
        {
            isFetchingNonRenderingImageURIs = true;
            try {
                List<ImageURIFetchModel> uriFetchModels = GetNonRenderingImageURIFetchModels();
                uriFetchModels.RemoveAll(p => p.ImageCount == 0);
                if (uriFetchModels.Count == 0) {
                    isFetchingNonRenderingImageURIs = false;
                    return;
                }
                List<ImageURIFetchModel> remainedURIFetchModels = new List<ImageURIFetchModel>(uriFetchModels);
                List<MapModel> fetchMaps = new List<MapModel>();
                int fetchURICount = 0;
                // Packs maps into batches in list order while the running image total stays within
                // MaxFetchImagesCount. For example, counts 600, 300 and 500 give one batch of the
                // first two maps (900). Then 500 would reach 1400, so that batch is built and a
                // new one starts with 500. As the last element, the new batch is built too.
                uriFetchModels.ForEach(imageURIFetchModel =>
                {
                    if (fetchURICount + imageURIFetchModel.ImageCount <= MaxFetchImagesCount) {
                        fetchURICount += imageURIFetchModel.ImageCount;
                        fetchMaps.Add(imageURIFetchModel.MapModel);
                    }
                    else {
                        ConstructImageURIFetchTask(fetchMaps);
                        fetchURICount = 0;
                        fetchMaps.Clear();
                        fetchURICount += imageURIFetchModel.ImageCount;
                        fetchMaps.Add(imageURIFetchModel.MapModel);
                    }
                    remainedURIFetchModels.Remove(imageURIFetchModel);
                    if (remainedURIFetchModels.Count == 0) {
                        ConstructImageURIFetchTask(fetchMaps);
                    }
                });
            }
            catch (Exception ex) {
                isFetchingNonRenderingImageURIs = false;
                TrackedMessage msg = new TrackedMessage("请求图片节点URI信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(msg);
            }
        }

        /// <summary>
        /// The map list is copied because the caller clears and reuses fetchMaps after this call.
        /// The callback removes the task from the pool before it applies the results, and that
        /// removal starts the next queued batch, even when the results are an empty failure
        /// dictionary.
        /// </summary>
        private void ConstructImageURIFetchTask(List<MapModel> fetchMaps)
        {
            ImageURIFetchTask imageURIFetchTask = new ImageURIFetchTask();
            imageURIFetchTask.MapModels = new List<MapModel>(fetchMaps);
            imageURIFetchTask.ImageURIFetchCallback = delegate (bool success, Dictionary<string, List<CloudImageURI>> imageURIInfo)
            {
                FetchingTaskPool.Remove(imageURIFetchTask);
                UpdateNodesImageURIInfo(imageURIInfo);
            };
            if (FetchingTaskPool.Count == 0) {
                FetchingTaskPool.Add(imageURIFetchTask);
                imageURIFetchTask.FetchImageURIFromRemoteServer();
            }
            else {
                ImageURIFetchTaskQueue.Add(imageURIFetchTask);
            }
        }

        /// <summary>
        /// An empty dictionary, which is what failed fetches pass, changes nothing. Results are
        /// matched only against maps that FileSyncManager still lists, so results for maps closed
        /// in the meantime are dropped.
        /// </summary>
        private void UpdateNodesImageURIInfo(Dictionary<string, List<CloudImageURI>> imageURIInfo)
        {
            if (imageURIInfo.Keys.Count == 0)
                return;
            List<MapModel> renderingMaps = FileSyncManager.GetInstance().GetRenderingMaps();
            List<MapModel> mapModels = new List<MapModel>(renderingMaps);
            List<NodeModel> updatedNodeModels = new List<NodeModel>();
            List<NodeModel> renderingNodeModels = new List<NodeModel>();
            imageURIInfo.Keys.ToList().ForEach(mapId =>
            {
                MapModel updatedMapModel = mapModels.FirstOrDefault(p => p.Identifier.Equals(mapId));
                if (updatedMapModel != null) {
                    List<NodeModel> updatedNodes = new List<NodeModel>();
                    List<CloudImageURI> cloudImageURIs = imageURIInfo[updatedMapModel.Identifier];
                    List<NodeModel> nodeModels = updatedMapModel.GetNodeModels().ToList();
                    cloudImageURIs.ForEach(cloudImageURI =>
                    {
                        NodeModel updatedNodeModel = nodeModels.FirstOrDefault(p => p.Identifier.Equals(cloudImageURI.identifier));
                        if (updatedNodeModel != null) {
                            string oldContentImageURI = updatedNodeModel.ContentImageUrl;
                            // A node is counted as updated only when its URL was empty or differs
                            // from the server's, so repeated fetches with unchanged URLs cause no
                            // database writes or events.
                            if (string.IsNullOrEmpty(oldContentImageURI) || !oldContentImageURI.Equals(cloudImageURI.imageUrl)) {
                                updatedNodeModel.ContentImageUrl = cloudImageURI.imageUrl;
                                updatedNodes.Add(updatedNodeModel);
                            }
                        }
                    });
                    updatedNodeModels.AddRange(updatedNodes);

                    MapModel renderingMap = FileSyncManager.GetInstance().RenderingMap;
                    if (renderingMap != null && updatedMapModel.Identifier.Equals(renderingMap.Identifier)) {
                        renderingNodeModels.AddRange(updatedNodes);
                    }
                }
            });
            // Every changed node, in any matched map, is saved. The event below carries only the
            // nodes of the current rendering map.
            if (updatedNodeModels.Count > 0) {
                //以下代码运行在后台线程
                Task.Run(() =>
                {
                    var nodeRepository = new NodeRepository(DatabaseType.SQLite);
                    nodeRepository.SaveToDatabase(updatedNodeModels, null);
                });
            }
            if (renderingNodeModels.Count > 0) {
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<NodeImageURIUpdated>().Publish(renderingNodeModels);
            }
        }

        /// <summary>
        /// Collects file-type maps that have a root node, other than the rendering map, and records
        /// how many of each map's image nodes still lack an account-specific URL. Maps with no such
        /// nodes are left out.
        /// </summary>
        private List<ImageURIFetchModel> GetNonRenderingImageURIFetchModels()
        {
            List<MapModel> renderingMaps = FileSyncManager.GetInstance().GetRenderingMaps();
            MapModel renderingMap = FileSyncManager.GetInstance().RenderingMap;
            List<MapModel> nonRenderingMaps = renderingMaps.FindAll(p => p.FileType == MMMapType.File && p.RootNodeModel != null);
            nonRenderingMaps.Remove(renderingMap);

            List<ImageURIFetchModel> URIFetchModels = new List<ImageURIFetchModel>();
            string currentAccount = UserAccount.Account;
            nonRenderingMaps.ForEach(mapModel =>
            {
                List<NodeModel> nodeModels = mapModel.GetNodeModels().ToList();
                List<NodeModel> imageNodes = nodeModels.FindAll(p => p.NodeType == MMNodeType.ImageNode);
                //判断本地图片节点是否已经是缩略图地址
                List<NodeModel> imageNodesTemp = new List<NodeModel>(imageNodes);
                imageNodesTemp.ForEach(nodeModel =>
                {
                    string nodeImageURL = nodeModel.ContentImageUrl;
                    if (!string.IsNullOrEmpty(nodeImageURL) && nodeImageURL.Contains(currentAccount)) {
                        imageNodes.Remove(nodeModel);
                    }
                });
                if (imageNodes.Count > 0) {
                    ImageURIFetchModel imageURIFetchModel = new ImageURIFetchModel(mapModel, nodeModels, imageNodes.Count);
                    URIFetchModels.Add(imageURIFetchModel);
                }
            });
            return URIFetchModels;
        }
    }

    internal class ImageURIFetchModel
    {
        internal MapModel MapModel;
        internal List<NodeModel> NodeModels;
        internal int ImageCount;

        public ImageURIFetchModel(MapModel mapModel, List<NodeModel> nodeModels, int imageCount)
        {
            MapModel = mapModel;
            NodeModels = nodeModels;
            ImageCount = imageCount;
        }
    }

    /// <summary>
    /// One batch request for a set of maps. Its result is delivered once through
    /// ImageURIFetchCallback, unless Cancel has cleared the callback first.
    /// </summary>
    internal class ImageURIFetchTask
    {
        private HttpWebRequest httpWebRequest;
        private CancellationTokenSource cancelTokenSource;
        internal List<MapModel> MapModels { get; set; }
        internal ImageURIFetchCallback ImageURIFetchCallback { get; set; }
        internal ImageURIFetchTask() { }

        /// <summary>
        /// Cancelling the token only keeps the work from starting if it has not been scheduled yet.
        /// Aborting the stored request stops one that is in flight. Clearing the callback means a
        /// late result neither changes nodes nor takes the task out of the pool.
        /// </summary>
        internal void Cancel()
        {
            if (cancelTokenSource != null) {
                cancelTokenSource.Cancel();
            }
            if (httpWebRequest != null) {
                httpWebRequest.Abort();
            }
            ImageURIFetchCallback = null;
        }

        internal void FetchImageURIFromRemoteServer()
        {
            cancelTokenSource = new CancellationTokenSource();
            CancellationToken cancelToken = cancelTokenSource.Token;
            Task.Run(() =>
            {
                try {
                    // httpWebRequest is passed by ref, which lets the called method store the
                    // request in the field that Cancel aborts.
                    Dictionary<string, List<CloudImageURI>> imageURIInfo = ServerSessionUtil.RequestImageURIs(MapModels, ref httpWebRequest, out DataRequestResult dataRequestResult);
                    if (dataRequestResult.State == "200") {
                        ImageURIFetchCallback?.Invoke(true, imageURIInfo);
                    }
                    else {
                        ImageURIFetchCallback?.Invoke(false, new Dictionary<string, List<CloudImageURI>>());
                    }
                }
                catch (Exception ex) {
                    // The callback is called even on an exception, so the task still leaves the
                    // pool and the queue keeps moving.
                    ImageURIFetchCallback?.Invoke(false, new Dictionary<string, List<CloudImageURI>>());
                    TrackedMessage msg = new TrackedMessage("请求图片节点URI信息时出错！", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(msg);
                }
            }, cancelToken);
        }
    }
}

/*
 * Schedules image loads for node models in two stages, first from local disk and then from a
 * remote server. Each stage has its own waiting queue and its own pool of at most three running
 * tasks. Adding to a queue or removing from a pool raises CollectionChanged, and those handlers
 * start the next task, so callers never start loads directly. A task leaves the local pool when
 * its local load succeeds or fails, and it then enters the remote queue. The isClearing flag is
 * shared by all handlers and task callbacks, and it stops these moves while CancelAllTasks empties
 * everything.
 */
using Infrastucture.EventNames;
using Business.BusinessModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using MindNetCommon;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using LayoutHelper.ImageHelper;

namespace WPFMindControls.Data
{
    public class ImageLoader
    {
        /// <summary>
        /// The queues hold tasks waiting to run, and each pool holds the tasks currently loading in
        /// that stage; the Contains checks before every Add keep a task from being listed twice in
        /// one collection.
        /// </summary>
        readonly ObservableCollection<ImageLoadTask> LocalImageLoadTaskQueue = new ObservableCollection<ImageLoadTask>();
        readonly ObservableCollection<ImageLoadTask> RemoteImageLoadTaskQueue = new ObservableCollection<ImageLoadTask>();
        readonly ObservableCollection<ImageLoadTask> LocalImageTaskPool = new ObservableCollection<ImageLoadTask>();
        readonly ObservableCollection<ImageLoadTask> RemoteImageTaskPool = new ObservableCollection<ImageLoadTask>();

        /// <summary>
        /// The limit applies to each pool separately, so up to three local and three remote loads
        /// can run at the same time.
        /// </summary>
        const int MaxConcurrentTasks = 3;

        /// <summary>
        /// Set only inside CancelAllTasks; while it is true, every handler, LoadImage4NodeModel and
        /// the collection-moving part of each task callback return early, so no task is started or
        /// moved.
        /// </summary>
        private bool isClearing = false;

        private static ImageLoader instance;

        /// <summary>
        /// Wiring the four CollectionChanged handlers here is what drives all scheduling, and the
        /// private constructor leaves GetInstance as the way to obtain the loader.
        /// </summary>
        private ImageLoader()
        {
            LocalImageLoadTaskQueue.CollectionChanged += new NotifyCollectionChangedEventHandler(LocalImageLoadTaskQueue_CollectionChanged);
            RemoteImageLoadTaskQueue.CollectionChanged += new NotifyCollectionChangedEventHandler(RemoteImageLoadTaskQueue_CollectionChanged);
            LocalImageTaskPool.CollectionChanged += new NotifyCollectionChangedEventHandler(LocalImageTaskPool_CollectionChanged);
            RemoteImageTaskPool.CollectionChanged += new NotifyCollectionChangedEventHandler(RemoteImageTaskPool_CollectionChanged);
        }

        /// <summary>
        /// Runs when a remote task is removed from the pool. Example: with 3 running, one finishes,
        /// the count drops to 2, and the newest queued remote task moves into the pool and starts
        /// downloading. Add and Reset events on the pool are ignored.
        /// </summary>
        private void RemoteImageTaskPool_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(isClearing == true)
            {
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (RemoteImageTaskPool.Count < MaxConcurrentTasks)
                {
                    ImageLoadTask imageLoadTask = GetRemoteImageLoadTask();

                    if (imageLoadTask != null)
                    {
                        imageLoadTask.LoadFromRemoteServer();
                    }
                }
            }
        }

        /// <summary>
        /// Starts a remote load as soon as a task is queued if fewer than three are running;
        /// otherwise the task waits until a pool removal pulls it. Only Add counts here, so the
        /// Remove raised when a task leaves the queue does nothing.
        /// </summary>
        private void RemoteImageLoadTaskQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isClearing == true)
            {
                return;
            }

            if(e.Action == NotifyCollectionChangedAction.Add)
            {
                if(RemoteImageTaskPool.Count <  MaxConcurrentTasks)
                {
                    ImageLoadTask imageLoadTask = GetRemoteImageLoadTask();

                    if(imageLoadTask != null)
                    {
                        imageLoadTask.LoadFromRemoteServer();
                    }
                }
            }
        }

        private ImageLoadTask GetRemoteImageLoadTask()
        {
            List<ImageLoadTask> imageLoadTasks = new List<ImageLoadTask>(RemoteImageLoadTaskQueue);
            List<ImageLoadTask> currentTaskPool = new List<ImageLoadTask>(RemoteImageTaskPool);
            // Takes the last queued task, so with A, B and C queued in that order, C starts first.
            // Returns null when the queue is empty, and the callers then start nothing.
            ImageLoadTask imageLoadTask = imageLoadTasks.LastOrDefault();
            if (imageLoadTask != null)
            {
                if (!currentTaskPool.Contains(imageLoadTask))
                {
                    RemoteImageTaskPool.Add(imageLoadTask);
                }

                // The task goes into the pool before it leaves the queue, so it is never outside
                // both; this Remove raises a queue event that the queue handler ignores.
                RemoteImageLoadTaskQueue.Remove(imageLoadTask);
            }
            return imageLoadTask;
        }

        /// <summary>
        /// Same scheduling as the remote pool handler, but for the local stage: when a task leaves
        /// the local pool and fewer than three remain, the newest queued local task starts reading
        /// from disk.
        /// </summary>
        private void LocalImageTaskPool_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isClearing == true)
            {
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (LocalImageTaskPool.Count < MaxConcurrentTasks)
                {
                    ImageLoadTask imageLoadTask = GetLocalImageLoadTask();
                    if (imageLoadTask != null)
                    {
                        imageLoadTask.LoadFromLocalDisk();
                    }
                }
            }
        }

        /// <summary>
        /// Fires when AddNewImageLoadTask queues a task, and starts it from disk at once if the
        /// local pool has room.
        /// </summary>
        private void LocalImageLoadTaskQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(isClearing == true)
            {
                return;
            }

            if(e.Action == NotifyCollectionChangedAction.Add)
            {
                if (LocalImageTaskPool.Count< MaxConcurrentTasks)
                {
                    ImageLoadTask imageLoadTask = GetLocalImageLoadTask();
                    if(imageLoadTask != null)
                    {
                        imageLoadTask.LoadFromLocalDisk();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors GetRemoteImageLoadTask for the local collections: it moves the last queued task
        /// into the local pool, or returns null if none is waiting.
        /// </summary>
        private ImageLoadTask GetLocalImageLoadTask()
        {
            List<ImageLoadTask> imageLoadTasks = new List<ImageLoadTask>(LocalImageLoadTaskQueue);
            List<ImageLoadTask> currentTaskPool = new List<ImageLoadTask>(LocalImageTaskPool);
            ImageLoadTask imageLoadTask = imageLoadTasks.LastOrDefault();
            if (imageLoadTask != null)
            {
                if (!currentTaskPool.Contains(imageLoadTask))
                {
                    LocalImageTaskPool.Add(imageLoadTask);
                }

                LocalImageLoadTaskQueue.Remove(imageLoadTask);
            }
            return imageLoadTask;
        }

        /// <summary>
        /// Creates the loader on the first call; every later call returns the same object, so all
        /// callers share one set of queues and pools.
        /// </summary>
        public static ImageLoader GetInstance()
        {
            if (instance == null)
            {
                instance = new ImageLoader();
            }

            return instance;
        }

        /// <summary>
        /// Each of the three bitmap methods builds a new BitmapImage from an application resource
        /// pack URI on every call, so no instance is shared between callers.
        /// </summary>
        public BitmapImage GetImageLostBitmap()
        {
            return new BitmapImage(new Uri("pack://application:,,,/MindNetForWPF;component/Resource/Img/ImageNode/img_loss_default@2x.png", UriKind.Absolute));
        }

        public BitmapImage GetImageFailedBitmap()
        {
            return new BitmapImage(new Uri("pack://application:,,,/MindNetForWPF;component/Resource/Img/ImageNode/img_loadfailed_default@2x.png", UriKind.Absolute));
        }

        public BitmapImage GetImageLoadingBitmap()
        {
            return new BitmapImage(new Uri("pack://application:,,,/MindNetForWPF;component/Resource/Img/ImageNode/img_loading_default@2x.png", UriKind.Absolute));
        }

        /// <summary>
        /// Builds one task per node and attaches three callbacks that move it between collections.
        /// Adding it to the local queue at the end is what starts it, through the local queue
        /// handler, if the local pool has room.
        /// </summary>
        private void AddNewImageLoadTask(NodeModel nodeModel, ImageProgress imageProgress, ImageLoadSuccessResult successCallback, ImageLoadFaildResult failedCallback)
        {
            ImageLoadTask newImageLoadTask = new ImageLoadTask();
            newImageLoadTask.NodeModel = nodeModel;
            newImageLoadTask.ImageProgress = imageProgress;
            // The caller's success callback runs first, even while clearing, and receives only the
            // node and the bitmap; the load type only decides which pool the task leaves.
            newImageLoadTask.SucceedCallback = (node, bitmapImage, loadType) =>
            {
                //图片加载完成
                if(successCallback != null)
                {
                    successCallback(node, bitmapImage);
                }

                if (isClearing == true)
                {
                    return;
                }

                //加载成功了，停止加载任务
                if (loadType == LoadType.Local)
                {
                    // After a local hit the task still goes on to the remote queue, so a local
                    // load is followed by a remote load as well. Leaving the local pool first lets
                    // the local handler start the next local task before the remote stage picks
                    // this one up.
                    LocalImageTaskPool.Remove(newImageLoadTask);
                    List<ImageLoadTask> imageLoadTasks = new List<ImageLoadTask>(RemoteImageLoadTaskQueue);
                    if (!imageLoadTasks.Contains(newImageLoadTask))
                    {
                        RemoteImageLoadTaskQueue.Add(newImageLoadTask);
                    }
                }
                else if(loadType == LoadType.Remote)
                {
                    RemoteImageTaskPool.Remove(newImageLoadTask);
                }
            };

            // A local miss passes the task to the remote stage without calling back the caller,
            // who hears about the node only when the remote load ends.
            newImageLoadTask.LocalLoadFailedCallback = (node) =>
            {
                if (isClearing == true)
                {
                    return;
                }

                List<ImageLoadTask> imageLoadTasks = new List<ImageLoadTask>(RemoteImageLoadTaskQueue);
                if (!imageLoadTasks.Contains(newImageLoadTask))
                {
                    RemoteImageLoadTaskQueue.Add(newImageLoadTask);
                }

                LocalImageTaskPool.Remove(newImageLoadTask);
            };

            newImageLoadTask.RemoteLoadFailedCallback = (node, failedType) =>
            {
                // Maps remote outcomes to caller results: a null URL becomes FailedType.Lost, a
                // failed download becomes FailedType.Failed, and any other failure type goes to
                // the success callback with a null bitmap.
                if(failedType == RemoteLoadFailedType.UrlIsNull)
                {
                    if (failedCallback != null)
                    {
                        failedCallback(node, FailedType.Lost);
                    }
                }
                else if (failedType == RemoteLoadFailedType.DownloadFailed)
                {
                    if (failedCallback != null)
                    {
                        failedCallback(node, FailedType.Failed);
                    }
                }
                else
                {
                    if (successCallback != null)
                    {
                        successCallback(node, null);
                    }

                }

                // The caller has already been told; only the pool removal, which would start the
                // next remote task, is skipped while clearing.
                if (isClearing == true)
                {
                    return;
                }

                RemoteImageTaskPool.Remove(newImageLoadTask);
            };

            // Adding raises the local queue's Add event, and its handler may start this task
            // before this method returns.
            List<ImageLoadTask> localImageLoadTasks = new List<ImageLoadTask>(LocalImageLoadTaskQueue);
            if (!localImageLoadTasks.Contains(newImageLoadTask))
            {
                LocalImageLoadTaskQueue.Add(newImageLoadTask);
            }
        }

        /// <summary>
        /// Public entry point. A node that already has a task in any of the four collections,
        /// matched with ==, is ignored, and the callbacks of this second call are never used. A
        /// node whose earlier task has left all collections gets a new task.
        /// </summary>
        public void LoadImage4NodeModel(NodeModel nodeModel, ImageProgress imageProgress, ImageLoadSuccessResult successCallback, ImageLoadFaildResult failedCallback)
        {
            try
            {
                if (isClearing == true)
                {
                    return;
                }

                // Searches list copies in this order: local queue, remote queue, local pool,
                // remote pool; the first match ends the search.
                List<ImageLoadTask> localImageLoadTasks = new List<ImageLoadTask>(LocalImageLoadTaskQueue);
                List<ImageLoadTask> remoteImageLoadTasks = new List<ImageLoadTask>(RemoteImageLoadTaskQueue);
                List<ImageLoadTask> localImageTaskPools = new List<ImageLoadTask>(LocalImageTaskPool);
                List<ImageLoadTask> remoteImageTaskPools = new List<ImageLoadTask>(RemoteImageTaskPool);

                ImageLoadTask imageLoadTask = localImageLoadTasks.FirstOrDefault(p =>
                {
                    return (p != null && p.NodeModel == nodeModel);
                });

                if (imageLoadTask == null)
                {
                    imageLoadTask = remoteImageLoadTasks.FirstOrDefault(p =>
                    {
                        return (p != null && p.NodeModel == nodeModel);
                    });
                }

                if (imageLoadTask == null)
                {
                    imageLoadTask = localImageTaskPools.FirstOrDefault(p =>
                    {
                        return (p != null && p.NodeModel == nodeModel);
                    });
                }

                if (imageLoadTask == null)
                {
                    imageLoadTask = remoteImageTaskPools.FirstOrDefault(p =>
                    {
                        return (p != null && p.NodeModel == nodeModel);
                    });
                }

                if (imageLoadTask != null)
                {
                    return;
                }

                AddNewImageLoadTask(nodeModel, imageProgress, successCallback, failedCallback);
            }
            catch (Exception exception)
            {
                // Any exception while looking up or queuing is published as a TrackedMessage
                // through the shared event aggregator, and the caller is told the load failed.
                TrackedMessage tm = new TrackedMessage("添加图片资源加载任务时出错！", Infrastucture.EventNames.MessageType.Exception, exception);
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
                if (failedCallback != null)
                {
                    failedCallback(nodeModel, FailedType.Failed);
                }
                return;
            }
        }

        /// <summary>
        /// Cancels only a node's remote work, matching on NodeModel.Identifier rather than on the
        /// reference. It searches the remote queue first and then the remote pool, so a task still
        /// in the local stage is not found.
        /// </summary>
        public bool CancelTask(NodeModel nodeModel)
        {
            try
            {
                ImageLoadTask task = new List<ImageLoadTask>(RemoteImageLoadTaskQueue).FirstOrDefault(p =>
                {
                    return p.NodeModel.Identifier.Equals(nodeModel.Identifier);
                });

                if (task != null)
                {
                    task.Cancel();
                    // Removing from the queue starts nothing, because the queue handler reacts
                    // only to Add.
                    RemoteImageLoadTaskQueue.Remove(task);
                    return true;
                }

                task = new List<ImageLoadTask>(RemoteImageTaskPool).FirstOrDefault(p =>
                {
                    return p.NodeModel.Identifier.Equals(nodeModel.Identifier);
                });

                if (task != null)
                {
                    task.Cancel();
                    // This Remove triggers the remote pool handler, so a cancelled download frees
                    // its slot and the next queued remote task starts.
                    RemoteImageTaskPool.Remove(task);
                    return true;
                }
                // Finding no match still returns true; false comes only from an exception, which
                // is published the same way as in LoadImage4NodeModel.
                return true;
            }
            catch (Exception exception)
            {
                TrackedMessage tm = new TrackedMessage("取消图片下载任务时出错！", Infrastucture.EventNames.MessageType.Exception, exception);
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
                return false;
            }
        }

        /// <summary>
        /// Empties all four collections: queued tasks are dropped without Cancel, while pooled
        /// tasks get Cancel before their pool is cleared.
        /// </summary>
        public void CancelAllTasks()
        {
            // Set first so that any handler or callback running during the clear returns before it
            // can move tasks or start new loads.
            isClearing = true;
            try
            {
                RemoteImageLoadTaskQueue.Clear();
                LocalImageLoadTaskQueue.Clear();

                // Loops over a copy so the pool can change while its tasks are cancelled.
                foreach (ImageLoadTask task in new List<ImageLoadTask>(RemoteImageTaskPool))
                {
                    task.Cancel();
                }
                RemoteImageTaskPool.Clear();

                foreach(ImageLoadTask task1 in new List<ImageLoadTask>(LocalImageTaskPool))
                {
                    task1.Cancel();
                }
                LocalImageTaskPool.Clear();

                // The flag is reset on both the normal path and the exception path, so a failed
                // clear does not leave the loader refusing all new requests.
                isClearing = false;
            }
            catch(Exception)
            {
                isClearing = false;
            }
        }
    }
}

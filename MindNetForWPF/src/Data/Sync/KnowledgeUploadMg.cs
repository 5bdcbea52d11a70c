/*
 * Queues knowledge entries built from maps, uploads them in small batches with retries, and
 * reports once when everything is done. Each public upload call first cancels all earlier work,
 * fills the pending list and starts a task, and GetKnowledgeUploadTask takes up to three pending
 * entries that share one DirectoryName and SourceName. When a task reports back, its callback
 * sorts the entries into succeeded, retry or finally failed. Removing the task from
 * UploadingTaskPool then fires CollectionChanged, which starts the next batch or, when nothing is
 * pending or running, invokes the stored callback.
 */
using Business.BusinessModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 知识库上传管理器：
    ///     -原则上，知识上传单例即可，用于处理多任务
    ///-处理：
    ///     -获取任务条件，单一工作空间限制【DirectoryName、SourceName】
    /// </summary>
    public class KnowledgeUploadMg
    {
        /// <summary>
        /// Created on the first GetInstance call; all uploads share this one instance and its
        /// pools.
        /// </summary>
        private static KnowledgeUploadMg sharedMg;//知识库上传管理器
        /// <summary>
        /// Set by each upload call and cleared by CancelAllTasks, so only the most recent caller is
        /// notified.
        /// </summary>
        private KnowledgeUploadEvent KnowledgeUploadCallback;//知识库上传回调
        public static KnowledgeUploadMg GetInstance()
        {
            if (sharedMg == null)
            {
                sharedMg = new KnowledgeUploadMg();
            }
            return sharedMg;
        }

        /// <summary>
        /// With one slot, batches run one after another.
        /// </summary>
        private readonly int MaxTaskCount = 1;//上传任务最大线程数-控制上传稳定并发性
        private readonly int KnowledgeCountPerTask = 3;//每个任务处理的知识数-控制任务流控
        /// <summary>
        /// An entry is given up once its FailedTimes reaches this value; since FailedTimes starts
        /// at zero, each entry is tried at most three times.
        /// </summary>
        private readonly long UploadRetryTimes = 3;//知识上传重试次数

        private readonly object locker = new object();
        private readonly List<KnowledgeUploadModel> KnowledgeUploadModels = new List<KnowledgeUploadModel>();//待上传知识库模型池
        private readonly List<KnowledgeUploadModel> SucceedKnowledgeUploadModels = new List<KnowledgeUploadModel>();//上传成功知识库模型池
        private readonly List<KnowledgeUploadModel> FailedKnowledgeUploadModels = new List<KnowledgeUploadModel>();//上传失败知识库模型池

        /// <summary>
        /// Removing a task from this pool is what drives the next batch, through
        /// UploadingTaskPool_CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<KnowledgeUploadTask> UploadingTaskPool = new ObservableCollection<KnowledgeUploadTask>();//上传任务池

        private KnowledgeUploadMg()
        {
            this.UploadingTaskPool.CollectionChanged += UploadingTaskPool_CollectionChanged;
        }

        /// <summary>
        /// 监听任务池变化
        /// </summary>
        private void UploadingTaskPool_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only Remove starts new work; Clear in CancelAllTasks raises Reset instead, so
            // cancelling does not start a new batch.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                this.StartNewUploadingTask();
            }
        }

        //增加任务
        private void StartNewUploadingTask()
        {
            // Finish condition: nothing running and nothing pending. success is true only when no
            // entry ran out of retries, and the succeeded list is passed along as it stands.
            if (this.UploadingTaskPool.Count == 0 && this.KnowledgeUploadModels.Count == 0)
            {
                bool success = this.FailedKnowledgeUploadModels.Count == 0;
                this.KnowledgeUploadCallback?.Invoke(success, this.SucceedKnowledgeUploadModels);
                return;
            }
            // Fills free slots and stops when no batch can be formed.
            while (this.UploadingTaskPool.Count < this.MaxTaskCount)
            {
                KnowledgeUploadTask uploadTask = this.GetKnowledgeUploadTask();
                if (uploadTask == null)
                {
                    break;
                }
                this.UploadingTaskPool.Add(uploadTask);
                uploadTask.StartUploadTask();
            }
        }

        /// <summary>
        /// 取消所有上传任务
        /// </summary>
        public void CancelAllTasks()
        {
            try
            {
                // Dropping the callback first means no caller is notified for cancelled work.
                // Tasks already started are ignored when they report back, because they are no
                // longer in UploadingTaskPool.
                this.KnowledgeUploadCallback = null;
                this.KnowledgeUploadModels.Clear();
                this.SucceedKnowledgeUploadModels.Clear();
                this.FailedKnowledgeUploadModels.Clear();
                this.UploadingTaskPool.Clear();
            }
            catch (Exception ex)
            {
                Infrastucture.Logger.LogException("取消知识库文件上传任务时出错！", ex);
            }
        }

        #region 上传新知识模型
        /// <summary>
        /// 上传知识库模型池
        /// </summary>
        public void UploadMapModels2CloudKnowledgeLib(List<KnowledgeUploadModel> knowledgeUploadModels, KnowledgeUploadEvent knowledgeUploadFinished)
        {
            this.CancelAllTasks();
            this.KnowledgeUploadCallback = knowledgeUploadFinished;
            // KnowledgeUploadModel does not override Equals, so Distinct only removes repeats of
            // the same instance.
            knowledgeUploadModels = knowledgeUploadModels.Distinct().ToList();
            this.KnowledgeUploadModels.AddRange(knowledgeUploadModels);
            if (this.KnowledgeUploadModels.Count == 0)
            {
                // An empty input is reported at once as success with an empty list, because no
                // task removal would ever reach the finish check.
                this.KnowledgeUploadCallback?.Invoke(true, new List<KnowledgeUploadModel>());
                return;
            }
            // After CancelAllTasks the pool is empty, so one task starts here; later batches start
            // from the CollectionChanged handler.
            if (this.UploadingTaskPool.Count < this.MaxTaskCount)
            {
                KnowledgeUploadTask uploadTask = this.GetKnowledgeUploadTask();
                if (uploadTask != null)
                {
                    this.UploadingTaskPool.Add(uploadTask);
                    uploadTask.StartUploadTask();
                }
            }
        }
        /// <summary>
        /// 上传文件地图模型
        /// </summary>
        public void UploadMapModels2CloudKnowledgeLib(string directoryName, string sourceName, List<MapModel> mapModels, KnowledgeUploadEvent knowledgeUploadFinished)
        {
            this.CancelAllTasks();
            this.KnowledgeUploadCallback = knowledgeUploadFinished;
            lock (this.locker)
            {
                foreach (MapModel mapModel in mapModels)
                {
                    // The pending list was just cleared, so this only replaces an earlier map from
                    // the same call that has the same Identifier.
                    KnowledgeUploadModel oldModel = this.KnowledgeUploadModels.FirstOrDefault(p => p.Identifier.Equals(mapModel.Identifier));
                    if (oldModel != null)
                    {
                        this.KnowledgeUploadModels.Remove(oldModel);
                    }
                    KnowledgeUploadModel model = new KnowledgeUploadModel(mapModel, directoryName, sourceName);
                    // Inserting at the front reverses the order: maps A, B, C are queued as C, B,
                    // A, so C is uploaded first.
                    this.KnowledgeUploadModels.Insert(0, model);
                }
            }
            if (this.KnowledgeUploadModels.Count == 0)
            {
                this.KnowledgeUploadCallback?.Invoke(true, new List<KnowledgeUploadModel>());
                return;
            }
            if (this.UploadingTaskPool.Count < this.MaxTaskCount)
            {
                KnowledgeUploadTask uploadTask = this.GetKnowledgeUploadTask();
                if (uploadTask != null)
                {
                    this.UploadingTaskPool.Add(uploadTask);
                    uploadTask.StartUploadTask();
                }
            }
        }
        #endregion
        /// <summary>
        /// 获取知识库上传任务：
        ///     -条件筛选：根据DirectoryName、SourceName对知识文件进行分组，提取其中一批次知识库进行上传，剩余待上传
        /// </summary>
        private KnowledgeUploadTask GetKnowledgeUploadTask()
        {
            // Null tells StartNewUploadingTask that no batch can be formed, which ends its fill
            // loop.
            if (this.KnowledgeUploadModels.Count == 0)
            {
                return null;
            }
            lock (this.locker)
            {
                string directoryName = "";
                string sourceName = "";
                List<KnowledgeUploadModel> uploadModels = new List<KnowledgeUploadModel>();
                // GroupBy keeps groups in order of first appearance, so the batch comes from the
                // directory, and then the source, of the earliest pending entry.
                var directoryGroup = this.KnowledgeUploadModels.GroupBy(x => x.DirectoryName);//先按目录分组
                foreach (var directoryItem in directoryGroup)
                {
                    directoryName = directoryItem.Key;
                    List<KnowledgeUploadModel> knowledgeModels = new List<KnowledgeUploadModel>();
                    knowledgeModels.AddRange(directoryItem);
                    var groups = knowledgeModels.GroupBy(x => x.SourceName);//再按文件分组
                    foreach (var group in groups)
                    {
                        sourceName = group.Key;
                        // A source group is never empty, so both loops stop after taking the first
                        // one.
                        uploadModels.AddRange(group);
                        if (uploadModels.Count > 0)
                        {
                            break;
                        }
                    }
                    if (uploadModels.Count > 0)
                    {
                        break;
                    }
                }
                if (uploadModels.Count <= 0)
                {
                    return null;
                }
                KnowledgeUploadTask uploadTask = new KnowledgeUploadTask(directoryName, sourceName);
                // Takes at most KnowledgeCountPerTask entries and removes them from the pending
                // list. For example, five entries with one directory and source give a task of
                // three, and the other two form the next task.
                for (int k = 0; k < this.KnowledgeCountPerTask; k++)
                {
                    KnowledgeUploadModel uploadModel = uploadModels.FirstOrDefault();
                    if (uploadModel == null)
                    {
                        break;
                    }
                    uploadTask.UploadKnowledges.Add(uploadModel);
                    this.KnowledgeUploadModels.Remove(uploadModel);
                    uploadModels.Remove(uploadModel);
                }
                uploadTask.UploadCallback = (success, succeedModels, failedModels) =>
                {
                    // Ignores reports from tasks no longer in the pool, such as those dropped by
                    // CancelAllTasks.
                    if (!this.UploadingTaskPool.Contains(uploadTask))
                    {
                        return;
                    }
                    if (failedModels != null && failedModels.Count > 0)
                    {
                        // FailedTimes is raised before sorting: an entry at 2 becomes 3 and is
                        // finally failed, while one at 0 becomes 1 and goes back to the end of the
                        // pending list.
                        this.UpdateErrorInfo(failedModels);
                        List<KnowledgeUploadModel> waitUploadKnowledges = failedModels.FindAll(p => p.FailedTimes < this.UploadRetryTimes);
                        List<KnowledgeUploadModel> finalFailedKnowledges = failedModels.FindAll(p => p.FailedTimes >= this.UploadRetryTimes);
                        this.KnowledgeUploadModels.AddRange(waitUploadKnowledges);
                        this.FailedKnowledgeUploadModels.AddRange(finalFailedKnowledges);
                    }
                    if (succeedModels != null && succeedModels.Count > 0)
                    {
                        this.SucceedKnowledgeUploadModels.AddRange(succeedModels);
                    }
                    // Must come last, because the Remove notification starts the next task or the
                    // finish callback, and both read the lists updated above.
                    this.UploadingTaskPool.Remove(uploadTask);
                };
                return uploadTask;
            }
        }

        /// <summary>
        /// 更新上传错误记录
        /// </summary>
        private void UpdateErrorInfo(List<KnowledgeUploadModel> uploadModels)
        {
            foreach (KnowledgeUploadModel uploadModel in uploadModels)
            {
                uploadModel.FailedTimes += 1;
            }
        }
        public delegate void KnowledgeUploadEvent(bool success, List<KnowledgeUploadModel> succeedUploads);//知识库上传回调
    }

    /// <summary>
    /// 知识库上传数据模型
    /// </summary>
    public class KnowledgeUploadModel
    {
        /// <summary>
        /// Set only in the constructor; DirectoryName and SourceName decide which batch an entry
        /// joins.
        /// </summary>
        internal string DirectoryName { get; } = "";//文件目录名
        internal string SourceName { get; } = "";//文件名
        internal int FailedTimes { get; set; }//上传失败次数
        internal string Identifier { get; }//知识标识
        internal string RootNodeIdentifier { get; }//根节点标识
        internal string Name { get; }//知识名称
        /// <summary>
        /// Copies the identifier, root node identifier and name when the entry is built, so later
        /// changes to those map properties are not seen.
        /// </summary>
        public KnowledgeUploadModel(MapModel mapModel, string directoryName, string sourceName)
        {
            this.Identifier = mapModel.Identifier;
            this.RootNodeIdentifier = mapModel.RootNodeIdentifier;
            this.Name = mapModel.Name;
            this.DirectoryName = directoryName;
            this.SourceName = sourceName;
        }
    }
}

/*
 * Loads the saved workspaces from the local SQLite database, either in one synchronous pass or as
 * background tasks, and returns them sorted by the configured sort type. The asynchronous
 * overloads wrap each workspace in a LocalLoadTask and add it to loadQueue. The collection-changed
 * handlers then move queued tasks into loadPool and start them, keeping at most MaxConcurrentTasks
 * in the pool. Each task callback removes its task from the pool, which frees a slot for the next
 * queued task, and a shared countdown decides which callback delivers the final result. The
 * singleton's result list, queue and pool are shared by every load, so a new load or ClearAllTasks
 * resets state that a load still running also uses.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using DAL;
using Business.BusinessModel;
using Business;
using Business.BusinessModel.Repository;
using System.Collections.Specialized;
using Business.Enum;
using Infrastucture;
using Infrastucture.EventNames;

namespace MindNetForWPF.Data
{
    public class LocalDataLoader
    {
        /// <summary>
        /// Created lazily by GetInstance; the constructor is private, so all callers share this one
        /// loader and its collections.
        /// </summary>
        static LocalDataLoader instance;
        /// <summary>
        /// Result list shared by all load methods: each load clears it, task callbacks append to
        /// it, and the Completion path replaces it with the sorted copy that it passes on.
        /// </summary>
        List<WorkSpaceModel> workSpaceModels = new List<WorkSpaceModel>();

        object loadQueueLock = new object();
        /// <summary>
        /// Tasks waiting to start, taken in insertion order by GetLocalLoadTask; adding one fires
        /// LoadQueue_CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<LocalLoadTask> loadQueue = new ObservableCollection<LocalLoadTask>();

        object loadPoolLock = new object();
        /// <summary>
        /// Tasks that have been started and not yet reported. Its Count is what the handlers
        /// compare against MaxConcurrentTasks, and removing a task fires LoadPool_CollectionChanged
        /// to start the next one.
        /// </summary>
        private readonly ObservableCollection<LocalLoadTask> loadPool = new ObservableCollection<LocalLoadTask>();

        /// <summary>
        /// Set only while ClearAllTasks runs, so the Reset events from clearing the collections
        /// start no new tasks.
        /// </summary>
        bool isClearing = false;

        /// <summary>
        /// Upper bound on tasks in loadPool; the handlers only start a task when the pool count is
        /// below this value.
        /// </summary>
        const int MaxConcurrentTasks = 4;

        private LocalDataLoader()
        {
            // 允许其他线程访问集合
            BindingOperations.EnableCollectionSynchronization(loadQueue, loadQueueLock);
            // Registering these lock objects makes WPF bindings on the collections take the same
            // locks this class uses around its own changes.
            BindingOperations.EnableCollectionSynchronization(loadPool, loadPoolLock);

            loadQueue.CollectionChanged += LoadQueue_CollectionChanged;
            loadPool.CollectionChanged += LoadPool_CollectionChanged;
        }
        /// <summary>
        /// Refills a freed slot: when a finished task's callback removes it from the pool, this
        /// starts the first queued task if the pool has room. Add, Reset and other actions are
        /// ignored, so moving a task into the pool from here does not recurse.
        /// </summary>
        private void LoadPool_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isClearing)
            {
                return;
            }
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // 如果正在执行的任务数量少于最大并发限制，继续执行下一个任务
                if (loadPool.Count < MaxConcurrentTasks)
                {
                    var task = GetLocalLoadTask();
                    if (task != null)
                    {
                        // LoadFromLocalDatabase returns as soon as the work is scheduled on the
                        // thread pool, so the callback that removed a task is not held up here.
                        task.LoadFromLocalDatabase();
                    }

                }
            }
        }
        /// <summary>
        /// Starts work as tasks are queued. Example: with MaxConcurrentTasks 4 and six workspaces,
        /// the first four adds each find the pool below 4 and start a task. The fifth and sixth
        /// stay queued until a callback removes a finished task from the pool. The task started
        /// here is the first one in the queue, not necessarily the one just added.
        /// </summary>
        private void LoadQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isClearing)
            {
                return;
            }
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // 如果正在执行的任务数量少于最大并发限制，启动下一个任务
                if (loadPool.Count < MaxConcurrentTasks)
                {
                    var task = GetLocalLoadTask();
                    if (task != null)
                    {
                        task.LoadFromLocalDatabase();
                    }
                }
            }
        }
        /// <summary>
        /// Moves the first queued task into the pool and returns it, or returns null when the queue
        /// is empty. The pool gets the task before the queue loses it, both under the queue lock.
        /// Monitors are re-entrant, so this also works when the handler fires while the caller
        /// already holds loadQueueLock.
        /// </summary>
        private LocalLoadTask GetLocalLoadTask()
        {
            // 如果没有项目加载任务，等待下一个任务（任务的加载在CollectionChanged事件里添加）
            LocalLoadTask task;
            lock (loadQueueLock)
            {
                task = loadQueue.FirstOrDefault();

                if (task != null)
                {
                    lock (loadPoolLock)
                    {
                        if (!loadPool.Contains(task))
                        {
                            // This Add fires LoadPool_CollectionChanged with an Add action, which
                            // that handler ignores.
                            loadPool.Add(task);
                        }
                    }

                    if (loadQueue.Contains(task))
                    {
                        // This Remove fires LoadQueue_CollectionChanged with a Remove action,
                        // which is ignored, so no second task starts from here.
                        loadQueue.Remove(task);
                    }
                }
            }
            return task;
        }
        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static LocalDataLoader GetInstance()
        {
            if (instance == null)
            {
                instance = new LocalDataLoader();
            }
            return instance;
        }
        /// <summary>
        /// 根据排序方式重新调整项目排序
        /// </summary>
        /// <param name="workSpaceModels"></param>
        /// <returns></returns>
        List<WorkSpaceModel> ReorderWorkspaceList(List<WorkSpaceModel> workSpaceModels)
        {
            // 根据排序方式重新调整项目排序
            var sortType = ConfigHelper.GetFileSortType();
            // Any sort type other than CreateTime and ModifyTime falls back to name order. Each
            // branch returns a new list, so the caller must use the returned value.
            if (sortType == FileSortType.CreateTime)
            {
                workSpaceModels = ReorderWorkspacesByCreateTime(workSpaceModels);
            }
            else if (sortType == FileSortType.ModifyTime)
            {
                workSpaceModels = ReorderWorkspaceListByModifyTime(workSpaceModels);
            }
            else
            {
                workSpaceModels = ReorderWorkspacesByName(workSpaceModels);
            }
            return workSpaceModels;
        }
        /// <summary>
        /// 加载本地数据（同步执行）
        /// </summary>
        public List<WorkSpaceModel> LoadLocalData(bool IgnoreNodes = false)
        {
            try
            {
                // The list returned by the previous synchronous call is this same object, so it is
                // emptied here too.
                workSpaceModels.Clear();
                WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                List<WorkSpaceModel> WorkSpaces = workSpaceRepository.GetAll();

                // When the repository returns null, the result is the empty shared list; null is
                // returned only after an exception.
                if (WorkSpaces == null) { return workSpaceModels; }

                List<WorkSpaceModel> needSaveWorkspaces = new List<WorkSpaceModel>();
                foreach (WorkSpaceModel tmpSpaceModel in WorkSpaces)
                {
                    // GetAll gives the list of workspaces, and GetSpaceModel then loads each one
                    // in full, with IgnoreNodes passed through.
                    WorkSpaceModel workSpaceModel = workSpaceRepository.GetSpaceModel(tmpSpaceModel, IgnoreNodes);
                    if (workSpaceModel.rootFileModel == null)
                    {
                        // 本地项目导出时没有导出mmap文件，创建一个默认mmap文件，并保存到数据库中
                        MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                        var mapModel = mapRepository.CreateRootModel(workSpaceModel);
                        mapRepository.SaveToDatabase(mapModel);
                        workSpaceRepository.SaveToDatabase(workSpaceModel);
                    }
                    if (string.IsNullOrEmpty(workSpaceModel.CreateTime))
                    {
                        workSpaceModel.CreateTime = "2018-1-1 0:0:0"; //适配1.2版本无创建时间的文件，所以默认以2018-1-1创建
                        // Collected so that one batch save after the loop covers every workspace
                        // whose times were filled in.
                        needSaveWorkspaces.Add(workSpaceModel);
                    }
                    if (string.IsNullOrEmpty(workSpaceModel.ModifyTime))
                    {
                        MapModel map = workSpaceModel.rootFileModel;
                        if (!string.IsNullOrEmpty(map.ModifyTime))
                        {
                            workSpaceModel.ModifyTime = map.ModifyTime;//以最后修改任务的时间作为项目的修改时间，1.X版本文件都无修改时间
                        }
                        else
                        {
                            workSpaceModel.ModifyTime = "2018-1-1 0:0:0";
                        }
                        // A workspace missing both times was already added by the CreateTime
                        // branch; the Contains check keeps it from being listed twice.
                        if (!needSaveWorkspaces.Contains(workSpaceModel))
                        {
                            needSaveWorkspaces.Add(workSpaceModel);
                        }
                    }
                    workSpaceModels.Add(workSpaceModel);
                }
                if (needSaveWorkspaces != null && needSaveWorkspaces.Count > 0)
                {
                    workSpaceRepository.SaveToDatabase(needSaveWorkspaces);
                }

                // The sorted copy replaces the shared field and is also the returned list.
                workSpaceModels = ReorderWorkspaceList(workSpaceModels);
                return workSpaceModels;
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("获取本地项目文件列表时出错！", Infrastucture.EventNames.MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
            }
            // Reached only when the try block threw, so callers can tell an error (null) from
            // having no workspaces (empty list).
            return null;
        }
        /// <summary>
        /// 异步加载本地数据（多任务执行）
        /// </summary>
        /// <param name="completion">完成回调</param>
        /// <param name="ignoreNodes">是否忽略节点</param>
        public void LoadLocalData(Completion completion, bool ignoreNodes = false)
        {
            try
            {
                // Clearing raises a Reset event, which LoadPool_CollectionChanged ignores. Tasks
                // queued by an earlier load stay in loadQueue.
                loadPool.Clear();
                workSpaceModels.Clear();

                var workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                var workSpaces = workSpaceRepository.GetAll();

                if (workSpaces != null && workSpaces.Any())
                {
                    // Selected from the GetAll results before any task runs; these objects are
                    // what the final batch save writes.
                    var needSaveWorkspaces = workSpaces.FindAll(p => string.IsNullOrEmpty(p.CreateTime) || string.IsNullOrEmpty(p.ModifyTime));
                    // Countdown of workspaces still to report; each duplicate, success or failure
                    // takes one off. Example: three workspaces with one already queued. The
                    // duplicate takes the count to 2, the two tasks take it to 1 and then 0, and
                    // the second task to finish saves, sorts and calls completion.
                    int workspaceCount = workSpaces.Count;
                    // 添加加载项目任务
                    foreach (var workSpaceModel in workSpaces)
                    {
                        try
                        {
                            // TryEnter waits up to 50000 ms. The lock inside re-enters the same
                            // monitor, and the finally releases the TryEnter hold. If the wait
                            // times out, the duplicate check is skipped and a task is created
                            // anyway.
                            if (Monitor.TryEnter(loadPoolLock, 50000))
                            {
                                lock (loadPoolLock)
                                {
                                    // A workspace already waiting in loadQueue, from this load or
                                    // an earlier one, gets no second task. Tasks already moved
                                    // into the pool are not checked.
                                    LocalLoadTask findTask = loadQueue.FirstOrDefault(p => p != null && p.WorkSpaceModel == workSpaceModel);
                                    if (findTask != null)
                                    {
                                        // 项目已经存在加载任务中，不再添加重复的加载任务
                                        if (Interlocked.Decrement(ref workspaceCount) <= 0)
                                        {
                                            // Fires only when the countdown reaches 0 at a
                                            // duplicate, such as when every workspace is already
                                            // queued, and then passes an empty list.
                                            completion?.Invoke(new List<WorkSpaceModel>());
                                        }
                                        // continue leaves through the finally block, which
                                        // releases the monitor.
                                        continue;
                                    }
                                }
                            }
                        }
                        catch (Exception){}
                        finally
                        {
                            if (Monitor.IsEntered(loadPoolLock))
                            {
                                Monitor.Exit(loadPoolLock);
                            }
                        }

                        LocalLoadTask loadTask = new LocalLoadTask();
                        loadTask.WorkSpaceModel = workSpaceModel;
                        loadTask.IgnoreNodes = ignoreNodes;
                        loadTask.SucceedCallback = obj =>
                        {
                            // 加载任务完成后清理执行池
                            try
                            {
                                if (Monitor.TryEnter(loadPoolLock, 50000))
                                {
                                    lock (loadPoolLock)
                                    {
                                        if (loadPool.Contains(loadTask))
                                        {
                                            // Removing the task fires LoadPool_CollectionChanged,
                                            // which may start the next queued task before this
                                            // callback goes on.
                                            loadPool.Remove(loadTask);
                                        }
                                    }
                                }
                            }
                            catch (Exception){}
                            finally
                            {
                                if (Monitor.IsEntered(loadPoolLock))
                                {
                                    Monitor.Exit(loadPoolLock);
                                }
                            }

                            lock (loadPoolLock)
                            {
                                // The add is done under loadPoolLock because several task
                                // callbacks can run on thread-pool threads at the same time.
                                workSpaceModels.Add(obj);
                            }
                            // The task callbacks run on thread-pool threads, so this decrement is
                            // atomic; it follows the add, so the task that reaches 0 sees every
                            // loaded workspace.
                            if (Interlocked.Decrement(ref workspaceCount) <= 0)
                            {
                                if (needSaveWorkspaces != null && needSaveWorkspaces.Count > 0)
                                {
                                    workSpaceRepository.SaveToDatabase(needSaveWorkspaces);
                                }
                                // 根据排序方式重新调整项目排序
                                workSpaceModels = ReorderWorkspaceList(workSpaceModels);
                                // Runs on the thread-pool thread of the last task to finish, not
                                // on the thread that called LoadLocalData.
                                completion?.Invoke(workSpaceModels);
                            }
                        };
                        // A failed workspace is counted off but never added, so the final list
                        // holds only the workspaces that loaded. Here the decrement comes before
                        // the pool removal, the reverse of the order in the success path.
                        loadTask.FailedCallback = obj =>
                        {
                            int remaining = Interlocked.Decrement(ref workspaceCount);
                            // 加载任务失败后清理执行池
                            try
                            {
                                if (Monitor.TryEnter(loadPoolLock, 50000))
                                {
                                    lock (loadPoolLock)
                                    {
                                        if (loadPool.Contains(loadTask))
                                        {
                                            loadPool.Remove(loadTask);
                                        }
                                    }
                                }
                            }
                            catch (Exception){}
                            finally
                            {
                                if (Monitor.IsEntered(loadPoolLock))
                                {
                                    Monitor.Exit(loadPoolLock);
                                }
                            }

                            // Same final step as the success callback, so the result is delivered
                            // whether the last task to finish succeeded or failed.
                            if (remaining <= 0)
                            {
                                    if (needSaveWorkspaces != null && needSaveWorkspaces.Count > 0)
                                    {
                                        workSpaceRepository.SaveToDatabase(needSaveWorkspaces);
                                    }
                                    // 根据排序方式重新调整项目排序
                                    workSpaceModels = ReorderWorkspaceList(workSpaceModels);
                                    completion?.Invoke(workSpaceModels);
                            }
                        };
                        bool queued = false;
                        try
                        {
                            // If this wait times out, the task is not queued: queued stays false,
                            // and the countdown still includes this workspace.
                            if (Monitor.TryEnter(loadQueueLock, 50000))
                            {
                                lock (loadQueueLock)
                                {
                                    // Adding to the queue fires LoadQueue_CollectionChanged,
                                    // which may start this task at once, even before the loop
                                    // ends.
                                    loadQueue.Add(loadTask);
                                    queued = true;
                                }
                            }
                        }
                        catch (Exception){}
                        finally
                        {
                            if (Monitor.IsEntered(loadQueueLock))
                            {
                                Monitor.Exit(loadQueueLock);
                            }
                        }

                        // This check is skipped once the task is queued, since the task callbacks
                        // handle completion.
                        if (!queued && workspaceCount <= 0)
                        {
                                completion?.Invoke(workSpaceModels);
                        }
                    }
                }
                else
                {
                    // With no workspaces, or a null result, completion gets a new empty list at
                    // once, on the calling thread.
                    completion?.Invoke(new List<WorkSpaceModel>());
                }
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("在执行本地数据加载任务添加时出错！", Infrastucture.EventNames.MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
                // Completion is still called after an error, with an empty list, so a caller
                // waiting on it gets an answer.
                completion?.Invoke(new List<WorkSpaceModel>());
            }
        }
        /// <summary>
        /// 异步加载处理回调
        /// </summary>
        /// <param name="resultCallback">逐个处理回调</param>
        /// <param name="ignoreNodes">是否忽略节点</param>
        public void LoadLocalData(ResultCallback resultCallback, bool ignoreNodes = false)
        {
            try
            {
                // Unlike the Completion overload, this does not clear loadPool, so tasks from an
                // earlier load keep their slots.
                workSpaceModels.Clear();

                var workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                var workSpaces = workSpaceRepository.GetAll();

                if (workSpaces != null && workSpaces.Any())
                {
                    // Countdown as in the Completion overload; the report that takes it to 0
                    // carries finished = true.
                    int workspaceCount = workSpaces.Count;
                    // 添加加载项目任务
                    foreach (var workSpaceModel in workSpaces)
                    {
                        lock (loadQueueLock)
                        {
                            LocalLoadTask findTask = loadQueue.FirstOrDefault(p => p != null && p.WorkSpaceModel == workSpaceModel);
                            if (findTask != null)
                            {
                                // 项目已经存在加载任务中，不再添加重复的加载任务
                                workspaceCount--;
                                if (workspaceCount <= 0)
                                {
                                    // A duplicate reports (null, true) only when it is the last
                                    // outstanding workspace; other duplicates report nothing.
                                    resultCallback?.Invoke(null, true);
                                }
                                continue;
                            }
                        }

                        LocalLoadTask loadTask = new LocalLoadTask();
                        loadTask.WorkSpaceModel = workSpaceModel;
                        loadTask.IgnoreNodes = ignoreNodes;
                        loadTask.SucceedCallback = obj =>
                        {
                            workspaceCount--;
                            // Read right after the decrement, so finished is true for the report
                            // that takes the count to 0.
                            bool finished = workspaceCount <= 0 ? true : false;
                            // 加载任务完成后清理执行池
                            lock (loadPoolLock)
                            {
                                if (loadPool.Contains(loadTask))
                                {
                                    loadPool.Remove(loadTask);
                                }
                            }
                            // This adds the loaded obj, so the details loaded by the task are
                            // passed to resultCallback.
                            workSpaceModels.Add(obj);
                            // Called on the task's thread-pool thread; the pool removal above may
                            // already have started the next queued task.
                            resultCallback?.Invoke(obj, finished);
                        };
                        loadTask.FailedCallback = obj =>
                        {
                            workspaceCount--;
                            bool finished = workspaceCount <= 0 ? true : false;
                            // 加载任务失败后清理执行池
                            lock (loadPoolLock)
                            {
                                if (loadPool.Contains(loadTask))
                                {
                                    loadPool.Remove(loadTask);
                                }
                            }
                            // Failures report null with the same finished flag, so callers must
                            // skip nulls and still check finished.
                            resultCallback?.Invoke(null, finished);
                        };
                        lock (loadQueueLock)
                        {
                            // Queuing fires LoadQueue_CollectionChanged on this thread while the
                            // lock is held; GetLocalLoadTask re-enters the same lock.
                            loadQueue.Add(loadTask);
                        }
                    }
                }
                else
                {
                    // No workspaces, or a null result: one report of (null, true) on the calling
                    // thread.
                    resultCallback?.Invoke(null, true);
                }
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("在添加本地数据加载任务时出错！", Infrastucture.EventNames.MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
                // Reports finished after an error, so the caller stops waiting for tasks that were
                // never queued.
                resultCallback?.Invoke(null, true);
            }
        }
        /// <summary>
        /// 清理所有本地数据加载任务
        /// </summary>
        public void ClearAllTasks()
        {
            // Set before the collections are cleared, so their Reset events, and any pool removal
            // by a task callback during the clear, start nothing new.
            isClearing = true;
            try
            {
                workSpaceModels.Clear();

                lock(loadQueueLock)
                {
                    // The queue is emptied first, so no waiting task can be moved into the pool
                    // while the pool is being cancelled.
                    loadQueue.Clear();
                }
                lock(loadPoolLock)
                {
                    foreach(var task in loadPool)
                    {
                        // Cancel stops a task that has not started yet; a task already running
                        // does not call its success callback.
                        task.Cancel();
                    }
                    // The Contains checks in the task callbacks then find nothing to remove for
                    // these tasks.
                    loadPool.Clear();
                }
                isClearing = false;
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("清理本地数据加载任务时出错！", Infrastucture.EventNames.MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
                // isClearing is reset on the error path as well, so later loads can start tasks
                // again.
                isClearing = false;
            }
        }
        /// <summary>
        /// 根据修改时间降序排列后（通过创建时间和文件名区分排序优先级）
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public static List<WorkSpaceModel> ReorderWorkspaceListByModifyTime(List<WorkSpaceModel> workSpaceModels)
        {
            // Sorts by descending ModifyTime, then descending CreateTime, then ascending name. The
            // times are compared as strings, not parsed as dates, and ToList leaves the input list
            // unchanged.
            workSpaceModels = workSpaceModels.OrderByDescending(i => i.ModifyTime).ThenByDescending(i => i.CreateTime).ThenBy(i => i.name).ToList();
            return workSpaceModels;
        }
        /// <summary>
        /// 根据创建时间降序排列后（通过修改时间和文件名区分排序优先级）
        /// </summary>
        /// <param name="workSpaceModels"></param>
        /// <returns></returns>
        public static List<WorkSpaceModel> ReorderWorkspacesByCreateTime(List<WorkSpaceModel> workSpaceModels)
        {
            // Sorts by descending CreateTime, then descending ModifyTime, then ascending name, all
            // compared as strings.
            workSpaceModels = workSpaceModels.OrderByDescending(i => i.CreateTime).ThenByDescending(i => i.ModifyTime).ThenBy(i => i.name).ToList();
            return workSpaceModels;
        }
        /// <summary>
        /// 根据文件名升序排列后（通过修改时间和创建时间区分排序优先级）
        /// </summary>
        /// <param name="workSpaceModels"></param>
        /// <returns></returns>
        public static List<WorkSpaceModel> ReorderWorkspacesByName(List<WorkSpaceModel> workSpaceModels)
        {
            // Sorts by ascending name, then descending ModifyTime and CreateTime as tie-breakers.
            workSpaceModels = workSpaceModels.OrderBy(i => i.name).ThenByDescending(i => i.ModifyTime).ThenByDescending(i => i.CreateTime).ToList();
            return workSpaceModels;
        }

        public static void LoadWorkspaceAsync(WorkSpaceModel workSpaceModel, DatabaseType databaseType, WorkspaceLoadCallback loadCallback)
        {
            try
            {
                // Returns before the load runs. loadCallback is called on a thread-pool thread
                // with the model read again by its identifier.
                Task.Run(() =>
                {
                    WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(databaseType);
                    workSpaceModel = workSpaceRepository.GetWorkSpaceModel(workSpaceModel.identifier, false);
                    loadCallback?.Invoke(workSpaceModel, true);
                });
            }
            catch (Exception)
            {
                // This catch handles errors raised while starting the task.
                loadCallback?.Invoke(null, false);
            }
        }

        public static void LoadMapAsync(MapModel mapModel, DatabaseType databaseType, MapLoadCallback loadCallback)
        {
            try
            {
                Task.Run(() =>
                {
                    //加载节点
                    NodeRepository nodeRepository = new NodeRepository(databaseType);
                    // GetAllMapModel lists the maps under mapModel. Only entries of type File are
                    // kept, and their nodes are fetched before the callback runs.
                    List<MapModel> mapModels = mapModel.GetAllMapModel();
                    mapModels = mapModels.FindAll(m => m.FileType == MMMapType.File);
                    foreach (MapModel model in mapModels)
                    {
                        List<NodeModel> nodeModels = nodeRepository.GetNodeModelsByMap(model);
                    }

                    // The callback gets the same mapModel object that was passed in.
                    loadCallback?.Invoke(mapModel, true);
                });
            }
            catch (Exception)
            {
                loadCallback?.Invoke(null, false);
            }
        }

        /// <summary>
        /// Receives the sorted list from the last task to finish, or an empty list when there is
        /// nothing to load, when the countdown ends at a duplicate, or when adding tasks throws.
        /// </summary>
        public delegate void Completion(List<WorkSpaceModel> workSpaceModels);
        /// <summary>
        /// workSpaceModel is null for failures and for final reports that carry no model; finished
        /// is true on the last report.
        /// </summary>
        public delegate void ResultCallback(WorkSpaceModel workSpaceModel, bool finished);
        public delegate void MapLoadCallback(MapModel mapModel, bool success);
        public delegate void WorkspaceLoadCallback(WorkSpaceModel workSpaceModel, bool success);
    }
}

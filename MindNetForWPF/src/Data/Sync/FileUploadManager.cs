/*
 * Queues file upload tasks built from map and workspace pairs and keeps at most three in the
 * running list at once. UploadFiles fills the waiting queue and promotes tasks up to that limit.
 * StartTask gives each promoted task a result callback that removes it, promotes the next waiting
 * task and tells the caller whether both collections are now empty. All state lives in one lazily
 * created shared instance.
 */
using Business.BusinessModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MindNetForWPF.Data.Sync
{
    public class FileUploadManager
    {
        private static FileUploadManager _instance;

        private FileUploadManager() { }

        public static FileUploadManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new FileUploadManager();
            }
            return _instance;
        }

        /// <summary>
        /// Promotion happens only below this cap; five new tasks, for example, leave three running
        /// and two waiting.
        /// </summary>
        private readonly int MaxFileUploadTaskCount = 3;

        Queue<FileUploadTask> WaitingTaskQueue = new Queue<FileUploadTask>();

        List<FileUploadTask> RunningTaskQueue = new List<FileUploadTask>();


        public delegate void FileUploadCallback(FileUploadResult fileUploadResult, bool finished);

        public void UploadFiles(List<WorkSpaceModel> workSpaceModels, List<MapModel> mapModels, FileUploadCallback callback)
        {
            if (workSpaceModels == null || mapModels == null)
            {
                return;
            }
            foreach (MapModel mapModel in mapModels)
            {
                // Casting both sides to object makes == a reference comparison, so a map pairs
                // only with a workspace whose root file model is that same object; maps without
                // one are skipped.
                var workSpaceModel = workSpaceModels.FirstOrDefault(p => (object)p.rootFileModel == (object)mapModel);
                if (workSpaceModel != null)
                {
                    FileUploadTask fileUploadTask = new FileUploadTask
                    {
                        MapModel = mapModel,
                        WorkSpaceModel = workSpaceModel,
                    };
                    // Only the waiting queue is checked, so a task that is already running can be
                    // queued again.
                    if (!WaitingTaskQueue.Contains(fileUploadTask, new FileUploadTaskCompare()))
                    {
                        WaitingTaskQueue.Enqueue(fileUploadTask);
                    }
                }
            }
            while (RunningTaskQueue.Count < MaxFileUploadTaskCount && WaitingTaskQueue.Count > 0)
            {
                FileUploadTask fileUploadTask = WaitingTaskQueue.Dequeue();
                RunningTaskQueue.Add(fileUploadTask);
                StartTask(fileUploadTask, callback);
            }
        }

        private void StartTask(FileUploadTask fileUploadTask, FileUploadCallback callback)
        {
            fileUploadTask.FileUploadResultCallback = fileUploadResult =>
            {
                RunningTaskQueue.Remove(fileUploadTask);
                if (WaitingTaskQueue.Count > 0)
                {
                    FileUploadTask nextTask = WaitingTaskQueue.Dequeue();
                    RunningTaskQueue.Add(nextTask);
                    // The promoted task gets this call's callback, not the one from the
                    // UploadFiles call that queued it.
                    StartTask(nextTask, callback);
                }
                bool finished = false;
                // 如果最后一个线程结束了，则完成整个工作任务。
                if (RunningTaskQueue.Count == 0 && WaitingTaskQueue.Count == 0)
                {
                    finished = true;
                }
                callback?.Invoke(fileUploadResult, finished);
                return;
            };
        }
    }
}

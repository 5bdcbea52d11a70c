/*
 * Loads one workspace in full from the local SQLite database on a thread-pool thread and reports
 * it through SucceedCallback, or reports the input model through FailedCallback when loading
 * throws. Callers set WorkSpaceModel, IgnoreNodes and the callbacks before calling
 * LoadFromLocalDatabase. A workspace with no root map gets one created and saved, and a missing
 * CreateTime or ModifyTime is filled in memory only. Cancel marks the token from the last start,
 * which suppresses SucceedCallback but not the loading and saving that come before it.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MindNetForWPF.Data
{
    public class LocalLoadTask
    {
        CancellationTokenSource cancelTokenSource;
        public WorkSpaceModel WorkSpaceModel { get; set; } = null;
        public bool IgnoreNodes { get; set; } = false;
        public LocalLoadSucceedCallback SucceedCallback { get; set; } = null;
        public LocalLoadFailedCallback FailedCallback { get; set; } = null;

        /// <summary>
        /// Before LoadFromLocalDatabase has run there is no token source, so this does nothing.
        /// </summary>
        public void Cancel()
        {
            if (cancelTokenSource != null)
            {
                cancelTokenSource.Cancel();
            }
        }

        public void LoadFromLocalDatabase()
        {
            cancelTokenSource = new CancellationTokenSource();
            CancellationToken cancelToken = cancelTokenSource.Token;
            // Passing the token to Task.Run keeps the lambda from running only if cancellation
            // comes before the thread pool starts it.
            Task.Run(() =>
            {
                try
                {
                    WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                    WorkSpaceModel workSpaceModel = workSpaceRepository.GetSpaceModel(WorkSpaceModel, IgnoreNodes);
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
                    }
                    // Cancellation is checked only here, after the load and any root-map save have
                    // already happened.
                    if (!cancelToken.IsCancellationRequested)
                    {
                        SucceedCallback?.Invoke(workSpaceModel);
                    }
                }
                catch (Exception ex)
                {
                    TrackedMessage trackedMessage = new TrackedMessage("加载本地项目数据时出错！", Infrastucture.EventNames.MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
                        // An exception thrown inside SucceedCallback is also caught here, so
                        // FailedCallback can run after a success report.
                        FailedCallback?.Invoke(WorkSpaceModel);
                }
            }, cancelToken);
        }
    }
}

/*
 * Counts background data tasks and raises DataTaskCompleteEvent when that count falls back to
 * zero. It also reads the current account's projects from the local SQLite database. RunDataTask
 * raises a shared counter before the work starts and lowers it when the work ends, so
 * IsDataTaskComplete tells whether any counted task is still running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Business.BusinessModel.Repository;
using DAL;
using Infrastucture;

namespace Business.BusinessModel
{
    /// <summary>
    /// 本地数据任务：后台读取的计数，全部完成时发出 DataTaskCompleteEvent
    /// </summary>
    public class ORMDataManager
    {
        public delegate void DataTaskCompleteEventHandler();

        public event DataTaskCompleteEventHandler DataTaskCompleteEvent;

        private static ORMDataManager instance;
        private int runningTasks;

        public static ORMDataManager GetInstance()
        {
            // Creates the shared instance on the first call; later calls return that same object.
            return instance ?? (instance = new ORMDataManager());
        }

        /// <summary>
        /// 最近一次读取的数据所属的账号
        /// </summary>
        public string UserAccount { get; private set; }

        public bool IsDataTaskComplete()
        {
            return runningTasks == 0;
        }

        internal void RunDataTask(Action action)
        {
            // The counter is raised before the task is queued, so IsDataTaskComplete is already
            // false when this method returns.
            Interlocked.Increment(ref runningTasks);
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    // The decrement sits in finally, so an action that throws still lowers the
                    // count. Only the task that brings the count to zero raises the event, on its
                    // worker thread. Example: two tasks take the count to 1, then 2; the first to
                    // finish leaves 1, and the second leaves 0 and fires the event.
                    if (Interlocked.Decrement(ref runningTasks) == 0)
                    {
                        DataTaskCompleteEvent?.Invoke();
                    }
                }
            });
        }

        /// <summary>
        /// 从本地库读取当前账号的全部项目；出错时返回 null
        /// </summary>
        public List<WorkSpaceModel> GetWorkspaceModels(bool needNodes)
        {
            try
            {
                // The account is recorded before the read, so it is set even when the read fails
                // and null is returned.
                UserAccount = DataBase.CurrentAccount;
                var repository = new WorkSpaceRepository(DatabaseType.SQLite);
                return needNodes ? repository.GetAllData() : repository.GetAllWorkspaceModel();
            }
            catch (Exception ex)
            {
                Logger.LogException("读取本地项目失败", ex);
                return null;
            }
        }
    }
}

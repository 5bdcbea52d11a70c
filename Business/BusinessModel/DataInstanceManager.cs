/*
 * Keeps one shared manager. It loads every workspace model for the account away from the calling
 * thread, runs model edits through SQLite transactions and reports the outcome to a callback.
 */
using System;
using System.Collections.Generic;
using DAL;

namespace Business.BusinessModel
{
    /// <summary>
    /// 数据实例管理：启动时从本地库读取全部项目；模型的修改在账号库的事务中执行
    /// </summary>
    public class DataInstanceManager
    {
        public delegate void CallBack(bool success);

        private static DataInstanceManager instance;

        public static DataInstanceManager GetInstance()
        {
            // The instance is created on the first call and reused after that.
            return instance ?? (instance = new DataInstanceManager());
        }

        /// <summary>
        /// 后台读取当前账号的全部项目（含导图与节点），完成后在该线程回调
        /// </summary>
        public void InitDataFromDataBase(Action<List<WorkSpaceModel>> callBack)
        {
            ORMDataManager.GetInstance().RunDataTask(() =>
            {
                // A null result from the ORM becomes an empty list, so the callback never receives
                // null.
                callBack?.Invoke(ORMDataManager.GetInstance().GetWorkspaceModels(true) ?? new List<WorkSpaceModel>());
            });
        }

        /// <summary>
        /// 在事务中执行修改并保存，出错时撤销库中的修改；结果交给回调
        /// </summary>
        public static void DataTransactionChangeAction(Action action, CallBack callBack = null, bool saveHistory = true)
        {
            bool success = TransactionManager.ExecuteTransaction(action, DatabaseType.SQLite);
            callBack?.Invoke(success);
        }

        public static void BeginTransaction()
        {
            new TransactionManager(DatabaseType.SQLite).BeginTransaction();
        }

        public static void EndTransaction(CallBack callBack = null)
        {
            new TransactionManager(DatabaseType.SQLite).EndTransaction();
            // The callback gets true whenever EndTransaction returns without throwing; no result
            // from the transaction manager is passed on.
            callBack?.Invoke(true);
        }
    }
}

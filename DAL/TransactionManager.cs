using System;
using Infrastucture;

namespace DAL
{
    /// <summary>
    /// 数据库事务：ExecuteTransaction 中抛出异常时撤销其中的全部修改
    /// </summary>
    public class TransactionManager
    {
        private readonly DataBase dataBase;

        public TransactionManager(DatabaseType databaseType) : this(databaseType, false)
        {
        }

        protected TransactionManager(DatabaseType databaseType, bool guest)
        {
            // Null for Cloud, CloudRecycle and Tmp. Then every call is a no-op and
            // ExecuteTransaction still runs the action and returns true.
            dataBase = DataBase.GetInstance(databaseType, guest);
        }

        public static bool ExecuteTransaction(Action action, DatabaseType databaseType)
        {
            return new TransactionManager(databaseType).ExecuteTransaction(action);
        }

        public bool ExecuteTransaction(Action action)
        {
            BeginTransaction();
            try
            {
                action();
                // Committing inside the try means a failed release is also handled as a failure.
                EndTransaction();
                return true;
            }
            catch (Exception ex)
            {
                // Undoes only this level; outer savepoints on the connection stay open.
                dataBase?.RollBack();
                // The exception is not rethrown; callers see only false, and the error is logged.
                Logger.LogException("数据库事务执行失败，已回滚", ex);
                return false;
            }
        }

        public void BeginTransaction()
        {
            dataBase?.BeginTransaction();
        }

        public void EndTransaction()
        {
            dataBase?.EndTransaction();
        }
    }

    /// <summary>
    /// 游客数据库的事务
    /// </summary>
    public class GuestTransactionManager : TransactionManager
    {
        /// <summary>
        /// Always uses the guest database, whichever account is logged in.
        /// </summary>
        public GuestTransactionManager(DatabaseType databaseType) : base(databaseType, true)
        {
        }
    }
}

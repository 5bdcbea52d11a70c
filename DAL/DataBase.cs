/*
 * Opens and caches one SQLite connection per account database file, keyed by full path, and
 * creates every registered entity table in it along with a Recycle-prefixed copy. Callers get an
 * instance through GetInstance, run SQL with positional $n parameters through Execute and Query,
 * and group writes with nested BeginTransaction and EndTransaction or RollBack calls, which map to
 * savepoints. Each statement and transaction step locks the connection. Table registration and
 * instance creation share the lock on the instance cache, so a table registered at any time
 * reaches every database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Infrastucture;
using Microsoft.Data.Sqlite;

namespace DAL
{
    /// <summary>
    /// 账号的本地 SQLite 数据库：根目录\账号\MindNet.db，游客的数据在 根目录\guest\ 下。
    /// 主库与回收站在同一个文件中，回收站的表带 Recycle 前缀。一个文件一个连接，语句逐条加锁执行。
    /// </summary>
    public class DataBase
    {
        public const string GuestAccount = "guest";
        public const string RecyclePrefix = "Recycle";

        /// <summary>
        /// The registered tables, guarded by the lock on dataBases.
        /// </summary>
        private static readonly List<EntityTable> tables = new List<EntityTable>();
        private static readonly Dictionary<string, DataBase> dataBases = new Dictionary<string, DataBase>();
        private readonly SqliteConnection connection;
        /// <summary>
        /// The number of open savepoints on this connection; the next savepoint is named s{depth}.
        /// </summary>
        private int depth;

        private DataBase(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            // Runs inside GetInstance's lock on dataBases, so Register cannot change the table
            // list during this loop.
            foreach (EntityTable table in tables)
            {
                CreateTables(table);
            }
        }

        private void CreateTables(EntityTable table)
        {
            // The main and recycle tables are created inside one savepoint so they are committed
            // together.
            BeginTransaction();
            table.CreateTables(this, "");
            table.CreateTables(this, RecyclePrefix);
            EndTransaction();
        }

        /// <summary>
        /// 注册实体表：数据库第一次打开时建表，已打开的库立即建表
        /// </summary>
        public static void Register(EntityTable table)
        {
            lock (dataBases)
            {
                tables.Add(table);
                foreach (DataBase dataBase in dataBases.Values)
                {
                    dataBase.CreateTables(table);
                }
            }
        }

        /// <summary>
        /// 库文件被替换（恢复备份）后重新打开
        /// </summary>
        public void Reopen()
        {
            lock (connection)
            {
                connection.Close();
                // Clearing the pool drops any pooled handle to the old file, so Open reads the
                // replaced file.
                SqliteConnection.ClearPool(connection);
                connection.Open();
                // Closing the connection discards all savepoints, so the counter restarts at zero.
                // Tables are recreated in case the restored file lacks some of them.
                depth = 0;
                tables.ForEach(CreateTables);
            }
        }

        /// <summary>
        /// 当前账号，未登录为游客
        /// </summary>
        public static string CurrentAccount => string.IsNullOrEmpty(UserAccount.Account) ? GuestAccount : UserAccount.Account;

        /// <summary>
        /// 类型对应的数据库（公式库也在账号的库中）；只标记来源的类型（云端、临时展示）没有数据库，返回 null
        /// </summary>
        public static DataBase GetInstance(DatabaseType type, bool guest = false)
        {
            switch (type)
            {
                case DatabaseType.Cloud:
                case DatabaseType.CloudRecycle:
                case DatabaseType.Tmp:
                    return null;
            }
            // SQLite, Recycle and Formula all resolve to the same file; guest forces the guest
            // folder, e.g. root\guest\MindNet.db.
            string path = Path.Combine(Utils.GetRootFolder(), guest ? GuestAccount : CurrentAccount, "MindNet.db");
            lock (dataBases)
            {
                if (!dataBases.TryGetValue(path, out DataBase dataBase))
                {
                    dataBase = new DataBase(path);
                    dataBases[path] = dataBase;
                }
                return dataBase;
            }
        }

        /// <summary>
        /// 回收站读写带 Recycle 前缀的表
        /// </summary>
        public static string TablePrefix(DatabaseType type)
        {
            return type == DatabaseType.Recycle ? RecyclePrefix : "";
        }

        private SqliteCommand CreateCommand(string sql, object[] values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                // Parameter names match the $0, $1 placeholders, and null becomes DBNull so SQLite
                // stores NULL.
                command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// 执行语句，参数依次为 $0, $1 ...
        /// </summary>
        public int Execute(string sql, params object[] values)
        {
            lock (connection)
            {
                using (SqliteCommand command = CreateCommand(sql, values))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 查询，每行为 列名 → 值
        /// </summary>
        public List<Dictionary<string, object>> Query(string sql, params object[] values)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (connection)
            {
                using (SqliteCommand command = CreateCommand(sql, values))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column names are matched case-insensitively, so EntityTable finds a
                        // column by property name regardless of case.
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// 开始事务（可嵌套，每层一个 SAVEPOINT）
        /// </summary>
        public void BeginTransaction()
        {
            lock (connection)
            {
                // SQLite opens a transaction on the first SAVEPOINT when none is active. Two
                // nested calls create s0 and then s1 and leave depth at 2.
                Execute("SAVEPOINT s" + depth);
                depth++;
            }
        }

        /// <summary>
        /// 提交最内层事务，最外层提交后写入文件
        /// </summary>
        public void EndTransaction()
        {
            lock (connection)
            {
                // An unbalanced call at depth 0 does nothing rather than release a savepoint that
                // was never created.
                if (depth == 0)
                {
                    return;
                }
                depth--;
                // Releasing s0, the outermost savepoint, commits the transaction.
                Execute("RELEASE s" + depth);
            }
        }

        /// <summary>
        /// 撤销最内层事务中的修改
        /// </summary>
        public void RollBack()
        {
            lock (connection)
            {
                if (depth == 0)
                {
                    return;
                }
                depth--;
                Execute("ROLLBACK TO s" + depth);
                // ROLLBACK TO undoes the changes but leaves the savepoint open, so it is released
                // afterwards to keep depth and the savepoint stack in step.
                Execute("RELEASE s" + depth);
            }
        }
    }
}

/*
 * Provides generic storage for the business models. Each model type is tied to one EntityTable. A
 * repository instance reads, saves and deletes rows of that table in the database that
 * DataBase.GetInstance picks for its DatabaseType and guest flag, using a table prefix taken from
 * that type. Subclasses build where clauses with positional parameters $0, $1, … and pass the
 * values alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel.Model;
using DAL;
using Entity.DbEntities;
using Infrastucture;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 仓储基类：按 DatabaseType 读写账号库中的主表或回收站表；游客仓储读写游客的库。
    /// 只标记来源的类型（云端、临时展示）没有库，保存与删除不做任何事，读取为空。
    /// </summary>
    public class BaseRepository<T> where T : class
    {
        protected readonly DatabaseType databaseType;
        protected readonly DataBase dataBase;
        protected readonly string prefix;
        protected readonly bool guest;

        /// <summary>
        /// Looked up on each call from the shared Tables registry; T must be one of the registered
        /// model types or the lookup throws.
        /// </summary>
        internal static EntityTable Table => Tables.Of(typeof(T));

        public BaseRepository(DatabaseType databaseType, bool guest = false)
        {
            // 先注册各表，库第一次打开时建表
            Tables.Of(typeof(T));
            this.databaseType = databaseType;
            this.guest = guest;
            // When this is null the repository still works: saves report success without writing,
            // loads return empty lists, and deletes do nothing.
            dataBase = DataBase.GetInstance(databaseType, guest);
            prefix = DataBase.TablePrefix(databaseType);
        }

        public bool SaveToDatabase(T model, Action<bool> callBack = null)
        {
            return SaveToDatabase(new List<T> { model }, callBack);
        }

        /// <summary>
        /// 保存（插入或覆盖）这些行，结果同时交给回调
        /// </summary>
        public bool SaveToDatabase(IEnumerable<T> models, Action<bool> callBack = null)
        {
            bool success = true;
            try
            {
                if (dataBase != null)
                {
                    // Null entries are dropped before the save; with no database nothing is
                    // written and the call still reports success.
                    Table.Save(dataBase, prefix, models.Where(m => m != null));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("保存数据失败", ex);
                // A failure is logged and reported as false instead of thrown. The callback runs
                // synchronously and gets the same value that is returned.
                success = false;
            }
            callBack?.Invoke(success);
            return success;
        }

        public List<T> GetAll()
        {
            return Load(null);
        }

        protected List<T> Load(string where, params object[] values)
        {
            // A null where clause loads every row of the table.
            return dataBase == null ? new List<T>() : Table.Load<T>(dataBase, prefix, where, values);
        }

        /// <summary>
        /// 条件：列的值是参数 $0 … $(count-1) 之一
        /// </summary>
        protected static string In(string column, int count)
        {
            // Example: In("Identifier", 3) gives "Identifier" IN ($0, $1, $2); the caller must
            // pass exactly count values, in that order.
            return $"\"{column}\" IN ({string.Join(", ", Enumerable.Range(0, count).Select(i => "$" + i))})";
        }

        protected void DeleteWhere(string where, params object[] values)
        {
            if (dataBase != null)
            {
                Table.Delete(dataBase, prefix, where, values);
            }
        }

        /// <summary>
        /// 撤销库中当前事务的修改
        /// </summary>
        public void RollBack()
        {
            dataBase?.RollBack();
        }
    }

    /// <summary>
    /// 各模型的表（账号库第一次打开时全部建好）
    /// </summary>
    internal static class Tables
    {
        private static readonly Type[] entities = { typeof(WorkSpaceModel), typeof(MapModel), typeof(NodeModel), typeof(RecycleRecord), typeof(FormulaGroupModel), typeof(FormulaItemModel), typeof(FormulaItemEntity) };
        /// <summary>
        /// Maps each model type to its table name and key column, and every table receives the same
        /// list of entity types. FormulaItemModel is in that list but has no table of its own, so
        /// formula items are stored as FormulaItemEntity rows.
        /// </summary>
        private static readonly Dictionary<Type, EntityTable> tables = new Dictionary<Type, EntityTable>
        {
            [typeof(WorkSpaceModel)] = new EntityTable(typeof(WorkSpaceModel), "WorkSpace", "identifier", entities),
            [typeof(MapModel)] = new EntityTable(typeof(MapModel), "Map", "Identifier", entities),
            [typeof(NodeModel)] = new EntityTable(typeof(NodeModel), "Node", "Identifier", entities),
            [typeof(RecycleRecord)] = new EntityTable(typeof(RecycleRecord), "RecycleRecord", "identifier", entities),
            [typeof(FormulaGroupModel)] = new EntityTable(typeof(FormulaGroupModel), "FormulaGroup", "Identifier", entities),
            [typeof(FormulaItemEntity)] = new EntityTable(typeof(FormulaItemEntity), "FormulaItem", "identifier", entities),
        };

        public static EntityTable Of(Type type) => tables[type];
    }
}

/*
 * Maps a model type onto SQLite tables by reflection, and saves, loads, deletes, copies and
 * snapshots its instances. The constructor sorts the type's persistent properties into plain
 * columns and child tables, then registers with DataBase so the tables exist in every database
 * opened. Values pass through ToDb on the way in and FromDb on the way out, and Copy runs the same
 * round trip to produce independent objects. Every table method takes a name prefix, so one
 * mapping serves both the main and the Recycle tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace DAL
{
    /// <summary>
    /// 模型类型与表的映射（反射）：简单属性（数字、字符串、枚举、布尔）各占一列；
    /// 对象集合属性（公式、链接、表格、文字属性、颜色、连线数据…）各有一张子表 表名_属性名(OwnerId, Idx, 元素属性…)；
    /// 其余数据（字符串集合、结构体、字典）以 JSON 文本存一列。实体类型及其集合是导航属性，不保存，由标识重建。
    /// </summary>
    public class EntityTable
    {
        /// <summary>
        /// One collection property stored in its own table, with the element type and the element
        /// properties that become its columns.
        /// </summary>
        private class ChildTable
        {
            public PropertyInfo Property;
            public Type ElementType;
            public PropertyInfo[] Columns;
        }

        private readonly Type type;
        private readonly string name;
        /// <summary>
        /// The name of the primary-key property; Save and Load require it to be one of the columns.
        /// </summary>
        private readonly string key;
        private readonly PropertyInfo[] columns;
        private readonly List<ChildTable> children = new List<ChildTable>();

        public EntityTable(Type type, string name, string key, ICollection<Type> entityTypes)
        {
            this.type = type;
            this.name = name;
            this.key = key;
            var list = new List<PropertyInfo>();
            foreach (PropertyInfo property in Persistent(type, entityTypes))
            {
                Type elementType = ElementType(property.PropertyType);
                // A collection of constructible classes gets a child table; List<string> has a
                // scalar element and falls through to a JSON column instead.
                if (elementType != null && !IsScalar(elementType) && elementType.IsClass && elementType.GetConstructor(Type.EmptyTypes) != null)
                {
                    children.Add(new ChildTable { Property = property, ElementType = elementType, Columns = Persistent(elementType, entityTypes).ToArray() });
                }
                else if (IsScalar(property.PropertyType) || elementType != null || property.PropertyType.IsValueType)
                {
                    list.Add(property);
                }
            }
            columns = list.ToArray();
            // Registration comes last because creating tables reads columns and children, which
            // must already be filled in.
            DataBase.Register(this);
        }

        /// <summary>
        /// 可读写、非导航的属性；同名（仅大小写不同）的别名只取第一个
        /// </summary>
        private static IEnumerable<PropertyInfo> Persistent(Type type, ICollection<Type> entityTypes)
        {
            // SQLite column names and Query rows are case-insensitive, so two properties differing
            // only by case would collide; the first one enumerated is kept.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
                p.CanRead && p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                && !entityTypes.Contains(p.PropertyType) && !entityTypes.Contains(ElementType(p.PropertyType) ?? typeof(void))
                && names.Add(p.Name));
        }

        private static bool IsScalar(Type type)
        {
            // Nullable wrappers are unwrapped, so int? counts as scalar just like int.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        private static Type ElementType(Type type)
        {
            // String is excluded even though it enumerates chars.
            if (type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type))
            {
                return null;
            }
            // A property declared as IEnumerable<T> is not among its own interfaces, so it is
            // checked directly; List<int> yields int.
            Type enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }

        private static object ToDb(object value, Type type)
        {
            if (value == null)
            {
                return null;
            }
            if (!IsScalar(type))
            {
                // Non-scalar values, including collections and structs, are stored as JSON text.
                return JsonConvert.SerializeObject(value);
            }
            // Enums are stored as their numeric value, so a member with value 2 becomes 2L.
            return value is Enum ? Convert.ToInt64(value) : value;
        }

        private static object FromDb(object value, Type type)
        {
            Type scalar = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                // NULL gives the default for a non-nullable value type (0 for int) and null for
                // nullable or reference types.
                return type.IsValueType && scalar == type ? Activator.CreateInstance(type) : null;
            }
            if (!IsScalar(type))
            {
                return JsonConvert.DeserializeObject((string)value, type);
            }
            // Convert.ChangeType adapts the stored type to the property type, such as a 64-bit
            // integer read back into an int or a bool.
            return scalar.IsEnum ? Enum.ToObject(scalar, value) : Convert.ChangeType(value, scalar, CultureInfo.InvariantCulture);
        }

        private static object Copy(Type type, IEnumerable<PropertyInfo> properties, object item)
        {
            object copy = Activator.CreateInstance(type);
            foreach (PropertyInfo property in properties)
            {
                // The round trip through the storage format makes JSON-stored values fresh
                // objects, while scalars copy unchanged.
                property.SetValue(copy, FromDb(ToDb(property.GetValue(item), property.PropertyType), property.PropertyType));
            }
            return copy;
        }

        /// <summary>
        /// 复制保存的属性（集合、结构体与子表的行都是新的对象），导航属性不复制
        /// </summary>
        public T Copy<T>(T item)
        {
            object copy = Copy(type, columns, item);
            foreach (ChildTable child in children)
            {
                // A null collection is skipped and keeps whatever the new instance's constructor
                // set.
                if (child.Property.GetValue(item) is IEnumerable elements)
                {
                    IList list = NewList(child);
                    foreach (object element in elements)
                    {
                        list.Add(Copy(child.ElementType, child.Columns, element));
                    }
                    child.Property.SetValue(copy, list);
                }
            }
            return (T)copy;
        }

        /// <summary>
        /// 保存的内容（JSON），用于比较是否修改过
        /// </summary>
        public string Describe(object item)
        {
            // Produces one JSON array: each column's stored value, then, for each child table, its
            // rows of stored values or null. Two items give the same text when everything Save
            // would write matches.
            return JsonConvert.SerializeObject(columns.Select(p => ToDb(p.GetValue(item), p.PropertyType)).Concat(children.Select(c =>
                ((IEnumerable)c.Property.GetValue(item))?.Cast<object>().Select(e => c.Columns.Select(p => ToDb(p.GetValue(e), p.PropertyType))))));
        }

        private static IList NewList(ChildTable child)
        {
            // Interface-typed properties get a List<T>; a concrete collection type is instantiated
            // directly and needs a parameterless constructor.
            Type listType = child.Property.PropertyType.IsInterface ? typeof(List<>).MakeGenericType(child.ElementType) : child.Property.PropertyType;
            return (IList)Activator.CreateInstance(listType);
        }

        /// <summary>
        /// The table argument already carries the prefix, so child tables of the recycle table are
        /// prefixed too.
        /// </summary>
        private static string ChildName(string table, ChildTable child) => table + "_" + child.Property.Name;

        /// <summary>
        /// Quoting lets property names serve as identifiers even when they clash with SQL keywords.
        /// </summary>
        private static string Names(IEnumerable<PropertyInfo> properties) => string.Join(", ", properties.Select(p => "\"" + p.Name + "\""));

        /// <summary>
        /// 建表（不存在时）
        /// </summary>
        public void CreateTables(DataBase dataBase, string prefix)
        {
            // Columns are declared without types and rely on SQLite's dynamic typing. The key
            // column is the primary key, so saving an existing key replaces its row.
            dataBase.Execute($"CREATE TABLE IF NOT EXISTS {prefix}{name} ({Names(columns)}, PRIMARY KEY (\"{key}\"))");
            foreach (ChildTable child in children)
            {
                // Child tables have no primary key: OwnerId links each row to its owner's key and
                // Idx keeps element order.
                dataBase.Execute($"CREATE TABLE IF NOT EXISTS {ChildName(prefix + name, child)} (OwnerId, Idx, {Names(child.Columns)})");
                // The index serves the OwnerId lookups in Load, Save and Delete.
                dataBase.Execute($"CREATE INDEX IF NOT EXISTS {ChildName(prefix + name, child)}_Owner ON {ChildName(prefix + name, child)} (OwnerId)");
            }
        }

        private static void Insert(DataBase dataBase, string sql, IEnumerable<PropertyInfo> properties, object item, params object[] first)
        {
            // Leading values such as OwnerId and Idx take the first placeholders. A child with
            // three columns yields $0 to $4, with the owner at $0 and the index at $1.
            object[] values = first.Concat(properties.Select(p => ToDb(p.GetValue(item), p.PropertyType))).ToArray();
            dataBase.Execute(sql + "(" + string.Join(", ", values.Select((v, i) => "$" + i)) + ")", values);
        }

        /// <summary>
        /// 保存（INSERT OR REPLACE），子表的行先删后写
        /// </summary>
        public void Save(DataBase dataBase, string prefix, IEnumerable items)
        {
            string table = prefix + name;
            // First throws when the key is not among the columns.
            PropertyInfo keyProperty = columns.First(c => string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase));
            // All items share one savepoint, so a failure part way through undoes every item
            // written by this call.
            dataBase.BeginTransaction();
            try
            {
                foreach (object item in items)
                {
                    Insert(dataBase, $"INSERT OR REPLACE INTO {table} ({Names(columns)}) VALUES ", columns, item);
                    object id = keyProperty.GetValue(item);
                    foreach (ChildTable child in children)
                    {
                        string childTable = ChildName(table, child);
                        // Old child rows are removed first, so a shorter collection leaves no
                        // stale elements.
                        dataBase.Execute($"DELETE FROM {childTable} WHERE OwnerId = $0", id);
                        int index = 0;
                        // A null collection writes no child rows; elements get Idx 0, 1, 2 and so
                        // on in enumeration order.
                        foreach (object element in (IEnumerable)child.Property.GetValue(item) ?? new object[0])
                        {
                            Insert(dataBase, $"INSERT INTO {childTable} (OwnerId, Idx, {Names(child.Columns)}) VALUES ", child.Columns, element, id, index++);
                        }
                    }
                }
                dataBase.EndTransaction();
            }
            catch
            {
                // Rolls back only this call's savepoint, then rethrows so the caller sees the
                // failure.
                dataBase.RollBack();
                throw;
            }
        }

        private static object Create(Type type, IEnumerable<PropertyInfo> properties, Dictionary<string, object> row)
        {
            object item = Activator.CreateInstance(type);
            foreach (PropertyInfo property in properties)
            {
                // A property whose column is absent from the row keeps its constructor value.
                if (row.TryGetValue(property.Name, out object value))
                {
                    property.SetValue(item, FromDb(value, property.PropertyType));
                }
            }
            return item;
        }

        /// <summary>
        /// 读取满足条件的行（where 为空时读全部），参数依次为 $0, $1 ...
        /// </summary>
        public List<T> Load<T>(DataBase dataBase, string prefix, string where, params object[] values)
        {
            string table = prefix + name;
            // The same condition and parameters are reused in the child queries' subquery, so the
            // values bind the same placeholders in both.
            string condition = string.IsNullOrEmpty(where) ? "" : " WHERE " + where;
            var items = new Dictionary<object, T>();
            foreach (Dictionary<string, object> row in dataBase.Query($"SELECT * FROM {table}{condition}", values))
            {
                // Items are keyed by primary key so child rows can be attached to their owners.
                items[row[key]] = (T)Create(type, columns, row);
            }
            foreach (ChildTable child in children)
            {
                var lists = new Dictionary<object, IList>();
                // Ordering by OwnerId and Idx restores each collection's saved element order.
                foreach (Dictionary<string, object> row in dataBase.Query($"SELECT * FROM {ChildName(table, child)} WHERE OwnerId IN (SELECT \"{key}\" FROM {table}{condition}) ORDER BY OwnerId, Idx", values))
                {
                    // Skips child rows whose owner is not in the result.
                    if (!items.TryGetValue(row["OwnerId"], out T owner))
                    {
                        continue;
                    }
                    if (!lists.TryGetValue(row["OwnerId"], out IList list))
                    {
                        list = NewList(child);
                        child.Property.SetValue(owner, list);
                        lists[row["OwnerId"]] = list;
                    }
                    list.Add(Create(child.ElementType, child.Columns, row));
                }
            }
            return items.Values.ToList();
        }

        /// <summary>
        /// 删除满足条件的行及其子表的行
        /// </summary>
        public void Delete(DataBase dataBase, string prefix, string where, params object[] values)
        {
            string table = prefix + name;
            foreach (ChildTable child in children)
            {
                // Child rows are deleted first because their subquery finds owners in the main
                // table, which would already be empty after the main delete. Unlike Load, where
                // must not be empty here, since it always follows WHERE.
                dataBase.Execute($"DELETE FROM {ChildName(table, child)} WHERE OwnerId IN (SELECT \"{key}\" FROM {table} WHERE {where})", values);
            }
            dataBase.Execute($"DELETE FROM {table} WHERE {where}", values);
        }
    }
}

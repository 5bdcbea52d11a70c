/*
 * Converts between local models, cloud entity classes and export data. Each source object is
 * written to a JSON tree and that tree is read back as the target type. The shared serializer's
 * resolver drops relation and read-only properties, so only plain values and identifier lists
 * cross over. On export, a file tree is flattened into a list of descendant files plus one node
 * list. On import, the root file is put back in front before the flat lists go to the relationship
 * rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Business.Export;
using Business.JsonData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Business.BusinessModel.Extension
{
    /// <summary>
    /// 本地模型与云端数据之间的转换。同名属性（不分大小写）一一对应，模型之间的引用关系不转换，由编号重建
    /// </summary>
    public static class EntityExtension
    {
        /// <summary>
        /// Null values are skipped both when writing the tree and when reading it. A target
        /// therefore keeps its own initializer wherever the source held null, such as a NodeModel's
        /// fresh identifier or an empty collection.
        /// </summary>
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new DataOnlyResolver(), NullValueHandling = NullValueHandling.Ignore });

        internal static T Convert<T>(object source)
        {
            return JObject.FromObject(source, serializer).ToObject<T>(serializer);
        }

        private static List<T> ConvertList<T>(IEnumerable source)
        {
            return source.Cast<object>().Select(Convert<T>).ToList();
        }

        public static List<ServerSpaceModel> ToEntityList(this List<WorkSpaceModel> source) => ConvertList<ServerSpaceModel>(source);

        public static List<ServerMapModel> ToEntityList(this List<MapModel> source) => ConvertList<ServerMapModel>(source);

        public static List<ServerNodeModel> ToEntityList(this List<NodeModel> source) => ConvertList<ServerNodeModel>(source);

        public static List<WorkSpaceModel> ToModelList(this List<ServerSpaceModel> source) => ConvertList<WorkSpaceModel>(source);

        public static List<MapModel> ToModelList(this List<ServerMapModel> source) => ConvertList<MapModel>(source);

        public static List<NodeModel> ToModelList(this List<ServerNodeModel> source) => ConvertList<NodeModel>(source);

        /// <summary>
        /// 只转换数据：跳过指向其他模型的属性、撤销管理和只读属性
        /// </summary>
        private class DataOnlyResolver : DefaultContractResolver
        {
            private static readonly Type[] relations = { typeof(WorkSpaceModel), typeof(MapModel), typeof(NodeModel), typeof(MMUndoManager) };

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                Type type = property.PropertyType;
                // The last generic argument is checked so that collections of models are caught.
                // ObservableCollection<MapModel> is dropped, while ObservableCollection<string>
                // identifier lists and Dictionary<string, int> are kept.
                Type item = type.IsGenericType ? type.GetGenericArguments().Last() : null;
                // The |= keeps properties that were already ignored, for example by JsonIgnore;
                // getter-only members such as MapModel.NodeModels and IsRootMap fail the Writable
                // check.
                property.Ignored |= !property.Writable || relations.Contains(type) || relations.Contains(item);
                return property;
            }
        }
    }

    /// <summary>
    /// 文件与 .mindnet 导出数据之间的转换
    /// </summary>
    public static class BusinessToExportExtension
    {
        /// <summary>
        /// 导出文件及其全部子文件、节点
        /// </summary>
        public static MMMapExportModel ToExportEntity(this MapModel mapModel)
        {
            MMMapExportModel entity = EntityExtension.Convert<MMMapExportModel>(mapModel);
            // GetAllMapModel lists this file first, and that file is already the entity itself, so
            // maps holds only the descendant files; nodes covers this file and every descendant.
            entity.maps = mapModel.GetAllMapModel().Skip(1).ToList().ToEntityList();
            entity.nodes = mapModel.GetAllMapNodeModels().ToEntityList();
            return entity;
        }

        /// <summary>
        /// 由导出数据还原文件，子文件与节点的关系按编号重建
        /// </summary>
        public static MapModel ToModel(this MMMapExportModel exportModel)
        {
            MapModel mapModel = EntityExtension.Convert<MapModel>(exportModel);
            List<MapModel> maps = exportModel.maps.ToModelList();
            // Putting the root back at index 0 restores the same pre-order list the export was
            // made from.
            maps.Insert(0, mapModel);
            new DownloadModel().RebuildRelationship(new List<WorkSpaceModel>(), maps, exportModel.nodes.ToModelList());
            return mapModel;
        }
    }
}

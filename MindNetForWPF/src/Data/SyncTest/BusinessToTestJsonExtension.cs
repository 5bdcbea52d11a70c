/*
 * Converts between the business workspace and map models and their test JSON counterparts, in both
 * directions, with list helpers for each. Workspace conversion hands its root map to the map
 * conversion, which recurses through child maps, so a whole file tree is copied in one call. Enum
 * fields travel as plain ints and are cast back on the way in. Restoring a list of workspaces also
 * rebuilds links the JSON does not hold: each map's back-reference to its workspace, and the
 * pairing between a conflicting map and the map it conflicts with.
 */
using Business.BusinessModel;
using System.Collections.Generic;
using System.Linq;

namespace MindNetForWPF.Data.SyncTest
{
    /// <summary>
    /// 测试用记录
    /// </summary>
    public static class BusinessToTestJsonExtension
    {
        /// <summary>
        /// BusinessModel转TestJsonEntity
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TestJsonSpaceModel ToTestJsonEntity(this WorkSpaceModel source)
        {
            // A null workspace maps to null, so the list helpers and nested calls can pass nulls
            // through without their own checks.
            if (source == null)
            {
                return null;
            }
            TestJsonSpaceModel entity = new TestJsonSpaceModel();
            entity.identifier = source.identifier;
            entity.lastOpenFileID = source.lastOpenFileID;
            entity.name = source.name;
            entity.uploadTime = source.UploadTime;
            entity.modifyTime = source.ModifyTime;
            entity.createTime = source.CreateTime;
            entity.rootFileIdentifier = source.rootFileIdentifier;
            // Extension methods can be called on a null receiver, so a missing root map reaches
            // the map overload's null check and is stored as null instead of throwing.
            entity.rootFileModel = source.rootFileModel.ToTestJsonEntity();

            return entity;
        }

        /// <summary>
        /// TestJsonEntity转BusinessModel
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static WorkSpaceModel ToModel(this TestJsonSpaceModel source)
        {
            if (source == null)
            {
                return null;
            }
            WorkSpaceModel model = new WorkSpaceModel();
            model.identifier = source.identifier;
            model.lastOpenFileID = source.lastOpenFileID;
            model.name = source.name;
            model.rootFileIdentifier = source.rootFileIdentifier;
            model.UploadTime = source.uploadTime;
            model.ModifyTime = source.modifyTime;
            model.CreateTime = source.createTime;
            // As in the forward direction, a null root map comes back as null rather than
            // throwing.
            model.rootFileModel = source.rootFileModel.ToModel();

            return model;
        }

        /// <summary>
        /// BusinessModel列表转TestJsonEntity列表
        /// </summary>
        /// <param name="sourcelist"></param>
        /// <returns></returns>
        public static List<TestJsonSpaceModel> ToTestJsonList(this List<WorkSpaceModel> sourcelist)
        {
            List<TestJsonSpaceModel> entitylist = new List<TestJsonSpaceModel>();
            // Elements are converted in order, so a null element becomes a null entry at the same
            // position.
            foreach (var source in sourcelist)
            {
                TestJsonSpaceModel entity = source.ToTestJsonEntity();
                entitylist.Add(entity);
            }
            return entitylist;
        }

        /// <summary>
        /// TestJsonEntity列表转BusinessModel列表
        /// </summary>
        /// <param name="workSpaceTables"></param>
        /// <returns></returns>
        public static List<WorkSpaceModel> ToModelList(this List<TestJsonSpaceModel> workSpaceTables)
        {
            List<WorkSpaceModel> spaceModels = new List<WorkSpaceModel>();
            foreach (var workSpace in workSpaceTables)
            {
                WorkSpaceModel spaceModel = workSpace.ToModel();

                // GetAllMaps gathers this workspace's maps, and the linking below runs over that
                // list only.
                List<MapModel> mapModels = spaceModel.GetAllMaps();

                // A workspace whose map list is empty is left out of the result, so the returned
                // list can be shorter than the input.
                if (mapModels.Count > 0)
                {
                    mapModels.ForEach(map =>
                    {
                        // Gives every restored map a back-reference to the workspace object built
                        // just above.
                        map.WorkSpaceModel = spaceModel;

                        if (!string.IsNullOrEmpty(map?.ConflictFileId))
                        {
                            // The partner is searched only within this workspace's maps, and the
                            // first match wins. For example, map A with ConflictFileId "B" and a
                            // map B in the list end up with A.ConflictFile = B and
                            // B.ConflictOriginalFile = A. An id with no match leaves both links
                            // unset.
                            MapModel conflictMap = mapModels.FirstOrDefault(m => { return m.Identifier.Equals(map.ConflictFileId); });
                            if (conflictMap != null)
                            {
                                map.ConflictFile = conflictMap;
                                conflictMap.ConflictOriginalFile = map;
                            }
                        }
                    });

                    spaceModels.Add(spaceModel);
                }
            }



            return spaceModels;
        }

        /// <summary>
        /// BusinessModel转TestJsonEntity
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TestJsonMapModel ToTestJsonEntity(this MapModel source)
        {
            if (source == null)
            {
                return null;
            }
            TestJsonMapModel entity = new TestJsonMapModel();
            entity.identifier = source.Identifier;
            entity.workSpaceIdentifier = source.WorkSpaceIdentifier;
            entity.parentIdentifier = source.ParentIdentifier;
            // A null identifier collection leaves childsIdentifiers at whatever the entity starts
            // with. Otherwise ToList makes a separate list, so later edits on one side don't reach
            // the other.
            if (source.ChildsIdentifiers != null)
            {
                entity.childsIdentifiers = source.ChildsIdentifiers.ToList();
            }
            entity.rootNodeIdentifier = source.RootNodeIdentifier;
            entity.name = source.Name;
            entity.skinIndex = source.SkinIndex;
            entity.expanded = source.Expanded;
            // Enums are written as their integer values and ToModel casts them back. C# accepts
            // any integer in that cast, even one with no named member.
            entity.type = (int)source.FileType;
            entity.layoutType = (int)source.LayoutType;
            entity.lineType = (int)source.LineType;
            entity.modifyPriority = (int)source.ModifyPriority;
            entity.modifyTime = source.ModifyTime;
            entity.uploadTime = source.UploadTime;
            entity.conflictFileId = source.ConflictFileId;
            entity.deviceCode = source.DeviceCode;
            entity.cloudHighPriorityModifyTime = source.CloudHightPriorityModifyTime;
            // Children are converted recursively with this same method, so the JSON keeps the full
            // nesting. A null child becomes a null entry.
            if (source.ChildFileModels != null)
            {
                entity.childFileModels = new List<TestJsonMapModel>();
                foreach (var childModel in source.ChildFileModels)
                {
                    entity.childFileModels.Add(childModel.ToTestJsonEntity());
                }
            }
            return entity;
        }

        /// <summary>
        /// TestJsonEntity转BusinessModel
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static MapModel ToModel(this TestJsonMapModel source)
        {
            if (source == null)
            {
                return null;
            }
            MapModel model = new MapModel();
            model.Identifier = source.identifier;
            model.WorkSpaceIdentifier = source.workSpaceIdentifier;
            model.ParentIdentifier = source.parentIdentifier;
            if (source.childsIdentifiers != null)
            {
                // The JSON list is copied into a new ObservableCollection rather than shared.
                model.ChildsIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>(source.childsIdentifiers);
            }
            model.RootNodeIdentifier = source.rootNodeIdentifier;
            model.Name = source.name;
            model.SkinIndex = source.skinIndex;
            model.Expanded = source.expanded;
            model.FileType = (Business.Enum.MMMapType)source.type;
            model.LayoutType = (Business.Enum.PageLayoutType)source.layoutType;
            model.LineType = (Business.Enum.MMLineType)source.lineType;
            model.ModifyPriority = (Business.Enum.ModifyPriority)source.modifyPriority;
            model.ModifyTime = source.modifyTime;
            model.UploadTime = source.uploadTime;
            model.ConflictFileId = source.conflictFileId;
            model.DeviceCode = source.deviceCode;
            model.CloudHightPriorityModifyTime = source.cloudHighPriorityModifyTime;
            if (source.childFileModels != null)
            {
                // Each child is converted recursively and given a ParentFileModel that points back
                // to the new parent, restoring the upward links that the JSON form lacks.
                foreach (var child in source.childFileModels)
                {
                    MapModel childmodel = child.ToModel();
                    model.ChildFileModels.Add(childmodel);
                    childmodel.ParentFileModel = model;
                }
            }

            return model;
        }
        /// <summary>
        /// BusinessModel列表转TestJsonEntity列表
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<TestJsonMapModel> ToTestJsonList(this List<MapModel> sourceList)
        {
            // This is a plain element-by-element conversion; nothing is linked or filtered here.
            List<TestJsonMapModel> entityList = new List<TestJsonMapModel>();
            foreach (var source in sourceList)
            {
                TestJsonMapModel entity = source.ToTestJsonEntity();
                entityList.Add(entity);
            }
            return entityList;
        }

        /// <summary>
        /// TestJsonEntity列表转BusinessModel列表
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<MapModel> ToModelList(this List<TestJsonMapModel> sourceList)
        {
            // Unlike the workspace list version, this neither sets workspace back-references nor
            // pairs conflicting maps; each tree is only rebuilt with its parent links.
            List<MapModel> mapModels = new List<MapModel>();
            foreach (var source in sourceList)
            {
                MapModel model = source.ToModel();
                mapModels.Add(model);
            }

            return mapModels;
        }
    }
}

/*
 * Creates, loads, saves and deletes projects. A project row points by rootFileIdentifier to a root
 * map; MapRepository handles the map tree and NodeRepository handles the nodes. Every project
 * built through CreateNewByMap has a folder at its root: a file map is first wrapped in a new
 * folder that copies its name and styling. SetRoot links a project to its root map both by object
 * and by identifier, and both creation and loading go through it. Saving writes the project row
 * before the maps. Deletion removes the maps before the project row. Loading can skip nodes when
 * only the file tree is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Business.Enum;
using Common;
using DAL;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 项目（工作空间）仓储：SaveToDatabase 只写项目行，SaveData 连同全部导图与节点一起写
    /// </summary>
    public class WorkSpaceRepository : BaseRepository<WorkSpaceModel>
    {
        /// <summary>
        /// The default target is the main SQLite database.
        /// </summary>
        public WorkSpaceRepository() : this(DatabaseType.SQLite)
        {
        }

        public WorkSpaceRepository(DatabaseType databaseType, bool guest = false) : base(databaseType, guest)
        {
        }

        /// <summary>
        /// 新建项目：根导图（文件夹）及其根节点，使用所选的皮肤、布局与连线
        /// </summary>
        public WorkSpaceModel CreateWorkSpaceModel(int skinIndex, PageLayoutType layoutType, MMLineType lineType)
        {
            // The new folder becomes the project root through CreateNewByMap. The project, its map
            // tree and the nodes are then saved together.
            WorkSpaceModel workSpace = CreateNewByMap(new MapRepository(databaseType).CreateFolderModel("新建项目", skinIndex, layoutType, lineType));
            SaveData(workSpace);
            return workSpace;
        }

        /// <summary>
        /// 以导图新建项目：文件夹成为项目的根，文件放到新建的根文件夹下
        /// </summary>
        public WorkSpaceModel CreateNewByMap(MapModel mapModel)
        {
            MapModel rootMap = mapModel;
            // A non-folder map gets a new folder with the map's name, skin, layout and line type.
            // The map becomes that folder's child, and the object links and identifier links are
            // updated in step so both views of the tree agree.
            if (mapModel.FileType != MMMapType.Folder)
            {
                rootMap = new MapRepository(databaseType).CreateFolderModel(mapModel.Name, mapModel.SkinIndex, mapModel.LayoutType, mapModel.LineType);
                rootMap.ChildFileModels.Add(mapModel);
                rootMap.ChildsIdentifiers.Add(mapModel.Identifier);
                mapModel.ParentFileModel = rootMap;
                mapModel.ParentIdentifier = rootMap.Identifier;
            }
            // A single timestamp is used for both fields, so a new project's create and modify
            // times are equal.
            string now = Utils.GetCurrentTimeStamp();
            WorkSpaceModel workSpace = new WorkSpaceModel
            {
                identifier = Guid.NewGuid().ToString(),
                name = mapModel.Name,
                CreateTime = now,
                ModifyTime = now,
            };
            SetRoot(workSpace, rootMap);
            return workSpace;
        }

        public WorkSpaceModel CreateNewByName(string name)
        {
            return CreateNewByMap(new MapRepository(databaseType).CreateFolderModel(name));
        }

        internal static void SetRoot(WorkSpaceModel workSpace, MapModel rootMap)
        {
            // The root must have no parent. Both the object link and the identifier are cleared so
            // that neither still points at an old parent.
            rootMap.ParentFileModel = null;
            rootMap.ParentIdentifier = null;
            workSpace.rootFileModel = rootMap;
            workSpace.rootFileIdentifier = rootMap.Identifier;
            MapRepository.SetWorkSpace(rootMap, workSpace);
        }

        /// <summary>
        /// 保存项目及其全部导图与节点
        /// </summary>
        public void SaveData(WorkSpaceModel workSpace)
        {
            // The project row is written first. A project without a root map saves only its row.
            SaveToDatabase(workSpace);
            if (workSpace.rootFileModel != null)
            {
                new MapRepository(databaseType, guest).SaveData(workSpace.rootFileModel);
            }
        }

        public WorkSpaceModel GetWorkSpaceModel(string identifier, bool ignoreNodes)
        {
            // Returns null when no row has this identifier; otherwise the map tree is attached.
            WorkSpaceModel workSpace = Load("\"identifier\" = $0", identifier).FirstOrDefault();
            return workSpace == null ? null : GetSpaceModel(workSpace, ignoreNodes);
        }

        /// <summary>
        /// 读出项目的导图树（ignoreNodes 为 false 时连同节点）
        /// </summary>
        public WorkSpaceModel GetSpaceModel(WorkSpaceModel workSpace, bool ignoreNodes)
        {
            var mapRepository = new MapRepository(databaseType, guest);
            // The root map is loaded by rootFileIdentifier. If it is not found, the workspace is
            // returned as loaded, without a tree attached.
            MapModel rootMap = mapRepository.GetMapModel(workSpace.rootFileIdentifier, new List<MapModel>());
            if (rootMap != null)
            {
                SetRoot(workSpace, rootMap);
                if (!ignoreNodes)
                {
                    var nodeRepository = new NodeRepository(databaseType, guest);
                    // Nodes are loaded for every map in the tree, root included. The returned
                    // lists are discarded, so the calls are used for their effect on each map.
                    rootMap.GetAllMapModel().ForEach(m => nodeRepository.GetNodeModelsByMap(m));
                }
            }
            return workSpace;
        }

        public List<WorkSpaceModel> GetAllData()
        {
            // Each project is loaded with its full map tree and all nodes.
            return GetAll().ConvertAll(w => GetSpaceModel(w, false));
        }

        public List<WorkSpaceModel> GetAllWorkspaceModel()
        {
            // Each project is loaded with its map tree only; no nodes are read.
            return GetAll().ConvertAll(w => GetSpaceModel(w, true));
        }

        /// <summary>
        /// 删除项目及其全部导图与节点；没有项目（如粘贴时尚未放入项目的复制件）时不删除
        /// </summary>
        public void DeleteByRecursion(WorkSpaceModel workSpace)
        {
            if (workSpace == null)
            {
                return;
            }
            // Without a loaded root, only the project row is removed. Maps stored under it are not
            // found from here.
            if (workSpace.rootFileModel != null)
            {
                new MapRepository(databaseType, guest).DeleteByRecursion(workSpace.rootFileModel);
            }
            // The project row is deleted last, after its map tree.
            DeleteWhere("\"identifier\" = $0", workSpace.identifier);
        }

        /// <summary>
        /// 库文件被恢复（替换）后重新打开
        /// </summary>
        public void RecoverData()
        {
            // Does nothing when the repository has no open database.
            dataBase?.Reopen();
        }
    }
}

/*
 * Copies projects or maps, with their nodes, into a recycle database and keeps one RecycleRecord
 * per recycled item, keyed by identifier. Every repository created inside is given this
 * repository's databaseType and guest flag, except the NodeRepository used to load nodes.
 * Recycling first saves the data and then writes the record. Deleting works in the other order: it
 * removes the copied project or map tree, then deletes the record row.
 */
using System.Collections.Generic;
using System.Linq;
using Business.Enum;
using DAL;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 回收站仓储：回收记录，以及把项目或导图（连同节点）原样存入回收站
    /// </summary>
    public class RecycleRepository : BaseRepository<RecycleRecord>
    {
        /// <summary>
        /// The default target is DatabaseType.Recycle, so the workspace and map repositories
        /// created below also write to and delete from that database.
        /// </summary>
        public RecycleRepository() : this(DatabaseType.Recycle)
        {
        }

        public RecycleRepository(DatabaseType databaseType, bool guest = false) : base(databaseType, guest)
        {
        }

        public RecycleRecord GetModel(string identifier)
        {
            // Load fills the $0 placeholder with identifier. The result is the first matching
            // record, or null when there is none.
            return Load("\"identifier\" = $0", identifier).FirstOrDefault();
        }

        /// <summary>
        /// 项目连同全部导图与节点存入回收站，记一条项目记录
        /// </summary>
        public void RecycleData(WorkSpaceModel workSpace)
        {
            // Writes the project row to this repository's database. The project's map tree is
            // saved by Recycle on the next line.
            new WorkSpaceRepository(databaseType, guest).SaveToDatabase(workSpace);
            // The whole map tree under the project's root is saved through Recycle.
            Recycle(workSpace.rootFileModel);
            SaveToDatabase(new RecycleRecord { identifier = workSpace.identifier, type = RecycleRecordType.Project });
        }

        /// <summary>
        /// 导图连同子导图与节点存入回收站，记一条文件记录
        /// </summary>
        public void RecycleData(MapModel mapModel)
        {
            // Saves the map and the maps below it before the record that points at them is
            // written.
            Recycle(mapModel);
            SaveToDatabase(new RecycleRecord(mapModel));
        }

        private void Recycle(MapModel mapModel)
        {
            // Nodes are read from the SQLite database whatever this repository's databaseType is.
            // That way a map whose nodes were never loaded still carries them into the recycle
            // copy.
            var nodeRepository = new NodeRepository(DatabaseType.SQLite, guest);
            // Only maps whose RootNodeModel is still null are loaded. The returned list is
            // discarded, so the call is used for its effect on map.
            foreach (MapModel map in mapModel.GetAllMapModel().Where(m => m.RootNodeModel == null))
            {
                nodeRepository.GetNodeModelsByMap(map);
            }
            new MapRepository(databaseType, guest).SaveData(mapModel);
        }

        /// <summary>
        /// 删除回收记录及其在回收站中的项目或导图
        /// </summary>
        public void DeleteByRecursion(RecycleRecord record)
        {
            // A null record is a no-op.
            if (record == null)
            {
                return;
            }
            if (record.type == RecycleRecordType.Project)
            {
                var workSpaceRepository = new WorkSpaceRepository(databaseType, guest);
                // Passing true skips node loading, because the project is only loaded here so that
                // its map tree can be deleted.
                WorkSpaceModel workSpace = workSpaceRepository.GetWorkSpaceModel(record.identifier, true);
                if (workSpace != null)
                {
                    workSpaceRepository.DeleteByRecursion(workSpace);
                }
            }
            else
            {
                var mapRepository = new MapRepository(databaseType, guest);
                // A new empty list is passed on each call.
                MapModel map = mapRepository.GetMapModel(record.identifier, new List<MapModel>());
                if (map != null)
                {
                    mapRepository.DeleteByRecursion(map);
                }
            }
            // The record row is deleted even when the project or map it names was not found, so a
            // record cannot outlive its data.
            DeleteWhere("\"identifier\" = $0", record.identifier);
        }
    }
}

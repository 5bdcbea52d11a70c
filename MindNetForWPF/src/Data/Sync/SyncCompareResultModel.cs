/*
 * Holds the result of comparing local and server sync state: workspaces and maps to save locally,
 * to upload, recycle-bin maps, and conflicting entries. AddNeedSaveMap and AddNeedUploadMap keep
 * the two map lists consistent, so adding a map in one direction drops other instances with the
 * same identifier from the opposite list. The cloud views filter the save lists each time they are
 * read. Disctinct rebuilds each list in place, keeping one entry per group that WorkspaceComparer
 * or MapComparer treats as equal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Business.BusinessModel;
using Common;

namespace MindNetForWPF.Data.Sync
{
    public class SyncCompareResultModel
    {
        /// <summary>
        /// 需要更新到服务器的记录
        /// </summary>
        public List<WorkSpaceModel> NeedUploadWorkspaces { get; private set; }
        /// <summary>
        /// 需要保存到本机的文件列表
        /// </summary>
        public List<MapModel> NeedSaveMaps { get; private set; }
        public List<MapModel> NeedSaveRecycleMaps { get; private set; }
        /// <summary>
        /// Builds a new filtered list on every read, so callers get a snapshot that does not
        /// reflect later additions to NeedSaveMaps.
        /// </summary>
        public ReadOnlyCollection<MapModel> NeedSaveCloudMaps
        {
            get
            {
                var maps = NeedSaveMaps.FindAll(p => p.IsCloudFile);
                return maps.AsReadOnly();
            }
        }
        public ReadOnlyCollection<MapModel> NeedSaveCloudRecycleMaps
        {
            get
            {
                var maps = NeedSaveRecycleMaps.FindAll(p => p.IsCloudFile);
                return maps.AsReadOnly();
            }
        }
        public Dictionary<MapModel, MapModel> ConflictMaps { get; private set; }
        public FileSyncConflictHandleType ConflictHandleType { get; set; }
        public List<WorkSpaceModel> NeedSaveWorkspaces { get; private set; }
        public List<WorkSpaceModel> ConflictWorkspaces { get; private set; }
        public List<MapModel> NeedUploadMaps { get; private set; }

        public bool _cloudUpdateExist;//需要更新本地文件时设为true，若为false且Conflict，则不需要更新
        public bool CloudUpdateExist
        {
            get
            {
                return _cloudUpdateExist;
            }

            // Through this property the flag can only be switched on; assigning false is ignored,
            // so once any step reports a cloud update it stays true.
            set
            {
                if (value)
                {
                    _cloudUpdateExist = value;
                }
            }
        }

        public SyncCompareResultModel()
        {
            this.NeedSaveWorkspaces = new List<WorkSpaceModel>();
            this.NeedUploadWorkspaces = new List<WorkSpaceModel>();
            this.NeedSaveMaps = new List<MapModel>();
            this.NeedUploadMaps = new ObservableList<MapModel>();
            NeedSaveRecycleMaps = new List<MapModel>();
            this.ConflictMaps = new Dictionary<MapModel, MapModel>();
            this.ConflictWorkspaces = new List<WorkSpaceModel>();
        }


        public void AddNeedSaveMap(MapModel mapModel)
        {
            if (mapModel == null)
            {
                return;
            }
            // FindAll returns a copy, so removing inside the loop is allowed. For example, if
            // uploads hold instance A with identifier "x" and a different instance B with "x" is
            // saved, A leaves the upload list, while the same instance could still sit in both
            // lists.
            var maps = this.NeedUploadMaps.FindAll(s => s.identifier.Equals(mapModel.identifier));
            foreach (var item in maps)
            {
                if (item != mapModel)
                {
                    this.NeedUploadMaps.Remove(item);
                }
            }
            // No check against NeedSaveMaps itself, so repeats can build up until Disctinct runs.
            this.NeedSaveMaps.Add(mapModel);
        }

        /// <summary>
        /// A null list is ignored, and null entries are skipped by AddNeedSaveMap.
        /// </summary>
        public void AddNeedSaveMaps(List<MapModel> maps)
        {
            if (maps == null)
            {
                return;
            }
            foreach (MapModel map in maps)
            {
                AddNeedSaveMap(map);
            }
        }

        public void AddNeedUploadMap(MapModel mapModel)
        {
            if (mapModel == null)
            {
                return;
            }
            // Mirror of AddNeedSaveMap: the latest direction wins for other instances sharing the
            // identifier.
            var maps = this.NeedSaveMaps.FindAll(s => s.identifier.Equals(mapModel.identifier));
            foreach (var item in maps)
            {
                if (item != mapModel)
                {
                    this.NeedSaveMaps.Remove(item);
                }
            }
            this.NeedUploadMaps.Add(mapModel);
        }

        public void AddNeedUploadMaps(List<MapModel> maps)
        {
            if (maps == null)
            {
                return;
            }
            foreach (MapModel map in maps)
            {
                AddNeedUploadMap(map);
            }
        }

        //去重
        public void Disctinct()
        {
            //Workspace
            List<WorkSpaceModel> nsws = NeedSaveWorkspaces.Distinct(new WorkspaceComparer()).ToList();
            // ToList materializes each result before the Clear calls below; Distinct is lazy and
            // would otherwise read lists already emptied. Distinct keeps the first occurrence of
            // each group in its original order.
            List<WorkSpaceModel> nuws = NeedUploadWorkspaces.Distinct(new WorkspaceComparer()).ToList();
            //Maps
            List<MapModel> nsms = NeedSaveMaps.Distinct(new MapComparer()).ToList();
            List<MapModel> num = NeedUploadMaps.Distinct(new MapComparer()).ToList();

            //RecycleMaps
            List<MapModel> nsrms = NeedSaveRecycleMaps.Distinct(new MapComparer()).ToList();

            //Workspace
            NeedSaveWorkspaces.Clear();
            // Clearing and refilling keeps the same list objects, so references callers already
            // hold stay valid.
            NeedSaveWorkspaces.AddRange(nsws);
            NeedUploadWorkspaces.Clear();
            NeedUploadWorkspaces.AddRange(nuws);
            //Maps
            NeedSaveMaps.Clear();
            NeedSaveMaps.AddRange(nsms);
            NeedUploadMaps.Clear();
            NeedUploadMaps.AddRange(num);

            //RecycleMaps
            NeedSaveRecycleMaps.Clear();
            // ConflictMaps and ConflictWorkspaces are not deduplicated here.
            NeedSaveRecycleMaps.AddRange(nsrms);
        }
    }
}

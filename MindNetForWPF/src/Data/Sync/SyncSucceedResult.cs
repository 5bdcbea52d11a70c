/*
 * Carries the outcome of a successful sync: the workspaces after sync, the maps to upload to the
 * knowledge library, and flags that tell the caller what to re-render or reload. Both list
 * properties keep one backing list for the life of the object.
 */
using Business.BusinessModel;
using Business.Enum;
using System.Collections.Generic;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 同步结果成功时, 包含的数据模型
    /// </summary>
    public class SyncSucceedResult
    {
        /// <summary>
        /// 需要重新渲染当前 map, 因为敲定了
        /// </summary>
        public bool NeedReRenderMap { get; set; }
        /// <summary>
        /// 同步后是否需要reload文件列表 比如删除状态变了
        /// </summary>
        public bool NeedReloadLocalFileList { get; set; }
        /// <summary>
        /// 同步后是否需要reload回收站文件列表 比如导入总问题库
        /// </summary>
        public bool NeedReloadLocalRecycleFileList { get; set; }


        /// <summary>
        /// 需要将一些Local 中存在的maps上传到总问题库, 因为一些特殊原因(比如启封备份)
        /// </summary>
        private List<MapModel> needUploadKnowledgeLibMaps = new List<MapModel>();

        /// <summary>
        /// 需要上传到总问题库的Maps,现在使用的属性
        /// </summary>
        public List<MapModel> NeedUploadKnowledgeLibMaps
        {
            get { return needUploadKnowledgeLibMaps; }
            // The setter copies into the existing list instead of replacing it. Assigning null
            // empties the list, and later changes to the passed list are not seen. The getter
            // returns the live list, so callers can change it directly.
            set { needUploadKnowledgeLibMaps.Clear(); if (value != null) { needUploadKnowledgeLibMaps.AddRange(value); } }
        }

        private List<WorkSpaceModel> workSpaceModels = new List<WorkSpaceModel>();
        /// <summary>
        /// 同步之后的最新 WorkSpaceModels
        /// </summary>
        public List<WorkSpaceModel> WorkSpaceModels
        {
            get { return workSpaceModels; }
            // Same copy-on-set rule as above. Example: setting a list of three workspaces, then
            // setting null, leaves WorkSpaceModels empty but not null.
            set { workSpaceModels.Clear(); if (value != null) { workSpaceModels.AddRange(value); } }
        }


        public SyncSucceedResult() { }

        /// <summary>
        /// The workspaces go through the property setter, so they are copied into the object's own
        /// list.
        /// </summary>
        public SyncSucceedResult(List<WorkSpaceModel> workSpaceModels) { WorkSpaceModels = workSpaceModels; }

        public SyncSucceedResult(List<WorkSpaceModel> workSpaceModels,
                                 List<MapModel> needUploadKnowledgeLibMaps)
        {
            WorkSpaceModels = workSpaceModels;
            NeedUploadKnowledgeLibMaps = needUploadKnowledgeLibMaps;
        }

        public SyncSucceedResult(List<WorkSpaceModel> workSpaceModels,
                                List<MapModel> needUploadKnowledgeLibMaps,
                                bool needReRenderMap,
                                bool needReloadLocalFileList,
                                bool needReloadLocalRecycleFileList)
        {
            WorkSpaceModels = workSpaceModels;
            NeedUploadKnowledgeLibMaps = needUploadKnowledgeLibMaps;
            NeedReRenderMap = needReRenderMap;
            NeedReloadLocalFileList = needReloadLocalFileList;
            NeedReloadLocalRecycleFileList = needReloadLocalRecycleFileList;
        }
    }
}

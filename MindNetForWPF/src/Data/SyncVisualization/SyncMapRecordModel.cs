/*
 * Plain data record of a map file with its nested child files, root node, layout settings, times
 * held as strings, modify priorities, device code and conflict file id. It has no behaviour of its
 * own.
 */
using Business.Base;
using Business.Enum;
using System.Collections.Generic;

namespace MindNetForWPF.Data.SyncVisualization
{
    public class SyncMapRecordModel
    {
        public string identifier { set; get; }
        public string workSpaceIdentifier { set; get; }
        public string parentIdentifier { set; get; }
        public string rootNodeIdentifier { set; get; }
        public string name { set; get; }
        public int skinIndex { set; get; }
        public bool expanded { set; get; }
        public int type { set; get; }
        public int layoutType { set; get; }
        public int lineType { set; get; }
        /// <summary>
        /// Children are described twice, by identifier here and as nested records below. Neither
        /// list is created in this class, so both stay null until assigned.
        /// </summary>
        public List<string> childsIdentifiers { set; get; }
        public List<SyncMapRecordModel> childFileModels { set; get; }
        public SyncNodeRecordModel rootNodeModel { set; get; }
        public string ModifyTime { get; set; }
        public string UploadTime { get; set; }
        public ModifyPriority FileModifyPriority { get; set; }
        public ModifyPriority ModifyPriority{get;set;}
        public string DeviceCode { get; set; }
        public string ConflictFileId { get; set; }

        public string CloudHighPriorityModifyTime { get; set; }
    }
}

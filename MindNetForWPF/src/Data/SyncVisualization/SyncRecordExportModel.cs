namespace MindNetForWPF.Data.SyncVisualization
{
    using System.Collections.Generic;

    /// <summary>
    /// 同步结果模型
    /// </summary>
    public class SyncRecordExportModel
    {
        #region 同步执行结果

        /// <summary>
        /// 同步时间,"yyyy-MM-dd hh:mm:ss"
        /// </summary>
        public string SyncTime { get; set; }

        /// <summary>
        /// 文件对比完成时间,"yyyy-MM-dd hh:mm:ss"
        /// </summary>
        public string SyncFileCompareFinishedTime { get; set; }

        /// <summary>
        /// 同步准备时间,"yyyy-MM-dd hh:mm:ss"
        /// </summary>
        public string SyncFileUploadStartTime { get; set; }

        /// <summary>
        /// 同步完成时间,"yyyy-MM-dd hh:mm:ss"
        /// </summary>
        public string SyncFinishedTime { get; set; }

        /// <summary>
        /// 同步是否完成
        /// </summary>
        public bool SyncStatus { get; set; } = false;

        /// <summary>
        /// 请求结果代码
        /// </summary>
        public int SyncFinishedCode { get; set; }

        /// <summary>
        /// 本地修改需要上传云端的文件集合
        /// </summary>
        public List<SyncMapRecordModel> LocalModifiedFiles { get; set; } = new List<SyncMapRecordModel>();

        /// <summary>
        /// 云端发布需要下载到本地的文件集合
        /// </summary>
        public List<SyncMapRecordModel> CloudDownloadFiles { get; set; } = new List<SyncMapRecordModel>();

        /// <summary>
        /// 同步时本地文件集合
        /// </summary>
        public List<SyncMapRecordModel> LocalFiles { get; set; } = new List<SyncMapRecordModel>();

        /// <summary>
        /// 同步时云端文件集合
        /// </summary>
        public List<SyncMapRecordModel> CloudFiles { get; set; } = new List<SyncMapRecordModel>();

        /// <summary>
        /// 同步完成后，两端合并后的新文件集合
        /// </summary>
        public List<SyncMapRecordModel> SyncedFiles { get; set; } = new List<SyncMapRecordModel>();
        #endregion
    }
}

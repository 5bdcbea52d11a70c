namespace MindNetForWPF.Data.SyncVisualization
{
    /// <summary>
    /// 工作空间记录数据来源
    /// </summary>
    public enum WorkspaceListRecordType
    {
        /// <summary>
        /// 本地
        /// </summary>
        Local,
        /// <summary>
        /// 云端
        /// </summary>
        Cloud,
        /// <summary>
        /// 同步后
        /// </summary>
        Synced
    }
}

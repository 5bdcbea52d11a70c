namespace MindNetCommon
{
    /// <summary>
    /// 同步中状态（DataSyncingFileStatusEvent 的负载）
    /// </summary>
    public enum SyncingFileStatus
    {
        AutoSyncLoading,
    }
}

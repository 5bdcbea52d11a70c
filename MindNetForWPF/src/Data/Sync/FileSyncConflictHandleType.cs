namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 文件同步，冲突处理类型
    /// </summary>
    public enum FileSyncConflictHandleType
    {
        /// <summary>
        /// 不处理
        /// </summary>
        None = 0,
        /// <summary>
        /// 使用本地
        /// </summary>
        UseLocal = 1,
        /// <summary>
        /// 使用云端
        /// </summary>
        UseCloud = 2,
        /// <summary>
        /// 手动处理
        /// </summary>
        Manual = 3
    }
}

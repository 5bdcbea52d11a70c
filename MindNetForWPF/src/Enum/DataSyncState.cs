/*
 * Data sync states: None, then Syncing, ending in Success or Failed.
 */
using System;

namespace MindNetForWPF.Enum
{
    /// <summary>
    /// 数据同步状态
    /// </summary>
    public enum DataSyncState
    {
        None,
        Syncing,
        Success,
        Failed
    }
}

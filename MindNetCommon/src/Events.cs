/*
 * Declares Prism events for login, account switching, automatic sync, list refreshes and data-sync
 * status. The six notify and refresh events carry a bool, the three sync-status events carry an
 * int code, and DataSyncStatusEvent carries a list of MapModel files.
 */
using System.Collections.Generic;
using Business.BusinessModel;
using Microsoft.Practices.Prism.Events;

namespace MindNetCommon
{
    /// <summary>
    /// 登录状态改变
    /// </summary>
    public class LoginNotify : CompositePresentationEvent<bool> { }

    public class AccountSwitchedNotify : CompositePresentationEvent<bool> { }

    public class AutoSyncNotify : CompositePresentationEvent<bool> { }

    public class RefreshLocalRecycleList : CompositePresentationEvent<bool> { }

    public class RefreshCloudRecycleList : CompositePresentationEvent<bool> { }

    public class RefreshCloudFileList : CompositePresentationEvent<bool> { }

    public class DataSyncingFileStatusEvent : CompositePresentationEvent<int> { }

    public class DataSyncSuccessStatusEvent : CompositePresentationEvent<int> { }

    public class DataSyncFailedStatusEvent : CompositePresentationEvent<int> { }

    /// <summary>
    /// 同步完成，负载为需要上传到知识库的文件
    /// </summary>
    public class DataSyncStatusEvent : CompositePresentationEvent<List<MapModel>> { }
}

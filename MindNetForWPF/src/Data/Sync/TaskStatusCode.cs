using System;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 执行任务状态
    /// </summary>
    public enum TaskStatusCode
    {
        // 成功
        Success = 200,
        // 失败，设备无法使用
        Disable = 201,
        // 网络不连接
        Offline = 202,
        // 需要登录
        InvalidToken = 203,
        // 存在冲突
        Conflict = 204,
        // 存在冲突，没有进行冲突处理
        ConflictNotHandled = 205,
        // 本地和云端请求数据失败
        FailRequestData = 301,
        // 请求本地和云端删除数据失败
        FailRequestDel = 302,
        // 没有数据
        NoLocalData = 303,
        /// <summary>
        /// No cloud data.
        /// </summary>
        NoCloudData = 304,
        // 建立列表失败
        FailBuildList = 305,
        // 发生异常
        Exception = 401,
        // 存储数据失败
        DataSaveFail = 402,
        // 同步数据中发生异常
        DataSyncFail = 403,
        /// <summary>
        /// Network problem. Codes are grouped by range: 2xx for state, 3xx for data, 4xx for
        /// errors, and 5xx for timeout or cancel.
        /// </summary>
        NetworkProblem = 404,
        // 上传文件失败
        DataUploadFail = 405, 
        // 超时
        TimeOut = 500,
        // 任务取消
        Cancel = 502
    }
}

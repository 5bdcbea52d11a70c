/*
 * Carries the outcome of a failed sync: the task status, the status-bar message, and whether the
 * user must log in again.
 */
namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 同步结果失败时, 包含的数据模型
    /// </summary>
    public class SyncFailedResult
    {
        /// <summary>
        /// 是否需要重新登录, 和自动弹出登录界面
        /// </summary>
        public bool NeedLogin { get; set; }

        /// <summary>
        /// 同步任务状态
        /// </summary>
        public TaskStatusCode TaskStatusCode { get; set; } = TaskStatusCode.Cancel;

        /// <summary>
        /// 同步失败改变状态栏的提示
        /// </summary>
        public string ErrorMessage { get; set; } = "自动同步失败！";

        /// <summary>
        /// This constructor sets ErrorMessage to empty, which overrides the property initializer's
        /// default text.
        /// </summary>
        public SyncFailedResult()
        {
            TaskStatusCode = TaskStatusCode.Cancel;
            NeedLogin = false;
            ErrorMessage = "";
        }

        /// <summary>
        /// NeedLogin stays false and ErrorMessage keeps the initializer's default text.
        /// </summary>
        public SyncFailedResult(TaskStatusCode statusCode)
        {
            TaskStatusCode = statusCode;
        }

        public SyncFailedResult(TaskStatusCode statusCode, string errorMessage)
        {
            TaskStatusCode = statusCode;
            ErrorMessage = errorMessage;
        }

        public SyncFailedResult(TaskStatusCode statusCode, string errorMessage, bool needLogin)
        {
            TaskStatusCode = statusCode;
            ErrorMessage = errorMessage;
            NeedLogin = needLogin;
        }
    }
}

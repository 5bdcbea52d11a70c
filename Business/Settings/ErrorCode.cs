/*
 * Holds user-facing error message strings, grouped by area in nested static classes.
 */
namespace Business
{
    /// <summary>
    /// 错误信息
    /// </summary>
    public static class ErrorCode
    {
        public static class WorkSpaceErrorCode
        {
            public const string InitWorkSpacesFailed = "初始化工作空间失败";
        }
    }
}

/*
 * Passes business-layer exceptions and their message straight to the application's Logger.
 */
using System;
using Infrastucture;

namespace Business
{
    /// <summary>
    /// 业务层异常记录，转到应用日志
    /// </summary>
    public static class LogUtil
    {
        public static void RecordException(string message, Exception ex)
        {
            Logger.LogException(message, ex);
        }
    }
}

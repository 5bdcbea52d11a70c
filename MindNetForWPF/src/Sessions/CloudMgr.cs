/*
 * Singleton that passes a new auto-sync interval on to whatever has subscribed to
 * UpdateAutoSyncEvent.
 */
namespace MindNetForWPF.Sessions
{
    /// <summary>
    /// 云端会话管理：登录、切换账号或修改同步间隔后，把新的自动同步间隔通知给自动同步的计时器
    /// </summary>
    public class CloudMgr
    {
        private static CloudMgr _instance;

        /// <summary>
        /// 自动同步间隔变化，参数为新的间隔
        /// </summary>
        public event System.Action<int> UpdateAutoSyncEvent;

        public static CloudMgr ShareInstance()
        {
            if (_instance == null)
            {
                _instance = new CloudMgr();
            }
            return _instance;
        }

        /// <summary>
        /// 更新自动同步间隔
        /// </summary>
        public void UpdateAutoSyncInterval(int interval)
        {
            // Handlers run synchronously on the caller's thread; with no subscriber the call does
            // nothing.
            UpdateAutoSyncEvent?.Invoke(interval);
        }
    }
}

/*
 * Holds app-wide cloud-sync settings in one shared instance: the automatic sync interval in
 * minutes and a read-only flag. CloudSyncTimeInitial fills the interval from configuration or from
 * a default, and every value passes through the CloudTimeInterval setter, which ignores
 * out-of-range numbers. Only IsReadOnly raises PropertyChanged, so bindings are notified of that
 * property alone.
 */
using Business;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 云端同步需要的相关属性
    /// </summary>
    public class CloudData : INotifyPropertyChanged
    {
        /// <summary>
        /// Created on the first ShareInstance call and reused after that.
        /// </summary>
        private static CloudData _instance;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 默认云端同步时间间隔 单位：分钟
        /// </summary>
        public const int DefaultTimeInterval = 1;

        public static CloudData ShareInstance()
        {
            if (_instance == null)
            {
                _instance = new CloudData();
            }
            return _instance;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary> 云端同步间隔时间，单位：分钟(间隔时间为1至2147482分钟) 客户端默认时间间隔为1分钟</summary>
        private int _CloudTimeInterval = CloudData.DefaultTimeInterval;
        public int CloudTimeInterval
        {
            get
            {
                return _CloudTimeInterval;
            }
            set
            {
                // A value outside the range is dropped silently: the previous interval stays and
                // no notification is raised.
                if (CheckTimeLegal(value))
                {
                    _CloudTimeInterval = value;
                }
            }
        }
        /// <summary>
        /// 初始化时间间隔
        /// </summary>
        public void CloudSyncTimeInitial()
        {
            // A parsable value such as "5" becomes 5 minutes, and text such as "abc" falls back to
            // 1. A parsable value out of range, such as "0", is rejected by the setter, so the
            // interval keeps its earlier value.
            var t = ConfigHelper.GetAutoSyncInterval();
            if(!string.IsNullOrEmpty(t))
            {
                var success = int.TryParse(t,out int time);
                if (success)
                {
                    CloudTimeInterval = time;
                }
                else
                {
                    CloudTimeInterval = DefaultTimeInterval;
                }
            }
            else
            {
                // With no configured value, the account whose Email equals User.ShareEmail syncs
                // every 3 minutes and every other account every minute.
                if (User.Instance.Email == User.ShareEmail)
                {
                    CloudTimeInterval = 3;
                }
                else
                {
                    CloudTimeInterval = DefaultTimeInterval;
                }
            }
        }
        /// <summary>
        /// 检查时间是否合法
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private bool CheckTimeLegal(int time)
        {
            // Both bounds are exclusive, so the accepted range is 1 to 2147482 minutes.
            if (time > 0 && time < 2147483)
            {
                return true;
            }
            return false;
        }

        private bool _IsReadOnly;
        public bool IsReadOnly
        {
            get { return _IsReadOnly; }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises one event
                // at most.
                if (_IsReadOnly != value)
                {
                    _IsReadOnly = value;
                    OnPropertyChanged("IsReadOnly");
                }
            }
        }
    }
}

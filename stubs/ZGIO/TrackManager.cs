// Stand-in for the usage-tracking client that App starts (Init, SendUserInfo) and stops (CloseTrackEvent).
// It sends nothing.
using Microsoft.Practices.Prism.Events;

namespace ZGIO.Business.Manager
{
    public class TrackManager
    {
        public static TrackManager Instance { get; } = new TrackManager();

        public void Init() { }

        public void SendUserInfo() { }
    }
}

namespace ZGIO.Business.EventNames
{
    /// <summary>
    /// 关闭统计
    /// </summary>
    public class CloseTrackEvent : CompositePresentationEvent<bool> { }
}

/*
 * Declares Prism event types that act as keys on an event aggregator. Each class has an empty body
 * and only fixes the payload type that GetEvent<T>().Publish sends and subscribers receive, on the
 * publisher's thread unless a subscriber asks for another ThreadOption. SendMessageEvent carries a
 * TrackedMessage and is the event the aggregator's constructor wires to Logger.Write.
 * TrackMessageEvent carries an event name string. In the second namespace, every event carries a
 * bool flag except ImageUploadingStatusEvent and ImageUploadSuccessStatusEvent, which carry a
 * Dictionary<string, int>.
 */
using System.Collections.Generic;
using Microsoft.Practices.Prism.Events;

namespace Infrastucture.EventNames
{
    /// <summary>
    /// 日志与统计消息，Logger 写入日志文件
    /// </summary>
    public class SendMessageEvent : CompositePresentationEvent<TrackedMessage> { }

    /// <summary>
    /// 统计事件名（如 "Cloud_User_Download"）
    /// </summary>
    public class TrackMessageEvent : CompositePresentationEvent<string> { }
}

namespace Infrastucture
{
    public class SetFocusEvent : CompositePresentationEvent<bool> { }

    public class FormulaModeChangeEvent : CompositePresentationEvent<bool> { }

    public class UploadFileEvent : CompositePresentationEvent<bool> { }

    public class UploadingFileStatusEvent : CompositePresentationEvent<bool> { }

    public class UploadFileSuccessStatusEvent : CompositePresentationEvent<bool> { }

    public class UploadFileErrorStatusEvent : CompositePresentationEvent<bool> { }

    public class FileUploadSuccessEvent : CompositePresentationEvent<bool> { }

    public class ImageUploadingStatusEvent : CompositePresentationEvent<Dictionary<string, int>> { }

    public class ImageUploadSuccessStatusEvent : CompositePresentationEvent<Dictionary<string, int>> { }

    public class ImageUploadErrorStatusEvent : CompositePresentationEvent<bool> { }

    public class ExportingFileEvent : CompositePresentationEvent<bool> { }

    public class ExportFileSuccessEvent : CompositePresentationEvent<bool> { }

    public class ExportFileErrorEvent : CompositePresentationEvent<bool> { }

    public class RefreshLocalAndRecycleList : CompositePresentationEvent<bool> { }

    public class SyncConflictExistStatusChanged : CompositePresentationEvent<bool> { }

    public class SyncRecordEnabledStatusUpdated : CompositePresentationEvent<bool> { }
}

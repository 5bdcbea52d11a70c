/*
 * Declares Prism publish/subscribe events, each carrying a Business model payload to its
 * subscribers: a map, a workspace, or a list of nodes.
 */
using System.Collections.Generic;
using Business.BusinessModel;
using Microsoft.Practices.Prism.Events;

// Infrastucture 命名空间中负载为 Business 类型的事件（Infrastucture 不引用 Business，故写在这里）
namespace Infrastucture
{
    public class MapNameChangedEvent : CompositePresentationEvent<MapModel> { }

    public class CheckAndClearCurrentSpace : CompositePresentationEvent<WorkSpaceModel> { }

    public class FileDownloadSucessEvent : CompositePresentationEvent<MapModel> { }

    public class NodeImageURIUpdated : CompositePresentationEvent<List<NodeModel>> { }
}

/*
 * Downloads node data for maps from the server on a background task and links the downloaded
 * models into an object graph. Both request methods run inside Task.Run, abort the request still
 * held in the shared httpWebRequest field, pass that field by ref to the server helper, and report
 * through a callback that gets a success flag and a DataRequestResult. The RebuildRelationship
 * overloads link maps to child maps and workspaces, and nodes to sub-nodes, content maps and root
 * nodes, finding each identifier by a linear search. ReorderMapData merges workspaces and maps
 * into one list ordered by UploadTime.
 */
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using static Business.ICloud.ServerHelp;
using Business.JsonData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Infrastucture;
using Infrastucture.EventNames;
using System.Net;

namespace MindNetForWPF.Data
{
    public class CloudDataTransMg
    {
        /// <summary>
        /// Created on the first GetInstance call. The constructor is private, so GetInstance is the
        /// only way to get the instance.
        /// </summary>
        private static CloudDataTransMg instance;

        /// <summary>
        /// There is a single request slot shared by both request methods, so starting any request
        /// aborts whatever request the field still holds.
        /// </summary>
        HttpWebRequest httpWebRequest;

        private CloudDataTransMg()
        {
        }

        public static CloudDataTransMg GetInstance()
        {
            if (instance == null)
            {
                instance = new CloudDataTransMg();
            }
            return instance;
        }

        public delegate void RequestCloudMapCallback(bool success, DataRequestResult dataRequestResult);
        public delegate void ProgressCallback(double progress);

        /// <summary>
        /// 请求服务器文件数据
        /// mapModels 为空时不发起请求，回调失败
        /// </summary>
        public void RequestCloudMapData(List<MapModel> mapModels, RequestCloudMapCallback callback, ProgressCallback progressCallback = null, bool rebuildRelationship = true)
        {
            // The method returns at once. The failure callbacks for empty input and for exceptions
            // run on the thread-pool task, not on the caller's thread.
            Task.Run(() =>
            {
                try
                {
                    if (httpWebRequest != null)
                    {
                        httpWebRequest.Abort();
                        httpWebRequest = null;
                    }
                    {
                        if (mapModels != null && mapModels.Count > 0)
                        {
                            List<FileList> fileLists = new List<FileList>();
                            mapModels.ForEach(obj =>
                            {
                                FileList file = new FileList(obj.Name, obj.Identifier);
                                fileLists.Add(file);
                            });

                            // The helper's callback is handled per invocation. Progress below 100
                            // is only reported. At 100, the tnodes are converted and linked to the
                            // requested maps before success is reported.
                            MindNetCommon.ServerSessionUtil.RequestCloudFileList(fileLists, ref httpWebRequest,
                            (double progress, DownloadModel downloadModel, DataRequestResult dataRequestResult) =>
                            {
                                var state = dataRequestResult.State;
                                // The state is checked before progress on every invocation. A null
                                // state, an empty state or anything other than "200" ends the
                                // request with an error message and a false callback.
                                if (string.IsNullOrEmpty(state) || !state.Equals("200"))
                                {
                                    TrackedMessage message = new TrackedMessage("自动同步请求云端文件列表出错！", MessageType.Error);
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                                    callback?.Invoke(false, dataRequestResult);
                                }
                                else
                                {
                                    progressCallback?.Invoke(progress);
                                    // For example, progress 40 with state "200" calls
                                    // progressCallback and returns, while progress 100 goes on to
                                    // process the downloaded model.
                                    if (progress < 100)                                 //下载进度小于100，继续下载
                                    {
                                        return;
                                    }

                                    if (downloadModel != null)
                                    {
                                        var tnode = downloadModel.tnodes;
                                        // ToModelList turns the downloaded tnodes into a NodeModel
                                        // list, which the second RebuildRelationship overload
                                        // attaches to the requested maps.
                                        var node = tnode.ToModelList();
                                        if (rebuildRelationship)
                                        {
                                            RebuildRelationship(mapModels, node);
                                        }
                                        callback?.Invoke(true, dataRequestResult);
                                    }
                                    else
                                    {
                                        TrackedMessage message = new TrackedMessage("自动同步请求数据不可用！", MessageType.Error);
                                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                                        callback?.Invoke(false, dataRequestResult);
                                    }
                                }
                            });
                        }
                        else
                        {
                            TrackedMessage message = new TrackedMessage("自动同步无文件数据需要请求！", MessageType.Error);
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                            // "500" marks a failure that happened locally, without a server reply,
                            // so callers can treat it the same way as a server error.
                            DataRequestResult dataRequestResult = new DataRequestResult { State = "500" };
                            callback?.Invoke(false, dataRequestResult);
                        }
                    }
                }
                catch (Exception e)
                {
                    TrackedMessage message = new TrackedMessage("加载云端文件节点数据时出错！", MessageType.Exception, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    DataRequestResult dataRequestResult = new DataRequestResult { State = "500" };
                    callback?.Invoke(false, dataRequestResult);
                }
            });
        }

        //请求地图
        public void RequestCloudMapData(MapModel mapModel, RequestCloudMapCallback callback)
        {
            // Wraps a single map in a one-element list and uses the default progress callback and
            // relationship rebuild.
            RequestCloudMapData(new List<MapModel>() { mapModel }, callback);
        }

        //请求回收站地图数据
        public void RequestCloudRecycleMapData(MapModel mapModel, RequestCloudMapCallback callback)
        {
            // Unlike the list request, there is no progress gating here: the first invocation with
            // state "200" and a non-null downloadModel links the nodes and reports success.
            Task.Run(() =>
            {
                try
                {
                    if (httpWebRequest != null)
                    {
                        httpWebRequest.Abort();
                        httpWebRequest = null;
                    }
                    // A null map leads to a false callback whose DataRequestResult has no State
                    // set, and no message is published.
                    if (mapModel != null)
                    {
                        var identifiers = new List<string>() { mapModel.Identifier };
                        MindNetCommon.ServerSessionUtil.RequestCloudRecycleFileList(identifiers, ref httpWebRequest,
                            (double progress, DownloadModel downloadModel, DataRequestResult dataRequestResult) =>
                            {
                                var state = dataRequestResult.State;

                                if (state.Equals("200") && (downloadModel != null))
                                {
                                    var tnode = downloadModel.tnodes;
                                    var node = tnode.ToModelList();
                                    // Relationships are always rebuilt here, against just this one
                                    // map.
                                    RebuildRelationship(new List<MapModel>() { mapModel }, node);
                                    callback?.Invoke(true, dataRequestResult);
                                }
                                else
                                {
                                    callback?.Invoke(false, dataRequestResult);
                                }
                            });
                    }
                    else
                    {
                        var dataRequestResult = new DataRequestResult();
                        callback?.Invoke(false, dataRequestResult);
                    }
                }
                catch (Exception e)
                {
                    TrackedMessage message = new TrackedMessage("加载云端文件节点数据时出错！", MessageType.Exception, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    DataRequestResult dataRequestResult = new DataRequestResult { State = "500" };
                    callback?.Invoke(false, dataRequestResult);
                }
            });
        }

        //重建节点地图关系（WorkSpaceModel -> MapModel -> NodeModel-> MapModel）
        public static void RebuildRelationship(List<WorkSpaceModel> projects, List<MapModel> maps)
        {
            //MapModel -> NodeModel -> MapModel
            if (maps != null)
            {
                // For each map, every child identifier is looked up in the same list by a linear
                // Find, and the link is made in both directions. Identifiers with no match are
                // skipped. Nothing checks for existing entries, so a second call adds the same
                // children to ChildFileModels again.
                foreach (var map in maps)
                {
                    if(map == null || map.ChildsIdentifiers == null)
                    {
                        continue;
                    }
                    foreach (var childID in map.ChildsIdentifiers)
                    {
                        var child = maps.Find(s => s.Identifier.Equals(childID));
                        if (child != null)
                        {
                            map.ChildFileModels.Add(child);
                            child.ParentFileModel = map;
                        }
                    }
                }
            }

            //WorkSpace -> MapModel
            if (projects != null)
            {
                foreach (var project in projects)
                {
                    // A workspace is linked both ways to the map whose Identifier equals its
                    // rootFileIdentifier. Workspaces without one are skipped.
                    if (project != null && !string.IsNullOrEmpty(project.rootFileIdentifier))
                    {
                        var map = maps.Find(s => s.Identifier.Equals(project.rootFileIdentifier));
                        if (map != null)
                        {
                            map.WorkSpaceModel = project;
                            project.rootFileModel = map;
                        }
                    }
                }
            }
        }

        //重建节点地图关系（WorkSpaceModel -> MapModel -> NodeModel-> MapModel）
        public static void RebuildRelationship(List<MapModel> maps, List<NodeModel> nodes)
        {
            //MapModel -> NodeModel -> Map
            if (nodes != null)
            {
                // allMapModels is the search space for content maps: everything GetAllMapModel
                // returns for the top-level ancestors of the requested maps, plus the requested
                // maps themselves.
                var allMapModels = new List<MapModel>();
                var tempMaps = new List<MapModel>();
                foreach (var item in maps)
                {
                    // A map with an empty ParentIdentifier is its own top level. Otherwise
                    // ParentFileModel is climbed to the top: for a chain C to B to A, requesting C
                    // adds A. If C's ParentFileModel is not linked, nothing is added here for it.
                    if (string.IsNullOrEmpty(item.ParentIdentifier))
                        tempMaps.Add(item);
                    else
                    {
                        //添加顶级父地图
                        var parent = item.ParentFileModel;
                        while (parent != null)
                        {
                            if (parent.ParentFileModel == null)
                                break;
                            parent = parent.ParentFileModel;
                        }
                        if (parent != null && !tempMaps.Contains(parent))
                            tempMaps.Add(parent);
                    }
                }

                // Duplicates are removed as MapComparer defines them.
                tempMaps = tempMaps.Distinct(new MapComparer()).ToList();
                if (tempMaps != null)
                    tempMaps.ForEach(
                    (obj) =>
                    {
                        var list = obj.GetAllMapModel();
                        allMapModels.AddRange(list);
                    });
                // The requested maps are added after the ancestors' lists, so they can appear
                // twice. Find returns the first match, so duplicates do not change which map is
                // linked.
                allMapModels.AddRange(maps);

                foreach (var node in nodes)
                {
                    if (node == null)
                        continue;
                    if (node.SubNodeIdentifiers != null)
                    {
                        try
                        {
                            // Each sub-node identifier is looked up in the downloaded nodes list,
                            // and the parent and child are linked in both directions. Missing
                            // identifiers are skipped.
                            foreach (var subID in node.SubNodeIdentifiers)
                            {

                                try
                                {
                                    var subNode = nodes.Find(s => s.Identifier.Equals(subID));
                                    if (subNode != null)
                                    {
                                        node.SubNodeModels.Add(subNode);
                                        subNode.ParentNodeModel = node;
                                    }
                                }
                                catch (Exception)
                                {
                                    throw;
                                }

                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }

                    if (node.ContentMapIdentifiers != null)
                    {
                        foreach (var contentID in node.ContentMapIdentifiers)
                        {
                            // Content maps are looked up in allMapModels. When several nodes
                            // reference the same map, SourceNodeModel ends up pointing at the last
                            // of them.
                            var contentMap = allMapModels.Find(s => s.Identifier.Equals(contentID));
                            if (contentMap != null)
                            {
                                node.ContentMapModels.Add(contentMap);
                                contentMap.SourceNodeModel = node;
                            }
                        }
                    }
                }
            }

            //文件夹不保留RootNodeIdentifier；地图的中心节点不存在时，根据RootNodeIdentifier新建一个节点
            if (maps != null)
            {
                // Folders lose their RootNodeIdentifier, so they never get a root node. For any
                // other map with an identifier, the matching node is used, or a Root node is
                // created from the map's name, falling back to the default text when the name is
                // null.
                foreach (var map in maps)
                {
                    if (map.FileType == Business.Enum.MMMapType.Folder && !string.IsNullOrEmpty(map.RootNodeIdentifier))
                    {
                        map.RootNodeIdentifier = null;
                    }

                    if (!string.IsNullOrEmpty(map.RootNodeIdentifier))
                    {
                        var node = nodes.Find(s => s.Identifier.Equals(map.RootNodeIdentifier));
                        if (node == null)
                        {
                            // The node created here is linked only to its map. It is not added to
                            // the nodes list.
                            node = new NodeModel
                            {
                                identifier = map.RootNodeIdentifier,
                                NodeString = map.Name != null ? map.Name : "中心节点",
                                NodeType = Business.Enum.MMNodeType.Root,
                                MapIdentifier = map.identifier
                            };

                        }
                        // Linked in both directions so that either side can reach the other.
                        node.MapModel = map;
                        map.RootNodeModel = node;
                    }
                }
            }
        }
        #region 客户端逻辑
        /// <summary>
        /// Returns a new List&lt;object&gt; that holds both types mixed together, so callers must
        /// type-test each entry. A null input list makes AddRange throw ArgumentNullException.
        /// </summary>
        public static List<object> ReorderMapData(List<WorkSpaceModel> workSpaceModels, List<MapModel> mapModels, bool desc = true)
        {
            List<object> UnionList = new List<object>();
            UnionList.AddRange(workSpaceModels);
            UnionList.AddRange(mapModels);
            //UnionList 数据按updateTime排序
            UnionList.Sort((obj1, obj2) =>
            {
                string updateTime1 = null;
                // Any entry that is not a WorkSpaceModel is read as a MapModel, which holds
                // because the list is built only from the two input lists.
                if (obj1 is WorkSpaceModel)
                {
                    updateTime1 = (obj1 as WorkSpaceModel).UploadTime;
                }
                else
                {
                    updateTime1 = (obj1 as MapModel).UploadTime;
                }
                string updateTime2 = null;
                if (obj2 is WorkSpaceModel)
                {
                    updateTime2 = (obj2 as WorkSpaceModel).UploadTime;
                }
                else
                {
                    updateTime2 = (obj2 as MapModel).UploadTime;
                }
                // UploadTime strings are compared as text, so the order follows time only when
                // their format sorts lexically. desc = true reverses CompareTo's sign and false
                // keeps it. List.Sort is unstable, so items with equal times may swap.
                return updateTime1.CompareTo(updateTime2) * (desc ? -1 : 1);
            });
            return UnionList;
        }
        #endregion
    }
}

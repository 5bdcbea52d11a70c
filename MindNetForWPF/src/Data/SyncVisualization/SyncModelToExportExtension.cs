/*
 * Converts sync records in both directions between the in-memory models (SyncRecordModel,
 * MapModel, NodeModel) and the export models (SyncRecordExportModel, SyncMapRecordModel,
 * SyncNodeRecordModel). A record is converted by converting each of its file lists. Each map is
 * converted through its child maps, and each node through its sub-nodes. Export flattens object
 * links into identifier lists, enums into ints, fonts into a string dictionary and colors into
 * number lists. The model direction reverses this and rebuilds object links from the stored
 * identifiers: parent back-links, a node's links to the map's child maps, left/right sub-node
 * lists, and conflict pairs between maps.
 */
namespace MindNetForWPF.Data.SyncVisualization
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Business.BusinessModel;
    using Business.BusinessModel.Model;
    using Business.Enum;
    using Business.Model;
    using Common;
    using Infrastucture;
    using Infrastucture.EventNames;

    /// <summary>
    ///  同步对象扩展扩展
    /// </summary>
    public static class SyncModelToExportExtension
    {
        /// <summary>
        /// 转换为导出对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static SyncRecordExportModel ToExportEntity(this SyncRecordModel source)
        {
            // A null record yields null, so the list conversions keep a null entry at that
            // position rather than skipping it.
            if (source == null)
            {
                return null;
            }

            // SyncStartTime is stored under the export name SyncTime, and ToModel maps SyncTime
            // back to SyncStartTime the same way.
            var result = new SyncRecordExportModel
            {
                SyncTime = source.SyncStartTime,
                SyncFileCompareFinishedTime = source.SyncFileCompareFinishedTime,
                SyncFileUploadStartTime = source.SyncFileUploadStartTime,
                SyncFinishedTime = source.SyncFinishedTime,
                SyncFinishedCode = source.SyncFinishedCode
            };

            // Each list is converted only when present; a null source list leaves the export
            // model's initializer value, an empty list, in place.
            if (source.LocalModifiedFiles != null)
            {
                result.LocalModifiedFiles = source.LocalModifiedFiles.ToExportList();
            }

            if (source.CloudDownloadFiles != null)
            {
                result.CloudDownloadFiles = source.CloudDownloadFiles.ToExportList();
            }

            if (source.LocalFiles != null)
            {
                result.LocalFiles = source.LocalFiles.ToExportList();
            }

            if (source.CloudFiles != null)
            {
                result.CloudFiles = source.CloudFiles.ToExportList();
            }

            if (source.SyncedFiles != null)
            {
                result.SyncedFiles = source.SyncedFiles.ToExportList();
            }

            return result;
        }

        /// <summary>
        /// 转换为模型对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static SyncRecordModel ToModel(this SyncRecordExportModel source)
        {
            // A null export record yields null, matching ToExportEntity.
            if (source == null)
            {
                return null;
            }

            var result = new SyncRecordModel
            {
                SyncStartTime = source.SyncTime,
                SyncFileCompareFinishedTime = source.SyncFileCompareFinishedTime,
                SyncFileUploadStartTime = source.SyncFileUploadStartTime,
                SyncFinishedTime = source.SyncFinishedTime,
                SyncFinishedCode = source.SyncFinishedCode
            };

            // Map lists go through ToModelList, which rebuilds each map's child maps and node tree
            // before the conflict pass below runs.
            if (source.LocalModifiedFiles != null)
            {
                result.LocalModifiedFiles = source.LocalModifiedFiles.ToModelList();
            }

            if (source.CloudDownloadFiles != null)
            {
                result.CloudDownloadFiles = source.CloudDownloadFiles.ToModelList();
            }

            if (source.LocalFiles != null)
            {
                result.LocalFiles = source.LocalFiles.ToModelList();
            }

            if (source.CloudFiles != null)
            {
                result.CloudFiles = source.CloudFiles.ToModelList();
            }

            if (source.SyncedFiles != null)
            {
                result.SyncedFiles = source.SyncedFiles.ToModelList();
            }

            //重建关系
            List<MapModel> localAllMaps = new List<MapModel>();
            // Conflict links are resolved within each group separately: a map reached from
            // LocalFiles is only matched against maps reached from LocalFiles, never against cloud
            // or synced ones. The search covers every map GetAllMapModel returns for each file,
            // not just the top-level list.
            foreach (var model in result.LocalFiles)
            {
                var allmaps = model.GetAllMapModel();
                localAllMaps.AddRange(allmaps);
            }
            List<MapModel> cloudAllMaps = new List<MapModel>();
            foreach (var model in result.CloudFiles)
            {
                var allmaps = model.GetAllMapModel();
                cloudAllMaps.AddRange(allmaps);
            }
            List<MapModel> syncedAllMaps = new List<MapModel>();
            foreach (var model in result.SyncedFiles)
            {
                var allmaps = model.GetAllMapModel();
                syncedAllMaps.AddRange(allmaps);
            }
            // Runs only after all three groups are fully converted, because a conflict map and its
            // original can sit anywhere in the flattened group. Maps in LocalModifiedFiles and
            // CloudDownloadFiles are not passed through this pass.
            RebuildConflictRelationShip(localAllMaps);
            RebuildConflictRelationShip(cloudAllMaps);
            RebuildConflictRelationShip(syncedAllMaps);

            return result;
        }

        /// <summary>
        /// 重建冲突文件关系
        /// </summary>
        /// <param name="maps"></param>
        private static void RebuildConflictRelationShip(List<MapModel> maps)
        {
            // Example: map A has ConflictFileId "x" and map B has Identifier "x"; afterwards
            // A.ConflictFile is B and B.ConflictOriginalFile is A. If two maps name the same
            // original, the later one in list order overwrites its ConflictOriginalFile.
            List<MapModel> conflictedFiles = maps.FindAll(p => !string.IsNullOrEmpty(p.ConflictFileId));
            foreach (var model in conflictedFiles)
            {
                string conflictId = model.ConflictFileId;
                // Only the first map with a matching identifier is used; if none exists, the
                // conflict map keeps its ConflictFileId but gets no object link.
                MapModel originalModel = maps.Where(m => m.Identifier.Equals(conflictId)).FirstOrDefault();
                if (originalModel != null)
                {
                    model.ConflictFile = originalModel;
                    originalModel.ConflictOriginalFile = model;
                }
            }
        }

        /// <summary>
        /// 转换为导出集合
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<SyncRecordExportModel> ToExpotList(this List<SyncRecordModel> sourceList)
        {
            // A null input gives an empty list, not null; null records inside the input become
            // null entries.
            List<SyncRecordExportModel> resultList = new List<SyncRecordExportModel>();
            if (sourceList != null)
            {
                sourceList.ForEach(syncRecordModel =>
                {
                    SyncRecordExportModel exportModel = syncRecordModel.ToExportEntity();
                    resultList.Add(exportModel);
                });
            }

            return resultList;
        }

        /// <summary>
        /// 转换为模型集合
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<SyncRecordModel> ToModelList(this List<SyncRecordExportModel> sourceList)
        {
            // Same rules as ToExpotList: null input gives an empty list, and each record goes
            // through ToModel, which also rebuilds its conflict links.
            List<SyncRecordModel> resultList = new List<SyncRecordModel>();
            if (sourceList != null)
            {
                sourceList.ForEach(syncRecordExportModel =>
                {
                    resultList.Add(syncRecordExportModel.ToModel());
                });
            }

            return resultList;
        }

        #region MapModel

        /// <summary>
        /// 转换为导出对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static SyncMapRecordModel ToExportEntity(this MapModel source)
        {
            if (source == null)
            {
                return null;
            }

            var result = new SyncMapRecordModel();

            #region 基本信息
            // Identifiers are copied as plain strings; the object links they name (parent map,
            // conflict pair) are not exported as objects and are rebuilt by ToModel.
            result.identifier = source.Identifier;
            result.workSpaceIdentifier = source.WorkSpaceIdentifier;
            result.parentIdentifier = source.ParentIdentifier;
            // ToList makes a new list, so the export does not share the model's collection
            // instance.
            if (source.ChildsIdentifiers != null)
            {
                result.childsIdentifiers = source.ChildsIdentifiers.ToList();
            }

            result.rootNodeIdentifier = source.RootNodeIdentifier;
            result.name = source.Name;
            result.skinIndex = source.SkinIndex;
            result.expanded = source.Expanded;
            // Enums are stored as their int values and ToModel casts them back, so renumbering
            // these enum members changes how existing exports are read.
            result.type = (int)source.FileType;
            result.layoutType = (int)source.LayoutType;
            result.lineType = (int)source.LineType;
            result.UploadTime = source.UploadTime;
            result.ModifyTime = source.ModifyTime;
            result.FileModifyPriority = source.FileModifyPriority;
            result.ModifyPriority = source.ModifyPriority;
            result.DeviceCode = source.DeviceCode;
            result.ConflictFileId = source.ConflictFileId;
            result.CloudHighPriorityModifyTime = source.CloudHightPriorityModifyTime;
            #endregion

            //子脑图
            if (source.ChildFileModels != null)
            {
                // Child maps are exported recursively in their order; a null child becomes a null
                // entry.
                result.childFileModels = new List<SyncMapRecordModel>();

                foreach (var childFileModel in source.ChildFileModels)
                {
                    result.childFileModels.Add(childFileModel.ToExportEntity());
                }
            }

            return result;
        }

        /// <summary>
        /// 转换为模型对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static MapModel ToModel(this SyncMapRecordModel source)
        {
            if (source == null)
            {
                return null;
            }

            MapModel result = new MapModel();

            #region MMFileBase
            result.Identifier = source.identifier;
            result.WorkSpaceIdentifier = source.workSpaceIdentifier;
            result.ParentIdentifier = source.parentIdentifier;
            if (source.childsIdentifiers != null)
            {
                // Wrapped in a new ObservableCollection so the model gets its own collection,
                // separate from the export's list.
                result.ChildsIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>(source.childsIdentifiers);
            }
            result.RootNodeIdentifier = source.rootNodeIdentifier;
            result.Name = source.name;
            result.SkinIndex = source.skinIndex;
            result.Expanded = source.expanded;
            // Casting an int to an enum never throws, so values with no named member pass through
            // unchanged.
            result.FileType = (MMMapType)source.type;
            result.LayoutType = (PageLayoutType)source.layoutType;
            result.LineType = (MMLineType)source.lineType;
            result.ModifyTime = source.ModifyTime;
            result.UploadTime = source.UploadTime;
            result.FileModifyPriority = source.FileModifyPriority;
            result.ModifyPriority = source.ModifyPriority;
            result.DeviceCode = source.DeviceCode;
            result.ConflictFileId = source.ConflictFileId;

            result.CloudHightPriorityModifyTime = source.CloudHighPriorityModifyTime;
            #endregion

            #region 子脑图
            // Child maps are converted before the root node block below, because the content-link
            // loop there searches result.ChildFileModels.
            if (source.childFileModels != null)
            {
                foreach (var childFileModel in source.childFileModels)
                {
                    var child = childFileModel.ToModel();

                    result.ChildFileModels.Add(child);
                    // Back-link to the parent map object, which the export only holds implicitly
                    // through nesting.
                    child.ParentFileModel = result;
                }
            }
            #endregion
            #region 根节点构建
            // Maps with no stored root node get no node tree here, and the content-link pass below
            // is skipped for them.
            if (source.rootNodeModel != null)
            {
                //递归根节点及子节点关系

                //节点对象关系
                var root = source.rootNodeModel.ToModel();
                // The whole node tree is converted by the NodeModel ToModel, which also rebuilds
                // parent and left/right links between the nodes.
                result.RootNodeModel = root;
                //节点链接关系
                var nodeLinkNodes = result.NodeModels.Where(s => s.ContentMapIdentifiers != null && s.ContentMapIdentifiers.Any());
                // For each node that lists content map identifiers, every child map of this map
                // whose Identifier appears in that list is added to the node's ContentMapModels.
                // Example: a node listing "c1", with child maps c1 and c2, gets only c1.
                // Identifiers that match no child map of this map stay unresolved.
                foreach (var nodeLinkNode in nodeLinkNodes)
                {
                    foreach (var childFileModel in result.ChildFileModels)
                    {
                        if (nodeLinkNode.ContentMapIdentifiers.Contains(childFileModel.Identifier))
                        {
                            nodeLinkNode.ContentMapModels.Add(childFileModel);
                        }
                    }
                }

                // Back-link from the root node to the map that owns it.
                root.MapModel = result;
            }
            #endregion

            return result;
        }

        /// <summary>
        /// 转换为导出对象列表
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<SyncMapRecordModel> ToExportList(this List<MapModel> sourceList)
        {
            List<SyncMapRecordModel> resultList = new List<SyncMapRecordModel>();

            // The list itself is not null-checked; the callers in this class check for null before
            // calling. Null maps become null entries.
            foreach (var source in sourceList)
            {
                SyncMapRecordModel resultModel = source.ToExportEntity();
                resultList.Add(resultModel);
            }

            return resultList;
        }

        /// <summary>
        /// 转换为模型对象列表
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<MapModel> ToModelList(this List<SyncMapRecordModel> sourceList)
        {
            List<MapModel> resultList = new List<MapModel>();

            // The list itself is not null-checked; each map goes through ToModel, which rebuilds
            // its child maps and node links.
            foreach (var source in sourceList)
            {
                MapModel resultModel = source.ToModel();
                resultList.Add(resultModel);
            }

            return resultList;
        }

        #endregion MapModel

        #region NodeModel

        /// <summary>
        /// 转换为导出对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static SyncNodeRecordModel ToExportEntity(this NodeModel source)
        {
            if (source == null)
            {
                return null;
            }

            SyncNodeRecordModel result = new SyncNodeRecordModel();

            #region 节点基类信息
            // CopyTo fills result from the node's base fields first; the assignments below then
            // set the export-specific fields.
            source.CopyTo(result);
            result.parentIdentifier = source.ParentIdentifier;
            result.mapIdentifier = source.MapIdentifier;
            result.nodeType = (int)source.NodeType;
            // contentImageURL is only written for Link nodes; other node types leave it unset in
            // the export.
            if (source.NodeType == MMNodeType.Link)
            {
                result.nodeString = null;
                result.contentImageURL = source.ContentImageUrl;
            }

            result.hideSubNode = source.HideSubNode;
            result.nodeString = source.NodeString;
            result.subNodeIdentifiers = source.SubNodeIdentifiers.ToList();
            // Font goes into a dictionary with the keys "Name", "size" and "style". The node
            // ToModel looks up exactly these keys with the default case-sensitive comparer, so
            // renaming one here stops it being read back.
            result.font = new Dictionary<string, string>();
            result.font.Add("Name", source.FontName);
            result.font.Add("size", source.FontSize.ToString());
            result.font.Add("style", source.FontStyle.ToString());
            // Each color is written only when set, as the four-number list from ListFromColor; an
            // empty color leaves the export field unset.
            if (!string.IsNullOrEmpty(source.TextColor))
            {
                result.textColor = ListFromColor(source.TextColor);
            }

            if (!string.IsNullOrEmpty(source.BorderColor))
            {
                result.borderColor = ListFromColor(source.BorderColor);
            }

            if (!string.IsNullOrEmpty(source.ContentColor))
            {
                result.contentColor = ListFromColor(source.ContentColor);
            }

            // Image size is stored as the two-entry list [Key, Value]; ToModel restores it only
            // when the list has exactly two entries.
            result.imageSize = new List<double>();
            result.imageSize.Add(source.ImageSize.Key);
            result.imageSize.Add(source.ImageSize.Value);

            if (source.ContentMapIdentifiers != null)
            {
                result.contentMapIdentifiers = source.ContentMapIdentifiers.ToList();
            }

            if (source.LeftNodeIDs != null)
            {
                result.leftNodeIDs = source.LeftNodeIDs.ToList();
            }

            if (source.RightNodeIDs != null)
            {
                result.rightNodeIDs = source.RightNodeIDs.ToList();
            }

            if (source.customContentWidth != null)
            {
                result.customContentWidth = source.customContentWidth;
            }

            result.alignment = (int)source.Alignment;
            #endregion
            #region 子节点
            // Sub-nodes are exported recursively in order, so the whole tree under this node ends
            // up nested in subNodeModels.
            if (source.SubNodeModels != null)
            {
                result.subNodeModels = new List<SyncNodeRecordModel>();

                foreach (NodeModel subNodeModel in source.SubNodeModels)
                {
                    SyncNodeRecordModel childResult = subNodeModel.ToExportEntity();

                    result.subNodeModels.Add(childResult);
                }
            }
            #endregion
            #region 公式、链接
            // The formula and link copies are each wrapped separately. A failure is published as
            // an error TrackedMessage through SendMessageEvent, the failed field keeps its prior
            // value on result, and the export continues.
            try
            {
                if (source.FormulaModels != null)
                {
                    //公式
                    result.formulaString = source.FormulaModels.ToList();
                }
            }
            catch (Exception e)
            {
                var ex = new TrackedMessage("公式信息转换失败！", MessageType.Error, e, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(ex);
            }

            try
            {
                if (source.LinkModels != null)
                {
                    result.linkModels = source.LinkModels.ToList();
                }
            }
            catch (Exception e)
            {
                var ex = new TrackedMessage("链接信息转换失败！", MessageType.Error, e, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(ex);
            }
            #endregion

            return result;
        }

        /// <summary>
        /// 转换为模型对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static NodeModel ToModel(this SyncNodeRecordModel source)
        {
            if (source == null)
            {
                return null;
            }

            NodeModel result = new NodeModel();

            #region 节点基类信息
            // CopyTo copies the base fields first; the fields set below overwrite anything it set
            // for them.
            source.CopyTo(result);
            result.ParentIdentifier = source.parentIdentifier;
            result.MapIdentifier = source.mapIdentifier;
            result.NodeType = (MMNodeType)source.nodeType;
            result.HideSubNode = source.hideSubNode;
            result.NodeString = source.nodeString;
            result.ContentImageUrl = source.contentImageURL;
            // A missing identifier list becomes an empty collection rather than null.
            if (source.subNodeIdentifiers == null)
            {
                result.SubNodeIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>();
            }
            else
            {
                result.SubNodeIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>(source.subNodeIdentifiers);
            }

            if (source.customContentWidth != null)
            {
                result.customContentWidth = source.customContentWidth;
            }

            // Each font entry is applied only when its key exists. size and style go through
            // Int32.Parse, so they must be integer strings: "12" works, while "12.5" throws
            // FormatException and ends the conversion.
            if (source.font != null)
            {
                if (source.font.ContainsKey("Name"))
                {
                    result.FontName = source.font["Name"];
                }

                if (source.font.ContainsKey("size"))
                {
                    result.FontSize = Int32.Parse(source.font["size"]);
                }

                if (source.font.ContainsKey("style"))
                {
                    result.FontStyle = Int32.Parse(source.font["style"]);
                }
            }

            // A color from the list is used only when result has no non-empty value after CopyTo.
            // ColorFromList returns null for a missing list and an empty string for a list shorter
            // than three.
            if (string.IsNullOrEmpty(result.TextColor))
            {
                result.TextColor = ColorFromList(source.textColor);
            }

            if (string.IsNullOrEmpty(result.BorderColor))
            {
                result.BorderColor = ColorFromList(source.borderColor);
            }

            if (string.IsNullOrEmpty(result.ContentColor))
            {
                result.ContentColor = ColorFromList(source.contentColor);
            }

            // The stored doubles are truncated to int, so [120.7, 80.2] becomes (120, 80). Any
            // other list length leaves ImageSize as it was.
            if (source.imageSize != null && source.imageSize.Count == 2)
            {
                result.ImageSize = new KeyValuePair<int, int>((int)source.imageSize[0], (int)source.imageSize[1]);
            }

            //重置节点大小及位置信息
            result.NodeSize = new KeyValuePair<int, int>(0, 0);
            result.NodeLocation = new KeyValuePair<int, int>(0, 0);

            if (source.contentMapIdentifiers != null)
            {
                result.ContentMapIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>(source.contentMapIdentifiers);
            }

            if (source.leftNodeIDs != null)
            {
                result.LeftNodeIDs = new System.Collections.ObjectModel.ObservableCollection<string>(source.leftNodeIDs);
            }

            if (source.rightNodeIDs != null)
            {
                result.RightNodeIDs = new System.Collections.ObjectModel.ObservableCollection<string>(source.rightNodeIDs);
            }

            result.FormulaModels = new System.Collections.ObjectModel.ObservableCollection<FormulaModel>(source.formulaString);
            result.LinkModels = new System.Collections.ObjectModel.ObservableCollection<LinkModel>(source.linkModels);
            result.Alignment = (MMTextAlignment)source.alignment;
            #endregion
            #region 子节点
            // Children are converted recursively and get a back-link to this node before being
            // added.
            if (source.subNodeModels != null)
            {
                result.SubNodeModels = new System.Collections.ObjectModel.ObservableCollection<NodeModel>();

                foreach (SyncNodeRecordModel childResource in source.subNodeModels)
                {
                    NodeModel child = childResource.ToModel();
                    child.ParentNodeModel = result;
                    result.SubNodeModels.Add(child);
                }

                //左右子节点关系重构
                if (source.leftNodeIDs != null)
                {
                    // Left and right lists are rebuilt in ID order and point to the same child
                    // objects already in SubNodeModels. Example: leftNodeIDs ["a","c"] with
                    // sub-nodes a, b, c gives LeftNodeModels [a, c]. An ID with no matching
                    // sub-node is skipped, and the break keeps only the first match.
                    result.LeftNodeModels = new System.Collections.ObjectModel.ObservableCollection<NodeModel>();
                    foreach (string id in source.leftNodeIDs)
                    {
                        foreach (var subNode in result.SubNodeModels)
                        {
                            if (subNode.Identifier.Equals(id))
                            {
                                result.LeftNodeModels.Add(subNode);
                                break;
                            }
                        }
                    }
                }

                if (source.rightNodeIDs != null)
                {
                    // Same matching for the right side. Both side lists are rebuilt only when
                    // subNodeModels is present.
                    result.RightNodeModels = new System.Collections.ObjectModel.ObservableCollection<NodeModel>();
                    foreach (string id in source.rightNodeIDs)
                    {
                        foreach (var subNode in result.SubNodeModels)
                        {
                            if (subNode.Identifier.Equals(id))
                            {
                                result.RightNodeModels.Add(subNode);
                                break;
                            }
                        }
                    }
                }
            }
            #endregion

            return result;
        }

        /// <summary>
        /// 转换为模型对象列表
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<NodeModel> ToModelList(this List<SyncNodeRecordModel> sourceList)
        {
            List<NodeModel> resultList = new List<NodeModel>();

            // The list itself is not null-checked; each node is converted with its whole sub-tree.
            foreach (var source in sourceList)
            {
                NodeModel resultModel = source.ToModel();
                resultList.Add(resultModel);
            }
            return resultList;
        }

        /// <summary>
        /// 转换为导出对象列表
        /// </summary>
        /// <param name="sourceList"></param>
        /// <returns></returns>
        public static List<SyncNodeRecordModel> ToExportList(this List<NodeModel> sourceList)
        {
            List<SyncNodeRecordModel> resultList = new List<SyncNodeRecordModel>();

            // The list itself is not null-checked; null nodes become null entries.
            foreach (var source in sourceList)
            {
                SyncNodeRecordModel resultModel = source.ToExportEntity();
                resultList.Add(resultModel);
            }

            return resultList;
        }
        #endregion NodeModel

        #region 数据结构转换
        /// <summary>
        /// 颜色处理
        /// </summary>
        /// <param name="colorList"></param>
        /// <returns></returns>
        private static string ColorFromList(List<double> colorList)
        {
            // Returns null for a missing list and an empty string for fewer than three numbers, so
            // callers can tell the two cases apart.
            if (colorList == null)
            {
                return null;
            }

            if (colorList.Count < 3)
            {
                return "";
            }

            // Only the first three numbers are read and alpha is forced to 255, so the fourth
            // value written by ListFromColor is dropped: [255, 0, 0, 128] gives opaque red. Values
            // are truncated to int, and Color.FromArgb throws ArgumentException for any component
            // outside 0–255.
            Color color = Color.FromArgb(255, (int)colorList[0], (int)colorList[1], (int)colorList[2]);
            return ColorUtil.ColorToRGBAHex(color);
        }

        /// <summary>
        /// 颜色处理
        /// </summary>
        /// <param name="colorStr"></param>
        /// <returns></returns>
        private static List<double> ListFromColor(string colorStr)
        {
            // Output order is R, G, B, A. ColorFromList reads the first three by position, so this
            // order must stay in step with it.
            Color color = ColorUtil.RGBAHexToColor(colorStr);
            List<double> result = new List<double>();
            result.Add(color.R);
            result.Add(color.G);
            result.Add(color.B);
            result.Add(color.A);
            return result;
        }

        #endregion
    }
}

/*
 * Represents one item in a workspace's file tree, together with its sync state, its undo history
 * and the root of its node tree. Children are held both as identifier lists and as object
 * references. The tree helpers walk ChildFileModels recursively in pre-order, and node lists come
 * from walking each file's RootNodeModel. The ModifyTime and IsConflictFile setters raise their
 * events only when the value changes, so the sync helpers that assign ModifyTime notify listeners
 * as well.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Business.Base;
using Business.Enum;
using Common;

namespace Business.BusinessModel
{
    /// <summary>
    /// 文件树中的文件或文件夹。子文件在 ChildFileModels 中，文件的节点树从 RootNodeModel 开始；
    /// 时间均为字符串，ModifyTime 不为空表示有未上传的修改
    /// </summary>
    public class MapModel : MMMapBase
    {
        private string modifyTime;
        private bool isConflictFile;

        /// <summary>
        /// Wraps the base class's identifier, so both names read and write the same value.
        /// </summary>
        public string Identifier { get => identifier; set => identifier = value; }
        public string Name { get; set; }
        public MMMapType FileType { get; set; }
        public MMItemType ItemType { get; set; }
        public PageLayoutType LayoutType { get; set; }
        public MMLineType LineType { get; set; }
        public bool isFreelayout { get; set; }
        public int SkinIndex { get; set; }
        public string BackColor { get; set; }
        /// <summary>
        /// 文件树中是否展开
        /// </summary>
        public bool Expanded { get; set; }

        #region 关系
        public string WorkSpaceIdentifier { get; set; }
        public WorkSpaceModel WorkSpaceModel { get; set; }
        public string ParentIdentifier { get; set; }
        public MapModel ParentFileModel { get; set; }
        public ObservableCollection<string> ChildsIdentifiers { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<MapModel> ChildFileModels { get; set; } = new ObservableCollection<MapModel>();
        public string RootNodeIdentifier { get; set; }
        public NodeModel RootNodeModel { get; set; }
        /// <summary>
        /// 由节点生成的子图对应的节点
        /// </summary>
        public NodeModel SourceNodeModel { get; set; }
        #endregion

        #region 同步
        /// <summary>
        /// 修改时间；变化时发出 ModifyTimeChanged，清空时参数的 PropertyName 为 null
        /// </summary>
        public string ModifyTime
        {
            get => modifyTime;
            set
            {
                // Assigning the current value returns early, so a repeated stamp raises no event.
                if (modifyTime == value)
                {
                    return;
                }
                modifyTime = value;
                ModifyTimeChanged?.Invoke(this, new PropertyChangedEventArgs(value == null ? null : nameof(ModifyTime)));
            }
        }

        public string UploadTime { get; set; }
        public string CloudHightPriorityModifyTime { get; set; }
        public ModifyPriority ModifyPriority { get; set; }
        public ModifyPriority FileModifyPriority { get; set; }
        /// <summary>
        /// 最后修改该文件的设备
        /// </summary>
        public string DeviceCode { get; set; }
        public string ConflictFileId { get; set; }
        /// <summary>
        /// 冲突副本（本文件为原文件时）
        /// </summary>
        public MapModel ConflictFile { get; set; }
        /// <summary>
        /// 原文件（本文件为冲突副本时）
        /// </summary>
        public MapModel ConflictOriginalFile { get; set; }

        /// <summary>
        /// 是否处于冲突状态；变化时发出 ConflictStateChanged
        /// </summary>
        public bool IsConflictFile
        {
            get => isConflictFile;
            set
            {
                if (isConflictFile == value)
                {
                    return;
                }
                isConflictFile = value;
                ConflictStateChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConflictFile)));
            }
        }

        /// <summary>
        /// 是否为从云端取得的文件
        /// </summary>
        public bool IsCloudFile { get; private set; }

        public event PropertyChangedEventHandler ModifyTimeChanged;
        public event PropertyChangedEventHandler ConflictStateChanged;
        #endregion

        /// <summary>
        /// 是否已显示在文件树中
        /// </summary>
        public bool treeNodeMap { get; set; }

        /// <summary>
        /// Each file gets its own undo history when the model is created.
        /// </summary>
        public MMUndoManager UndoMG { get; set; } = new MMUndoManager();

        /// <summary>
        /// 项目的根文件（没有父文件）
        /// </summary>
        public bool IsRootMap => string.IsNullOrEmpty(ParentIdentifier);

        /// <summary>
        /// 本文件全部节点（从根节点遍历）
        /// </summary>
        public ObservableCollection<NodeModel> NodeModels => new ObservableCollection<NodeModel>(GetNodeModels());

        public List<NodeModel> GetNodeModels()
        {
            // A file without a root node yields an empty list rather than null.
            return RootNodeModel == null ? new List<NodeModel>() : RootNodeModel.GetAllNodes().ToList();
        }

        /// <summary>
        /// 本文件及全部后代文件（先序）
        /// </summary>
        public List<MapModel> GetAllMapModel()
        {
            // Pre-order: for a root R whose children are A (with child A1) and B, the result is
            // [R, A, A1, B]. ToExportEntity relies on this file coming first.
            var maps = new List<MapModel> { this };
            foreach (var child in ChildFileModels)
            {
                maps.AddRange(child.GetAllMapModel());
            }
            return maps;
        }

        /// <summary>
        /// 本文件及全部后代文件的节点
        /// </summary>
        internal List<NodeModel> GetAllMapNodeModels()
        {
            // Nodes are grouped file by file, in the same pre-order as GetAllMapModel.
            return GetAllMapModel().SelectMany(m => m.GetNodeModels()).ToList();
        }

        /// <summary>
        /// 导入的图片：图片节点的图片已按节点标识存入本地图片目录（复制导图时随节点复制），
        /// 新的节点标识在云端还没有图片，记为未上传，由图片上传队列上传
        /// </summary>
        public void SaveImage()
        {
            // Only image nodes whose resource file is found locally are reset; the others keep
            // their current upload flag.
            foreach (NodeModel node in GetAllMapNodeModels().Where(n => n.NodeType == MMNodeType.ImageNode))
            {
                if (ImageUtil.GetImageNodeResFile(node.Identifier) != null)
                {
                    node.NodeImageUploaded = false;
                }
            }
        }

        /// <summary>
        /// 本文件是文件时返回自身，否则返回后代中第一个文件；都没有时返回自身
        /// </summary>
        public MapModel GetFirstItemMapModel()
        {
            return GetAllMapModel().FirstOrDefault(m => m.FileType == MMMapType.File) ?? this;
        }

        /// <summary>
        /// 标记本文件及全部后代文件是否来自云端
        /// </summary>
        public void SetCloudFileInfo(bool isCloudFile)
        {
            GetAllMapModel().ForEach(m => m.IsCloudFile = isCloudFile);
        }

        /// <summary>
        /// 以高优先级记录一次修改
        /// </summary>
        public void SetHighModifyPriority(string timeStamp)
        {
            ModifyPriority = ModifyPriority.High;
            FileModifyPriority = ModifyPriority.High;
            // Assigned through the property, so ModifyTimeChanged fires when the stamp differs
            // from the current one.
            ModifyTime = timeStamp;
        }

        /// <summary>
        /// 从其他文件复制同步状态
        /// </summary>
        public void CopyMediumProperties(MapModel source)
        {
            // Going through the ModifyTime property raises ModifyTimeChanged if the copied value
            // differs; copying a null time raises it with a null PropertyName.
            ModifyTime = source.ModifyTime;
            ModifyPriority = source.ModifyPriority;
            FileModifyPriority = source.FileModifyPriority;
            CloudHightPriorityModifyTime = source.CloudHightPriorityModifyTime;
            DeviceCode = source.DeviceCode;
        }

        /// <summary>
        /// 导出文件名：文件名加扩展名，去掉文件名中不允许的字符
        /// </summary>
        public string ExportFileName(string extension)
        {
            return ValidFileName(Name) + extension;
        }

        internal static string ValidFileName(string name)
        {
            // Null becomes an empty string, and each character listed by
            // Path.GetInvalidFileNameChars is removed while the rest keep their order. On Windows,
            // "Plan: Q1/Q2" becomes "Plan Q1Q2". A name made only of invalid characters leaves
            // just the extension in ExportFileName.
            return string.Concat((name ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        }
    }
}

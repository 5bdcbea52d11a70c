/*
 * Plain data holders for cloud request and upload results, the formula panel's groups and items,
 * and the file tree shown while resolving conflicts; none of them has behaviour of its own.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Business.Enum;

namespace Business.BusinessModel.Model
{
    /// <summary>
    /// 云端请求结果：State 为服务端状态码（"200" 成功）
    /// </summary>
    public class DataRequestResult
    {
        public string State { get; set; }
        public string UserEmail { get; set; }
    }

    /// <summary>
    /// 上传结果
    /// </summary>
    public class DataUploadResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Kept as a string, matching MapModel.UploadTime.
        /// </summary>
        public string UploadTime { get; set; }
        public string UserEmail { get; set; }
    }

    /// <summary>
    /// 公式面板的分组
    /// </summary>
    public class FormulaGroupModel
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public int GroupIndex { get; set; }
        public FormulaGroupType Type { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new group can be filled without a null check.
        /// </summary>
        public List<FormulaItemModel> FormulaItemModels { get; set; } = new List<FormulaItemModel>();
    }

    /// <summary>
    /// 公式面板中的一条公式
    /// </summary>
    public class FormulaItemModel
    {
        public string Identifier { get; set; }
        public string GroupIdentifier { get; set; }
        public int ItemIndex { get; set; }
        public string Key { get; set; }
        public string Latex { get; set; }
        public string SourceName { get; set; }
        /// <summary>
        /// 可拖动、删除；只有公式面板里的“添加”格是 false
        /// </summary>
        public bool CanEdit { get; set; } = true;
        /// <summary>
        /// 界面上正在编辑（不保存）
        /// </summary>
        public bool Editing { get; set; }
    }

    /// <summary>
    /// 冲突合并界面中的文件：对应一个 MapModel，或只占位的文件
    /// </summary>
    public class SyncMapModel
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string ParentIdentifier { get; set; }
        public string ConflictFileId { get; set; }
        public MMMapType FileType { get; set; }
        public bool IsPlaceHolder { get; set; }
        public MapModel MapModel { get; set; }
        /// <summary>
        /// Each entry nests its children here, giving the merge view its own tree with
        /// ParentIdentifier kept alongside; the collection starts empty and notifies on change.
        /// </summary>
        public ObservableCollection<SyncMapModel> ChildFileModels { get; set; } = new ObservableCollection<SyncMapModel>();
    }
}

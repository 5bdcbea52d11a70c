namespace Business.Enum
{
    /// <summary>
    /// 导图布局：纵向（VerticalLayoutHelper，子节点在下方）、横向、经典（左右分布）
    /// </summary>
    public enum PageLayoutType
    {
        Vertical,
        Horizontal,
        Classical
    }

    /// <summary>
    /// 文件树中的文件或文件夹
    /// </summary>
    public enum MMMapType
    {
        File,
        Folder
    }

    /// <summary>
    /// 文件内容：思维导图或流程图
    /// </summary>
    public enum MMItemType
    {
        MindMap,
        FlowChart
    }

    /// <summary>
    /// 修改优先级，数值越大改动越重要；None 表示没有未上传的修改
    /// </summary>
    public enum ModifyPriority
    {
        None,
        /// <summary>
        /// 位置等小改动
        /// </summary>
        MinorChange,
        /// <summary>
        /// 结构改动（增删、移动、重命名）
        /// </summary>
        Middle,
        /// <summary>
        /// 内容改动
        /// </summary>
        Comman,
        /// <summary>
        /// 高优先级改动（解决冲突、知识库）
        /// </summary>
        High
    }

    /// <summary>
    /// 文件列表排序方式
    /// </summary>
    public enum FileSortType
    {
        CreateTime,
        ModifyTime,
        Name
    }

    /// <summary>
    /// 工作空间删除记录：云端删除 / 本机删除
    /// </summary>
    public enum DelType
    {
        Workspace,
        WorkspaceRecord
    }

    /// <summary>
    /// 下载数据的客户端
    /// </summary>
    public enum ClientType
    {
        Pc,
        CLOUD
    }

    /// <summary>
    /// 回收站记录类型：整个项目或单个文件
    /// </summary>
    public enum RecycleRecordType
    {
        Project,
        File
    }

    /// <summary>
    /// 安装包渠道
    /// </summary>
    public enum DownloadChannel
    {
        external
    }

    /// <summary>
    /// 公式分组类型
    /// </summary>
    public enum FormulaGroupType
    {
        TypeOriginal
    }

    /// <summary>
    /// 星形布局的排序方式
    /// </summary>
    public enum SortBy
    {
        None,
        Data
    }

    /// <summary>
    /// 版本更新信息（config.txt 及服务端返回的 JSON）
    /// </summary>
    public class UpdateInformation
    {
        public string edition { get; set; }
        public string url { get; set; }
        public string force { get; set; }
        public string content { get; set; }
    }
}

namespace DAL
{
    /// <summary>
    /// 数据所在的库。默认值 SQLite 是账号的本地库，只有它里面的导图可以编辑；
    /// Cloud、CloudRecycle、Tmp 只标记展示中的导图来自哪里，没有本地库。
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// 本地库
        /// </summary>
        SQLite,
        /// <summary>
        /// 本地回收站
        /// </summary>
        Recycle,
        /// <summary>
        /// 公式库
        /// </summary>
        Formula,
        /// <summary>
        /// 云端文件（含备份、学生文件的查看）
        /// </summary>
        Cloud,
        /// <summary>
        /// 云端回收站
        /// </summary>
        CloudRecycle,
        /// <summary>
        /// 临时展示（同步记录、冲突预览），不保存
        /// </summary>
        Tmp
    }
}

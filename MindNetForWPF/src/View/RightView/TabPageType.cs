namespace MindNetForWPF.View.RightView
{
	/// <summary>
    /// 标签页类型
	/// </summary>
    public enum TabPageType
    {
        /// <summary>
        /// 节点设置
        /// </summary>
        NodeSetting = 1,
        /// <summary>
        /// 全局设置
        /// </summary>
        GlobalSetting = 2,
        /// <summary>
        /// 连线设置
        /// </summary>
        LineSetting = 4,
        /// <summary>
        /// 单元格设置
        /// </summary>
        CellSetting = 8,
        /// <summary>
        /// 单元格&节点设置
        /// </summary>
        CellNodeSetting = 16,
        /// <summary>
        /// 流程图设置 自由画动作设置
        /// </summary>
        FlowChartSetting = 256
    }
}

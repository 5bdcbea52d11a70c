namespace MindNetForWPF.View.RightView
{
    public partial class SettingTabPage
    {
        /// <summary>
        /// SetCurrentTabPage 的页面类型（与 TabPageType 的取值相同）
        /// </summary>
        public static class RightContentModuleType
        {
            /// <summary>
            /// 节点设置
            /// </summary>
            public const int Node = (int)TabPageType.NodeSetting;
        }
    }
}

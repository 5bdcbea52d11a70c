using System.Collections.Generic;

namespace WPFMindControls.Data
{
    /// <summary>
    /// 常量表
    /// </summary>
    public static class Macros
    {
        /// <summary>
        /// 字号下拉框的可选字号
        /// </summary>
        public static readonly List<double> FontSizes = new List<double> { 8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 48, 72 };
    }
}

namespace MindNetForWPF.Data
{
    public enum MapLayoutType
    {
        /// <summary>
        /// 左右下
        /// </summary>
        Vertical1 = 0,
        /// <summary>
        /// 左右上
        /// </summary>
        Vertical2 = 1,
        /// <summary>
        /// 经典
        /// </summary>
        Classical = 2,
        /// <summary>
        /// Values are fixed integers, so keep them stable if they are stored.
        /// </summary>
        Horizental = 3
    }
}

namespace Common.Constants
{
    /// <summary>
    /// 公共常量
    /// </summary>
    public static class Constants
    {
    }
}

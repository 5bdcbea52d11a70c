namespace Infrastucture
{
    /// <summary>
    /// 当前账户名，游客为 "guest"
    /// </summary>
    public static class UserAccount
    {
        public static string Account { get; set; } = "guest";
    }
}

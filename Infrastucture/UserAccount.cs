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

namespace Infrastucture.RuntimeExtension
{
    // FlowChartLayoutHelper 以 using static 引入，未用其成员
    public static class LocalParaHelper { }
}

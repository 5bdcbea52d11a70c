/*
 * Holds one shared instance carrying a session token and an online flag.
 */
namespace Business
{
    /// <summary>
    /// 当前登录的老师（单例）
    /// </summary>
    public class Teacher
    {
        public static Teacher Instance { get; } = new Teacher();

        public string token { get; set; }
        public bool isOnline { get; set; }
    }
}

/*
 * Represents the signed-in user as one shared instance. Its properties, except the
 * JsonIgnore-marked temporary ones, are saved to and restored from the machine settings by
 * ConfigHelper. Logging out clears only session state.
 */
using Business.JsonData;
using Newtonsoft.Json;

namespace Business
{
    /// <summary>
    /// 当前登录用户（单例）；ServerHelp 从这里读取账号、密码和 token，ConfigHelper.UpdateUserLog 保存它
    /// </summary>
    public class User
    {
        /// <summary>
        /// 共享（公共）账号
        /// </summary>
        public const string ShareEmail = "share@mindnet.example";
        public const string SharePassWord = "share123456";

        /// <summary>
        /// GetUserLog fills this same object, so code already holding Instance sees the restored
        /// values without fetching it again.
        /// </summary>
        public static User Instance { get; } = new User();

        public string Email { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string token { get; set; }
        public bool isOnline { get; set; }
        /// <summary>
        /// 切换到共享账号前的个人账号，用于切回
        /// </summary>
        public string LastEmail { get; set; }
        public string LastPassword { get; set; }
        /// <summary>
        /// 上次登录时的程序版本（如 3.2.1 记为 321）
        /// </summary>
        public int LastLogVersion { get; set; }
        public SchoolInfoModel schoolInfo { get; set; }
        /// <summary>
        /// 注册、找回密码时的临时 token，不保存
        /// </summary>
        [JsonIgnore]
        public string tempToken { get; set; }
        /// <summary>
        /// 修改密码时的旧密码，不保存
        /// </summary>
        [JsonIgnore]
        public string oldPassword { get; set; }

        /// <summary>
        /// 只清除本地会话，保留邮箱和密码以便再次登录
        /// </summary>
        public void LogOut()
        {
            // Email and Password stay, as do LastEmail, LastPassword and LastLogVersion; only
            // these three session fields are reset.
            token = null;
            isOnline = false;
            schoolInfo = null;
        }
    }
}

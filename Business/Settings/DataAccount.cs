using Infrastucture;

namespace Business
{
    /// <summary>
    /// 当前账户的数据目录归属
    /// </summary>
    public static class DataAccount
    {
        /// <summary>
        /// 按 User.Instance 更新 UserAccount.Account：没有邮箱时为 "guest"，否则为邮箱（退出登录后仍是该账户）
        /// </summary>
        public static void UpdateAccount()
        {
            string email = User.Instance.Email;
            UserAccount.Account = string.IsNullOrEmpty(email) ? DAL.DataBase.GuestAccount : email;
        }
    }
}

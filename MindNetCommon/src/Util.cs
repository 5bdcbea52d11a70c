/*
 * Helpers for the saved user record and local files. UserLog restores a user, tries a token login
 * and writes the online state back. GuestFileCopyTo copies guest files into an account folder.
 */
using System;
using System.IO;
using Business;
using Common;
using Infrastucture;

namespace MindNetCommon
{
    /// <summary>
    /// 用户日志与本地文件的公共方法
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// 把上次保存的用户日志读入 User.Instance 并返回它；没有日志时返回 null
        /// </summary>
        public static User GetUserInfo()
        {
            return ConfigHelper.GetUserLog();
        }

        /// <summary>
        /// 内存中没有用户时读取用户日志（已登录或正在注册、改密码的用户保持不变），用 token 自动登录，并保存登录状态
        /// </summary>
        public static void UserLog()
        {
            // A non-empty Email means a user is already in memory and is used as is. Otherwise the
            // saved log is read, and a null result ends the method with no changes.
            User user = string.IsNullOrEmpty(User.Instance.Email) ? GetUserInfo() : User.Instance;
            if (user == null)
            {
                return;
            }
            string state = "";
            if (!string.IsNullOrEmpty(user.token))
            {
                ServerSessionUtil.UserTokenLogin(ref state);
            }
            // The user is online only when the token login set state to "200". With no token,
            // state stays empty and the user is marked offline.
            user.isOnline = state == "200";
            ConfigHelper.UpdateUserLog();
        }

        /// <summary>
        /// 把游客（根目录下）的文件复制到账户目录
        /// </summary>
        public static bool GuestFileCopyTo(string newPath)
        {
            try
            {
                Directory.CreateDirectory(newPath);
                // Copies only top-level files and overwrites existing ones. Any failure is logged
                // and returns false, possibly after some files were already copied.
                foreach (string file in Directory.GetFiles(Utils.GetRootFolder()))
                {
                    File.Copy(file, Path.Combine(newPath, Path.GetFileName(file)), true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("迁移游客数据时出错！", ex);
                return false;
            }
        }

        /// <summary>
        /// 图片节点预览图的本地路径
        /// </summary>
        public static string CreateImageResPath(string identifier)
        {
            return ImageUtil.CreateImageResPath(identifier);
        }
    }
}

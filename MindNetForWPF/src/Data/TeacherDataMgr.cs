/*
 * Gives shared access to one TeacherData instance, created on the first request, and to one
 * teacher file-tree manager that callers register and read back later.
 */
using MindNetCommon;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 教师端数据数据管理器
    /// </summary>
    public class TeacherDataMgr
    {
        //教师端单例
        private static TeacherData teacherData = null;
        public static TeacherData DefaultTeacherData()
        {
            if (teacherData == null)
            {
                teacherData = new TeacherData();
            }
            return teacherData;
        }

        //教师端文件树管理器
        private static TeacherFileTreeNodeMgr fileTreeNodeMgr = null;
        public static TeacherFileTreeNodeMgr MainFileTreeMgr
        {
            set
            {
                // Null assignments are ignored, so a registered manager can be replaced but never
                // cleared.
                if (value != null)
                {
                    fileTreeNodeMgr = value;
                }
            }
            get
            {
                return fileTreeNodeMgr;
            }
        }
    }
}

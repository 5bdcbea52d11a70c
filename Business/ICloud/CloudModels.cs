/*
 * Data shapes exchanged with the cloud API. ServerHelp fills the reply types from whole JSON
 * replies through Newtonsoft, so the lower-case property names must match the JSON keys.
 * UploadDataInfo is not sent as it stands: its Server lists and weights are copied into the upload
 * body.
 */
using System.Collections.Generic;
using Business.BusinessModel;
using Business.JsonData;
using Business.Enum;

namespace Business.ICloud
{
    /// <summary>
    /// 云端文件列表：项目与文件（不含节点），weights 为数据版本
    /// </summary>
    public class CloudDataInfo
    {
        /// <summary>
        /// Filled from the RequestDataInfoList reply. The tworkspaces and tfiles names follow the
        /// JSON keys.
        /// </summary>
        public List<ServerSpaceModel> tworkspaces { get; set; }
        public List<ServerMapModel> tfiles { get; set; }
        public string weights { get; set; }
    }

    /// <summary>
    /// 一次上传的数据：本地模型转换为云端数据后上传
    /// </summary>
    public class UploadDataInfo
    {
        /// <summary>
        /// The local model lists are not sent. Only the Server lists and weights go into the
        /// UploadFileData body.
        /// </summary>
        public List<WorkSpaceModel> WorkspaceModels { get; set; } = new List<WorkSpaceModel>();
        public List<MapModel> MapModels { get; set; } = new List<MapModel>();
        public List<NodeModel> NodeModels { get; set; } = new List<NodeModel>();
        public List<ServerSpaceModel> ServerSpaceModels { get; set; } = new List<ServerSpaceModel>();
        public List<ServerMapModel> ServerMapModels { get; set; } = new List<ServerMapModel>();
        public List<ServerNodeModel> ServerNodeModels { get; set; } = new List<ServerNodeModel>();
        /// <summary>
        /// Sent unchanged as the weights field of the upload.
        /// </summary>
        public string weights { get; set; }
    }

    /// <summary>
    /// 云端回收站中的一项：type 1 为项目，2 为文件
    /// </summary>
    public class CloudRecycleItem
    {
        public int type { get; set; }
        public string identifier { get; set; }
        public string recycleTime { get; set; }
        /// <summary>
        /// A project item carries its workspace, and its files arrive in tfiles.
        /// </summary>
        public ServerSpaceModel tworkspace { get; set; }
        public List<ServerMapModel> tfiles { get; set; }
    }

    /// <summary>
    /// 项目的删除记录
    /// </summary>
    public class WorkspaceDelRecord
    {
        public string identifier { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Newtonsoft maps this from the JSON value onto the DelType enum.
        /// </summary>
        public DelType delType { get; set; }
        public string uploadTime { get; set; }
    }

    /// <summary>
    /// 项目删除记录列表
    /// </summary>
    public class WorkspaceDelInfo
    {
        public List<WorkspaceDelRecord> data { get; set; }
    }

    /// <summary>
    /// 节点图片的云端地址
    /// </summary>
    public class CloudImageURI
    {
        public string identifier { get; set; }
        public string imageUrl { get; set; }
    }

    /// <summary>
    /// 云端备份记录列表
    /// </summary>
    public class CloudBackupInfo
    {
        public string state { get; set; }
        /// <summary>
        /// Null when the reply has no userDataBackups key.
        /// </summary>
        public List<CloudBackup> userDataBackups { get; set; }
    }

    /// <summary>
    /// 一次云端备份，列表中显示备份时间
    /// </summary>
    public class CloudBackup
    {
        public string lineId { get; set; }
        public string backupTime { get; set; }

        /// <summary>
        /// Returns backupTime, so a list control bound to these items shows the backup time.
        /// </summary>
        public override string ToString()
        {
            return backupTime;
        }
    }

    /// <summary>
    /// 备份中的项目与文件
    /// </summary>
    public class CloudBackupProjectInfo
    {
        public string state { get; set; }
        public List<ServerSpaceModel> tworkspaces { get; set; }
        public List<ServerMapModel> tfiles { get; set; }
    }

    /// <summary>
    /// 备份中一个文件的节点
    /// </summary>
    public class CloudBackupFileInfo
    {
        public string state { get; set; }
        /// <summary>
        /// The nodes of one file in a backup, taken from the tnodes key.
        /// </summary>
        public List<ServerNodeModel> tnodes { get; set; }
    }

    /// <summary>
    /// 从备份恢复：备份编号与要恢复的项目
    /// </summary>
    public class CloudDataRestoreInfo
    {
        public string lineId { get; set; }
        /// <summary>
        /// Starts empty, so a restore with no projects chosen sends [] rather than null.
        /// </summary>
        public List<string> identifiers { get; set; } = new List<string>();
    }
}

/*
 * Plain data classes for the cloud project list, download requests, image upload and copy results,
 * school details and version updates. They only hold values, and their constructors just copy
 * arguments into properties.
 */
using System.Collections.Generic;

namespace Business.JsonData
{
    /// <summary>
    /// 云端项目列表中的一项
    /// </summary>
    public class Project
    {
        public string identifier { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// 请求下载的文件
    /// </summary>
    public class FileList
    {
        public string name { get; set; }
        public string identifier { get; set; }

        /// <summary>
        /// This is the only constructor, so a request entry cannot be built without passing both a
        /// name and an identifier.
        /// </summary>
        public FileList(string name, string identifier)
        {
            this.name = name;
            this.identifier = identifier;
        }
    }

    /// <summary>
    /// 上传的图片：带文件上传，或按已有的云端地址复制
    /// </summary>
    public class ImageRecord
    {
        public string identifier { get; set; }
        public string imagePath { get; set; }
        public string imageSize { get; set; }
        public int imgRotateAngle { get; set; }
        public int imgStorageSize { get; set; }
        public string srcImageUrl { get; set; }

        /// <summary>
        /// Leaves every property at its default (null for strings, 0 for ints), so the object can
        /// be created empty and filled one property at a time.
        /// </summary>
        public ImageRecord()
        {
        }

        /// <summary>
        /// For an image sent as a file: path, size text, rotation and storage size are set, while
        /// srcImageUrl stays null.
        /// </summary>
        public ImageRecord(string identifier, string imagePath, string imageSize, int imgRotateAngle, int imgStorageSize)
        {
            this.identifier = identifier;
            this.imagePath = imagePath;
            this.imageSize = imageSize;
            this.imgRotateAngle = imgRotateAngle;
            this.imgStorageSize = imgStorageSize;
        }

        /// <summary>
        /// For copying an image that already has a cloud address: imagePath and imageSize stay null
        /// and imgStorageSize stays 0.
        /// </summary>
        public ImageRecord(string identifier, string srcImageUrl, int imgRotateAngle)
        {
            this.identifier = identifier;
            this.srcImageUrl = srcImageUrl;
            this.imgRotateAngle = imgRotateAngle;
        }
    }

    /// <summary>
    /// 上传图片的结果：文件名 → 云端地址
    /// </summary>
    public class ImageUploadResult
    {
        public string state { get; set; }
        public string token { get; set; }
        /// <summary>
        /// Keyed by uploaded file name; each value is the cloud address that file ended up at.
        /// </summary>
        public Dictionary<string, string> imageNameMap { get; set; }
    }

    /// <summary>
    /// 云端复制图片的结果：节点编号 → 图片
    /// </summary>
    public class ImageCloneResult
    {
        public string state { get; set; }
        public string token { get; set; }
        /// <summary>
        /// Keyed by node identifier; each value is the image record produced for that node.
        /// </summary>
        public Dictionary<string, ImageRecord> imageMap { get; set; }
    }

    /// <summary>
    /// 上传到知识库的结果
    /// </summary>
    public class KnowledgeUploadResultModel
    {
        public string identifier { get; set; }
        public string state { get; set; }
    }

    /// <summary>
    /// 账号的学校信息
    /// </summary>
    public class SchoolInfoModel
    {
        public string name { get; set; }
        public string email { get; set; }
        public string school { get; set; }
        public string classes { get; set; }
        public string entranceYear { get; set; }
        /// <summary>
        /// 身份：学生、教师等
        /// </summary>
        public int identity { get; set; }
    }

    /// <summary>
    /// 教师的学校及各班学生
    /// </summary>
    public class SchoolInfo
    {
        public string schoolName { get; set; }
        /// <summary>
        /// One ClassInfo per class, each holding only that class's student list, with no class name
        /// of its own.
        /// </summary>
        public List<ClassInfo> classInfo { get; set; }
    }

    public class ClassInfo
    {
        public List<ClassStudent> students { get; set; }
    }

    public class ClassStudent
    {
        public string userId { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// 服务端的版本信息
    /// </summary>
    public class VersionInfo
    {
        public string version { get; set; }
        public string content { get; set; }
        public bool forceUpdate { get; set; }
        public string downloadUrl { get; set; }
    }

    /// <summary>
    /// 更新窗口显示的更新内容
    /// </summary>
    public class UpdateContent
    {
        public string version_code { get; set; }
        public string download_url { get; set; }
        public List<string> update_logs { get; set; }
        public int update_policy { get; set; }
        public string filePath { get; set; }
    }
}

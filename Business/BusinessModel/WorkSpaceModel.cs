/*
 * Project data object: the stored row fields plus the root map held in memory. File lists are
 * computed from the root tree on each call rather than cached.
 */
using System.Collections.Generic;
using System.Linq;

namespace Business.BusinessModel
{
    /// <summary>
    /// 项目（工作空间）：根文件 rootFileModel 及其下的文件树
    /// </summary>
    public class WorkSpaceModel
    {
        public string identifier { get; set; }
        public string name { get; set; }
        public string CreateTime { get; set; }
        public string ModifyTime { get; set; }
        public string UploadTime { get; set; }
        public string rootFileIdentifier { get; set; }
        public MapModel rootFileModel { get; set; }
        /// <summary>
        /// 上次打开的文件
        /// </summary>
        public string lastOpenFileID { get; set; }

        /// <summary>
        /// 项目中的全部文件
        /// </summary>
        public List<MapModel> MapModels => GetAllMaps();

        public List<MapModel> GetAllMaps()
        {
            // Returns an empty list, not null, when no root map is attached.
            return rootFileModel == null ? new List<MapModel>() : rootFileModel.GetAllMapModel();
        }

        /// <summary>
        /// 项目中全部文件的导入图片记为未上传（见 MapModel.SaveImage）
        /// </summary>
        public void SaveImage()
        {
            // Does nothing when the project has no root map.
            rootFileModel?.SaveImage();
        }

        /// <summary>
        /// 上次打开的文件，没有记录时为第一个文件
        /// </summary>
        public MapModel GetLastShowMapModel()
        {
            // Falls back to the root's first item when lastOpenFileID is null or names no map in
            // the tree. The result is null when there is no root.
            return GetAllMaps().FirstOrDefault(m => m.Identifier == lastOpenFileID) ?? rootFileModel?.GetFirstItemMapModel();
        }
    }
}

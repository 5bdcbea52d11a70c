/*
 * Holds one sync test case as lists of local and cloud workspaces. The JSON-model constructor
 * keeps the original test models, converts them with ToModelList, and marks every root file as
 * local or cloud. The WorkSpaceModel constructor only copies the given lists and leaves the
 * originals unset. GenerateCopyData rebuilds the Copy lists from the originals with the same local
 * and cloud marking, so the working lists stay untouched. ToJson writes the working lists back in
 * the test JSON shape. In that shape a map is a TestJsonMapModel with nested child maps, and a
 * workspace holds its root map.
 */
using Business.BusinessModel;
using System.Windows;
using System.Collections.Generic;
using MindNetForWPF.Data.Sync;
using Newtonsoft.Json;

namespace MindNetForWPF.Data.SyncTest
{
    /// <summary>
    /// 测试用例数据结构
    /// </summary>
	public class SyncTestDataInfo
    {
        /// <summary>
        /// 本地数据
        /// </summary>
        public List<WorkSpaceModel> LocalWorkSpace;
        /// <summary>
        /// 云端数据
        /// </summary>
        public List<WorkSpaceModel> CloudWorkSpace;

        /// <summary>
        /// lcoalworkspace
        /// </summary>
        public List<WorkSpaceModel> LocalWorkSpaceCopy;
        /// <summary>
        /// cloudworkspace
        /// </summary>
        public List<WorkSpaceModel> CloudWorkSpaceCopy;

        /// <summary>
        /// 本地原始数据
        /// </summary>
        public List<TestJsonSpaceModel> OriginLocalWorkSpace;
        /// <summary>
        /// 云端原始数据
        /// </summary>
        public List<TestJsonSpaceModel> OriginCloudWorkSpace;


        public string Name { get; set; }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="localWorkSpace"></param>
        /// <param name="cloudWorkSpace"></param>
        public SyncTestDataInfo(List<TestJsonSpaceModel> localWorkSpace, List<TestJsonSpaceModel> cloudWorkSpace)
        {
            // The originals are kept so GenerateCopyData can build new copies later.
            OriginLocalWorkSpace = localWorkSpace;
            OriginCloudWorkSpace = cloudWorkSpace;

            //转东西
            LocalWorkSpace = new List<WorkSpaceModel>();
            // A null input list gives an empty working list rather than null.
            if (localWorkSpace != null)
            {
                LocalWorkSpace.AddRange(BusinessToTestJsonExtension.ToModelList(localWorkSpace));
                foreach (var workSpaceModel in LocalWorkSpace)
                {
                    // Marks the workspace as local; each converted workspace must have a
                    // rootFileModel, or this line throws.
                    workSpaceModel.rootFileModel.SetCloudFileInfo(false);
                }
            }
            CloudWorkSpace = new List<WorkSpaceModel>();
            if (cloudWorkSpace != null)
            {
                CloudWorkSpace.AddRange(BusinessToTestJsonExtension.ToModelList(cloudWorkSpace));
                foreach (var workSpaceModel in CloudWorkSpace)
                {
                    // true marks the workspace as cloud, the counterpart of the false used for
                    // local data.
                    workSpaceModel.rootFileModel.SetCloudFileInfo(true);
                }
            }
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="localWorkSpace"></param>
        /// <param name="cloudWorkSpace"></param>
        public SyncTestDataInfo(List<WorkSpaceModel> localWorkSpace, List<WorkSpaceModel> cloudWorkSpace)
        {
            //赋值
            LocalWorkSpace = new List<WorkSpaceModel>();
            // Adds the caller's own objects, with no conversion and no cloud marking; the Origin
            // lists are left unset here.
            if (localWorkSpace != null)
            {
                LocalWorkSpace.AddRange(localWorkSpace);
            }
            CloudWorkSpace = new List<WorkSpaceModel>();
            if (cloudWorkSpace != null)
            {
                CloudWorkSpace.AddRange(cloudWorkSpace);
            }
        }

        /// <summary>
        /// Called before every preview or sync run. The copies are rebuilt from the Origin lists
        /// each time, not from LocalWorkSpace or CloudWorkSpace.
        /// </summary>
        public void GenerateCopyData()
        {
            CloudWorkSpaceCopy = OriginCloudWorkSpace.ToModelList();
            if (CloudWorkSpaceCopy != null)
            {
                foreach (var workSpaceModel in CloudWorkSpaceCopy)
                {
                    workSpaceModel.rootFileModel.SetCloudFileInfo(true);
                }
            }
            LocalWorkSpaceCopy = OriginLocalWorkSpace.ToModelList();
            if (LocalWorkSpaceCopy != null)
            {
                foreach (var workSpaceModel in LocalWorkSpaceCopy)
                {
                    workSpaceModel.rootFileModel.SetCloudFileInfo(false);
                }
            }
        }

        /// <summary>
        /// Only LocalWorkSpace and CloudWorkSpace are written, under keys that match the field
        /// names.
        /// </summary>
        public string ToJson()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("LocalWorkSpace", LocalWorkSpace.ToTestJsonList());
            dic.Add("CloudWorkSpace", CloudWorkSpace.ToTestJsonList());
            string json = JsonConvert.SerializeObject(dic, new JsonSerializerSettings() { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            return json;
        }
    }

    /// <summary>
    /// Serialized shape of a map file; the property names are the JSON keys, times are kept as
    /// strings, and the tree nests through childFileModels.
    /// </summary>
    public class TestJsonMapModel
    {
        public string identifier { get; set; }
        public string workSpaceIdentifier { get; set; }
        public string parentIdentifier { get; set; }
        public string rootNodeIdentifier { get; set; }
        public string name { get; set; }
        public int skinIndex { get; set; }
        public bool expanded { get; set; }
        public int type { get; set; }
        public int layoutType { get; set; }
        public int lineType { get; set; }
        public List<string> childsIdentifiers { get; set; }
        public string uploadTime { get; set; }
        public string cloudHighPriorityModifyTime { get; set; }
        public bool priority { get; set; }
        public string deviceCode { get; set; }
        public string modifyTime { get; set; }
        public int modifyPriority { get; set; }
        public string conflictFileId { get; set; }

        public List<TestJsonMapModel> childFileModels { get; set; }
    } 

    /// <summary>
    /// Serialized shape of a workspace, carrying its map tree in rootFileModel.
    /// </summary>
    public class TestJsonSpaceModel
    {
        public string identifier { get; set; }
        public string rootFileIdentifier { get; set; }
        public string name { get; set; }
        public string lastOpenFileID { get; set; }
        public string uploadTime { get; set; }
        public string createTime { get; set; } 
        public string modifyTime { get; set; }
        public TestJsonMapModel rootFileModel { get; set; }
    }
}

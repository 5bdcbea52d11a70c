using System;
using System.Collections.Generic;
using System.IO;
using Business.BusinessModel;
using Business.Enum;
using Infrastucture;
using WPFMindControls.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 画布中不依赖 WPF 可视元素的部分：图片缓存记录。ImageCacheMg 第一次使用时读定根目录，
    /// 根目录与当前账号是进程级的：与 StoreTests 同组，不并行
    /// </summary>
    [Collection("Store")]
    public class CanvasTests
    {
        public CanvasTests()
        {
            // Each test gets its own config root, because xUnit builds a new instance of the class
            // for every test.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "CanvasTests" + Guid.NewGuid().ToString("N")));
            UserAccount.Account = "guest";
        }

        /// <summary>
        /// 程序读完本地库时（App.loadData、MainWindow.ReloadUserData）登记各图片节点的预览图名与原图名，退出时保存（App 的 Exit）
        /// </summary>
        [Fact]
        public void ImageNodeSourceIsRecordedAtStartAndSavedAtExit()
        {
            WorkSpaceModel workspace = DataTests.Project("cache");
            NodeModel node = workspace.rootFileModel.RootNodeModel;
            node.NodeType = MMNodeType.ImageNode;
            node.ContentImageUrl = "http://127.0.0.1/images/source.png";
            // The node needs a file at its image path, even an empty one. Only the URL's file name
            // without its extension is recorded: "…/source.png" gives "source".
            File.WriteAllBytes(Common.ImageUtil.CreateImageResPath(node.Identifier), new byte[0]);

            ImageCacheMg.GetInstance().InitImageCachesForCurrentAccount(new List<WorkSpaceModel> { workspace });
            ImageCacheMg.GetInstance().SaveAllImageCaches2Local();

            string root = Common.Utils.GetRootFolder();
            // The record maps node id to image name, so "cache-n1" maps to "source".
            Assert.Equal("{\"cache-n1\":\"source\"}", File.ReadAllText(root + "imageCaches.txt"));
            // The init info lists the accounts whose caches were set up, here the "guest" set in
            // the constructor.
            Assert.Equal("[\"guest\"]", File.ReadAllText(root + "imageCachesInitInfo.txt"));
        }
    }
}

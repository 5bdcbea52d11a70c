/*
 * Checks two canvas pieces: the image cache kept by the ImageCacheMg singleton, and the direction
 * vector a ConnectPoint gives for each side. The image test registers one image node of a
 * workspace, saves, and reads back the two files written under the root folder. It then calls the
 * private login handler through reflection, once for another account and once over a corrupt cache
 * file, and restores the shared User.Instance fields afterwards. Finally it builds a fresh
 * instance over a corrupt account list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Business;
using Business.BusinessModel;
using Business.Enum;
using Infrastucture;
using WPFMindControls.Data;
using WPFMindControls.Line;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 画布中不依赖 WPF 可视元素的部分：图片缓存记录、连接点的方向。ImageCacheMg 第一次使用时读定根目录，
    /// 根目录与当前账号是进程级的：与 StoreTests 同组，不并行
    /// </summary>
    [Collection("Store")]
    public class CanvasTests
    {
        public CanvasTests()
        {
            // Each instance gets its own config folder under the temp path, made unique by a GUID.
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
            // Creates an empty file at the node's image resource path, so the node has a local
            // image on disk when the caches are registered.
            File.WriteAllBytes(Common.ImageUtil.CreateImageResPath(node.Identifier), new byte[0]);

            ImageCacheMg.GetInstance().InitImageCachesForCurrentAccount(new List<WorkSpaceModel> { workspace });
            ImageCacheMg.GetInstance().SaveAllImageCaches2Local();

            string root = Common.Utils.GetRootFolder();
            // The node's identifier maps to the URL's file name without folder or extension:
            // .../images/source.png gives "source".
            Assert.Equal("{\"cache-n1\":\"source\"}", File.ReadAllText(root + "imageCaches.txt"));
            Assert.Equal("[\"guest\"]", File.ReadAllText(root + "imageCachesInitInfo.txt"));

            // 登录时（LoginNotify）按当前账号重读缓存：没有缓存文件的账号不带上一个账号的记录，坏文件不让登录出错，
            // 坏的账号列表文件不让取实例出错。只调 ImageCacheMg 的处理函数：发布 LoginNotify 会让上传与取地址的定时任务也跑起来
            string token = User.Instance.token;
            bool online = User.Instance.isOnline;
            var login = typeof(ImageCacheMg).GetMethod("GetUserInformation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                User.Instance.token = "token";
                User.Instance.isOnline = true;
                // An account with no cache file must not see the guest's entry for the same URL.
                UserAccount.Account = "other@school.cn";
                login.Invoke(ImageCacheMg.GetInstance(), new object[] { true });
                Assert.False(ImageCacheMg.GetInstance().ImageCacheExsit(node.ContentImageUrl));

                UserAccount.Account = "guest";
                // Truncated JSON; the handler only has to return without throwing.
                File.WriteAllText(root + "imageCaches.txt", "{");
                login.Invoke(ImageCacheMg.GetInstance(), new object[] { true });
            }
            finally
            {
                User.Instance.token = token;
                User.Instance.isOnline = online;
            }
            File.WriteAllText(root + "imageCachesInitInfo.txt", "[");
            // Passing true lets Activator run a non-public constructor, so a new instance reads
            // the broken "[" list and must not throw.
            Activator.CreateInstance(typeof(ImageCacheMg), true);
        }

        /// <summary>
        /// 连线从连接点所在的一边离开节点
        /// </summary>
        [Theory]
        [InlineData(PointInNodeType.eTop, 0, -1)]
        [InlineData(PointInNodeType.eBottom, 0, 1)]
        [InlineData(PointInNodeType.eLeft, -1, 0)]
        [InlineData(PointInNodeType.eRight, 1, 0)]
        public void ConnectionPointDirectionLeavesItsSide(PointInNodeType side, double x, double y)
        {
            // The point sits at the origin; y grows downward on screen, so the top side gives (0,
            // -1).
            Assert.Equal(new Vector(x, y), new ConnectPoint(0, 0, side).GetDirectionVector());
        }
    }
}

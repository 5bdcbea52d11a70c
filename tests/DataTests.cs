/*
 * Checks the client data classes: the formula palette and the LaTeX help are read from embedded
 * plists, images go through ImageUploader, and knowledge maps go through KnowledgeUploadMg and
 * KnowledgeUploadTool. CloudTests reuses three helpers from here. Project builds a one-map
 * workspace, UploadToCloud sends it, and SignIn logs in with CloudTests.LogIn and switches to that
 * account's local store. This class gets its own CloudFixture server, and the cloud tests check
 * their results by querying that server again or reading its data files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.ICloud;
using Infrastucture;
using MindNetCommon;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.LatexHelp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 003 的数据类：公式与 LaTeX 帮助的 plist、图片上传、知识库上传
    /// </summary>
    [Collection("Store")]
    public class DataTests : IClassFixture<CloudFixture>
    {
        /// <summary>
        /// Kept so tests can build image addresses from Server.Port and open files in
        /// Server.DataDir.
        /// </summary>
        private readonly CloudFixture fixture;

        public DataTests(CloudFixture fixture)
        {
            this.fixture = fixture;
            // Each test gets a fresh config directory, and so an empty local store, as in
            // CloudTests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "DataTests" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// 登录并切到该账号的本地库
        /// </summary>
        internal static void SignIn(string email)
        {
            // The account is set before logging in. LogIn must return "200" here, unlike in the
            // down-server test.
            UserAccount.Account = email;
            Assert.Equal("200", CloudTests.LogIn(email));
            User.Instance.isOnline = true;
        }

        /// <summary>
        /// 一个项目：根图 id-m1，根节点 id-n1
        /// </summary>
        internal static WorkSpaceModel Project(string id, string nodeText = "中心主题")
        {
            // ModifyTime is set to the current timestamp when the map is built.
            var map = new MapModel { Identifier = id + "-m1", Name = "中心", WorkSpaceIdentifier = id, RootNodeIdentifier = id + "-n1", ModifyTime = Common.Utils.GetCurrentTimeStamp() };
            var node = new NodeModel { Identifier = id + "-n1", MapIdentifier = map.Identifier, NodeString = nodeText };
            map.RootNodeModel = node;
            var workspace = new WorkSpaceModel { identifier = id, name = "项目" + id, rootFileIdentifier = map.Identifier, rootFileModel = map };
            // The map and the workspace refer to each other, so code holding either one can reach
            // the other.
            map.WorkSpaceModel = workspace;
            return workspace;
        }

        internal static void UploadToCloud(WorkSpaceModel workspace)
        {
            var info = new UploadDataInfo();
            info.WorkspaceModels.Add(workspace);
            // GetAllMaps also covers child maps that Upload adds. The nodes come from every one of
            // those maps.
            info.MapModels.AddRange(workspace.GetAllMaps());
            info.NodeModels.AddRange(workspace.GetAllMaps().SelectMany(m => m.NodeModels));
            ServerSessionUtil.UploadFileData(User.Instance, info, out DataUploadResult result);
            Assert.True(result.Success);
        }

        [Fact]
        public void FormulaPaletteComesFromTheEmbeddedPlists()
        {
            var processor = FormulaDataProcessor.GetInstance();
            Assert.Equal(@"\frac{}{}", processor.TemplateItemModels.First().Latex);
            Assert.Equal("template_fraction@2x.png", processor.TemplateItemModels.First().SourceName);
            Assert.Contains(processor.GreekItemModels, i => i.Key == "greekAlphabet_pi" && i.Latex == @"\pi");
            Assert.Equal(3, processor.MoveForInfo[@"\frac{}{}"]);

            List<FormulaGroupModel> groups = null;
            // Groups arrive through a callback. The test reads them right after the call, so it
            // relies on the callback having already run.
            processor.GetFormulaGroupList(g => groups = g);
            // Groups are compared in GroupIndex order. Group 3 holds \sin, \cos and \log, sorted
            // by ItemIndex.
            Assert.Equal(new[] { "常用模板", "常用符号", "希腊字母", "函数" }, groups.OrderBy(g => g.GroupIndex).Select(g => g.Name));
            Assert.Equal(new[] { @"\sin", @"\cos", @"\log" }, groups.Single(g => g.GroupIndex == 3).FormulaItemModels.OrderBy(i => i.ItemIndex).Select(i => i.Latex));
        }

        /// <summary>
        /// LetexHelp 是程序集内部类，经反射调用。LatexHelpGroup 的条目带 TreeViewItem 字段（WPF），Mono 下不能建出
        /// </summary>
        [Fact]
        public void LatexHelpItemsComeFromTheEmbeddedPlist()
        {
            // The type is fetched by name from the assembly that holds LetexHelpItem, and its
            // shared instance comes from ShareInstance.
            Type help = typeof(LetexHelpItem).Assembly.GetType("MindNetForWPF.LatexHelp.LetexHelp");
            object instance = help.GetMethod("ShareInstance").Invoke(null, null);
            var relations = (List<LetexHelpItem>)help.GetMethod("getItems").Invoke(instance, new object[] { 102L });
            Assert.Equal(new[] { "leq", "geq", "neq" }, relations.Select(i => i.ID));
            // getDes and getLatex each join their entries with a full-width semicolon.
            Assert.Equal(@"\leq；\leqslant", relations[0].getDes());
            Assert.Equal("≤；⩽", relations[0].getLatex());
            Assert.Equal(1.2, ((List<LetexHelpItem>)help.GetMethod("getItems").Invoke(instance, new object[] { 201L })).Single(i => i.ID == "pi").Scale);
        }

        /// <summary>
        /// 上传成功后 ImageUploader 把地址写回文件树里打开的图（经 FileSyncManager，它持有 WPF 的 TreeViewEx，Mono 下不能加载），
        /// ImageURIFetcher 也只更新这些图。这里查 ImageURIFetcher 发出的同一个请求（RequestImageURIs）得到的地址
        /// </summary>
        [Fact]
        public void QueuedImageIsUploadedAndItsUriFetched()
        {
            SignIn("s2@school.cn");
            var workspace = Project("img");
            NodeModel node = workspace.rootFileModel.RootNodeModel;
            // The root node is made an image node, uploaded with its project and saved to the
            // local store before its image is queued.
            node.NodeType = MMNodeType.ImageNode;
            UploadToCloud(workspace);
            new NodeRepository(DAL.DatabaseType.SQLite).SaveToDatabase(new List<NodeModel> { node });
            // Four bytes are written at the path CreateImageResPath gives for the node. The same
            // bytes must later download from the returned URL.
            File.WriteAllBytes(Common.ImageUtil.CreateImageResPath(node.Identifier), new byte[] { 0x89, 0x50, 0x4E, 0x47 });

            ImageUploader.GetInstance().UploadImages2Cloud(new List<NodeModel> { node });
            List<CloudImageURI> uris = null;
            // The upload runs in the background, so the URIs are polled up to 100 times, 100 ms
            // apart, until at least one appears.
            for (int i = 0; i < 100 && !(uris?.Count > 0); i++)
            {
                Thread.Sleep(100);
                HttpWebRequest request = null;
                // The result is keyed by map identifier. Only the root map's list is read.
                uris = ServerSessionUtil.RequestImageURIs(new List<MapModel> { workspace.rootFileModel }, ref request, out DataRequestResult result)[workspace.rootFileModel.Identifier];
            }
            Assert.Equal(node.Identifier, uris.Single().identifier);
            // The image URL sits under images/ followed by the signed-in account.
            Assert.StartsWith("http://127.0.0.1:" + fixture.Server.Port + "/images/s2@school.cn/", uris.Single().imageUrl);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new WebClient().DownloadData(uris.Single().imageUrl));
        }

        [Fact]
        public void KnowledgeUploadLandsInTheChosenFolder()
        {
            SignIn("t@school.cn");
            var workspace = Project("know", "函数的单调性");
            UploadToCloud(workspace);
            string state = "";
            // The first directory the knowledge library offers is used as the upload target.
            string folder = new ServerHelp().RequestKnowledgeLibDirectory(User.Instance, ref state).First();

            var done = new ManualResetEventSlim();
            List<KnowledgeUploadModel> succeeded = null;
            // The callback sets the event once the upload finishes. The test then waits at most 10
            // seconds for it.
            KnowledgeUploadMg.GetInstance().UploadMapModels2CloudKnowledgeLib(folder, "函数.mmap", new List<MapModel> { workspace.rootFileModel }, (success, models) =>
            {
                succeeded = models;
                done.Set();
            });
            Assert.True(done.Wait(10000));
            Assert.Single(succeeded);
            // The upload is checked in the server's knowledge.json, looking up the entry for the
            // root map.
            var upload = JObject.Parse(File.ReadAllText(Path.Combine(fixture.Server.DataDir, "knowledge.json")))["uploads"]
                .Single(u => (string)u["identifier"] == "know-m1");
            Assert.Equal(folder, (string)upload["directory"]);
            Assert.Equal("函数的单调性", (string)upload["tnodes"][0]["nodeString"]);

            // 本地记录里目录为空的地图，再次标记时记下新目录
            var tool = KnowledgeUploadTool.ShareTool();
            // The mark is cleared first. The map is then recorded with an empty directory and
            // marked again with the folder, which must replace the empty one.
            tool.CancelKnowledgeMarkForMapIDs(new List<string> { "know-m1" });
            tool.AddknowledgeMapID2Local(new Dictionary<string, string> { { "know-m1", "" } });
            tool.AddknowledgeMapID2Local(new Dictionary<string, string> { { "know-m1", folder } });
            Assert.Equal(folder, tool.GetKnowledgeMapIDList()["know-m1"]);
        }
    }
}

/*
 * Runs the SQLite repositories against a fresh data root for each test: creating a project, saving
 * and reloading a node tree with styles and formulas, creating a flow chart, and rolling back a
 * failed transaction. InitData and CreateProject wrap the asynchronous load and the transactional
 * project creation that the tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.Model;
using DAL;
using FormulaCommons;
using Infrastucture;
using Xunit;
using Range = FormulaCommons.Range;

namespace Tests
{
    /// <summary>
    /// 本地库：每个测试的数据根目录（%APPDATA%，Mono 下为 XDG_CONFIG_HOME）是新的临时目录。
    /// 环境变量与当前账号是进程级的，所以这组测试不与其他测试并行
    /// </summary>
    [CollectionDefinition("Store", DisableParallelization = true)]
    public class StoreCollection
    {
    }

    [Collection("Store")]
    public class StoreTests
    {
        public StoreTests()
        {
            // The root is a new subfolder of a shared StoreTests temp folder. The account is reset
            // to guest so each test starts on guest whatever an earlier test set.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "StoreTests", Guid.NewGuid().ToString("N")));
            UserAccount.Account = "guest";
        }

        private static List<WorkSpaceModel> InitData()
        {
            List<WorkSpaceModel> result = null;
            var done = new ManualResetEventSlim();
            // The load reports through a callback. The event lets the test block until it fires,
            // and the assert fails the test if that takes more than 10 seconds.
            DataInstanceManager.GetInstance().InitDataFromDataBase(list => { result = list; done.Set(); });
            Assert.True(done.Wait(10000));
            return result;
        }

        private static WorkSpaceModel CreateProject()
        {
            WorkSpaceModel created = null;
            // The workspace is created inside a data transaction, and the captured local carries
            // the result out of the lambda.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                created = new WorkSpaceRepository(DatabaseType.SQLite).CreateWorkSpaceModel(2, PageLayoutType.Horizontal, MMLineType.LT_Curve);
            }, null, false);
            return created;
        }

        [Fact]
        public void NodesWithStylesFormulasAndChildrenComeBackEqual()
        {
            MapModel map = CreateProject().rootFileModel;
            NodeModel root = map.RootNodeModel;
            var nodeRepository = new NodeRepository(DatabaseType.SQLite);
            var child = new NodeModel { NodeString = "x²", FontName = "楷体", TextColor = "#FF0000FF", BorderType = MMBorderType.Circle, RelativeLocation = new Point(3, 4) };
            child.FormulaModels.Add(new FormulaModel { formulaLatex = "x^2", formulaLocation = 1 });
            // Content width is stored per layout name, and the reload assert expects 120 back
            // under the same key.
            child.customContentWidth["Horizontal"] = 120;
            // 节点保存时（MindNormalNode.SaveData）编辑器的文字属性、颜色、标线和链接经 Convertor 转成模型
            child.TextAttributeModels.Add(Convertor.ConvertTextAttributeInfoToTextAttributeModel(new TextAttributeInfo { Range = new Range(0, 2), FName = "宋体", FSize = 18, FStyle = CustomFontStyle.BlodItalic }));
            child.FgColorModels.Add(Convertor.ConvertFgColorInfoToFgColorModel(new FgColorInfo { Range = new Range(1, 1), FColor = "#FFFF0000" }));
            child.BgColorModels.Add(Convertor.ConvertBgColorInfoToBgColorModel(new BgColorInfo { Range = new Range(0, 1), BColor = "#FF00FF00" }));
            child.MarkLineModels.Add(Convertor.ConvertMarkLineInfoToMarkLineModel(new MarkLineInfo { Range = new Range(0, 2), UnderLineExist = true }));
            child.LinkModels.Add(Convertor.ConvertLinkInfoToLinkModel(new LinkInfo { LinkRange = new Range(1, 1), LinkUri = "https://example.org" }));
            // With these NodeIndex values the assertions expect child first and b second among the
            // root's children, and child as the root's only right-side node.
            nodeRepository.AddSubModel(child, new NodeIndex(-1, 0, 0), root);
            nodeRepository.AddSubModel(new NodeModel { NodeString = "b" }, new NodeIndex(0, -1, 1), root);
            // All node models gathered from the map are saved in one call.
            nodeRepository.SaveToDatabase(map.GetNodeModels().ToList());

            // The map is read back fresh and its node tree is filled by GetNodeModelsByMap, so the
            // asserts check stored data rather than the objects built above.
            MapModel loadedMap = new MapRepository(DatabaseType.SQLite).GetModel(map.Identifier);
            nodeRepository.GetNodeModelsByMap(loadedMap);
            NodeModel loadedChild = loadedMap.RootNodeModel.SubNodeModels[0];
            Assert.Equal(new[] { "x²", "b" }, loadedMap.RootNodeModel.SubNodeModels.Select(n => n.NodeString));
            Assert.Same(loadedChild, loadedMap.RootNodeModel.RightNodeModels.Single());
            Assert.Same(loadedMap.RootNodeModel, loadedChild.ParentNodeModel);
            Assert.Equal(new object[] { "楷体", "#FF0000FF", MMBorderType.Circle, new Point(3, 4), 120 },
                new object[] { loadedChild.FontName, loadedChild.TextColor, loadedChild.BorderType, loadedChild.RelativeLocation, loadedChild.customContentWidth["Horizontal"] });
            Assert.Equal("x^2", loadedChild.FormulaModels.Single().formulaLatex);
            // 节点读出时（MindNormalNode.loadContent）模型再转回编辑器的属性
            TextAttributeInfo attribute = Convertor.ConvertTextAttributeModelToTextAttributeInfo(loadedChild.TextAttributeModels.Single());
            FgColorInfo fg = Convertor.ConvertFgColorModelToFgColorInfo(loadedChild.FgColorModels.Single());
            BgColorInfo bg = Convertor.ConvertBgColorModelToBgColorInfo(loadedChild.BgColorModels.Single());
            MarkLineInfo mark = Convertor.ConvertMarkLineModelToMarkLineInfo(loadedChild.MarkLineModels.Single());
            LinkInfo link = Convertor.ConvertLinkModelToLinkInfo(loadedChild.LinkModels.Single());
            // Range prints as a half-open interval from start to start plus length: Range(1, 1)
            // gives [1,2) and Range(0, 2) gives [0,2). StrikeThroughExist was never set and comes
            // back False.
            Assert.Equal(new[] { "[0,2) 宋体 18 BlodItalic", "[1,2) #FFFF0000", "[0,1) #FF00FF00", "[0,2) True False", "[1,2) https://example.org" },
                new[] { attribute.Range + " " + attribute.FName + " " + attribute.FSize + " " + attribute.FStyle, fg.Range + " " + fg.FColor, bg.Range + " " + bg.BColor,
                    mark.Range + " " + mark.UnderLineExist + " " + mark.StrikeThroughExist, link.LinkRange + " " + link.LinkUri });
        }

        [Fact]
        public void NewFlowChartIsFreeLayoutWithRootText()
        {
            // The call asks for a vertical layout, yet the test expects the flow chart to come
            // back as free layout with non-empty root text.
            MapModel chart = new MapRepository(DatabaseType.SQLite).CreateNewMapModel(0, PageLayoutType.Vertical, MMLineType.LT_Direct, MMMapType.File, false, MMItemType.FlowChart);
            Assert.True(chart.isFreelayout);
            Assert.False(string.IsNullOrEmpty(chart.RootNodeModel.NodeString));
        }

        [Fact]
        public void FailedTransactionLeavesStoreAsItWas()
        {
            // Exactly one project exists before the failing transaction.
            CreateProject();
            bool? success = null;
            // The thrown exception does not escape the call: the callback receives false and the
            // test goes on to the asserts.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                new WorkSpaceRepository(DatabaseType.SQLite).CreateWorkSpaceModel(0, PageLayoutType.Vertical, MMLineType.Default);
                throw new InvalidOperationException();
            }, ok => success = ok);

            Assert.False(success);
            // Only the first project is loaded, so the workspace created before the throw was
            // rolled back.
            Assert.Single(InitData());
        }
    }
}

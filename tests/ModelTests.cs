/*
 * Exercises the in-memory map model without a store: a full round trip through the export entity
 * and JSON, an undo transaction, and label conversion with its rollback. Trees are built with the
 * Node helper, which wires each child into its parent both by identifier and by object reference.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.Export;
using Business.Model;
using Newtonsoft.Json;
using Xunit;

public class ModelTests
{
    /// <summary>
    /// Links parent and child both ways; a null parent gives a detached root.
    /// </summary>
    private static NodeModel Node(string id, MMNodeType type, string text, NodeModel parent = null)
    {
        var node = new NodeModel { Identifier = id, NodeType = type, NodeString = text, ParentNodeModel = parent, ParentIdentifier = parent?.Identifier };
        parent?.SubNodeIdentifiers.Add(id);
        parent?.SubNodeModels.Add(node);
        return node;
    }

    [Fact]
    public void MapSurvivesMindnetExportJsonAndImport()
    {
        var map = new MapModel { Identifier = "m1", Name = "计划", LayoutType = PageLayoutType.Classical, ItemType = MMItemType.MindMap, ChildsIdentifiers = { "m2" } };
        // m2 is listed in the parent's ChildsIdentifiers and added to ChildFileModels, and topic t
        // points to it through ContentMapIdentifiers. The import has to resolve that identifier
        // back to the same child map object.
        var sub = new MapModel { Identifier = "m2", Name = "子图", ParentIdentifier = "m1", ParentFileModel = map, RootNodeIdentifier = "s" };
        map.ChildFileModels.Add(sub);
        sub.RootNodeModel = Node("s", MMNodeType.Root, "子图");
        var root = Node("r", MMNodeType.Root, "中心");
        map.RootNodeModel = root;
        map.RootNodeIdentifier = "r";
        var topic = Node("t", MMNodeType.Head1, "x²", root);
        topic.BorderType = MMBorderType.Diamend;
        topic.TextColor = "#FF112233";
        topic.RelativeLocation = new Point(12.5, -4);
        topic.FormulaModels.Add(new FormulaModel { formulaLatex = "x^2", formulaLocation = 1 });
        topic.TextAttributeModels.Add(new TextAttributeModel { Range = new Range(0, 1), FName = "宋体", FSize = 14 });
        topic.ContentMapIdentifiers.Add("m2");
        Node("i", MMNodeType.ImageNode, "", topic).ImageSize = new KeyValuePair<int, int>(120, 80);
        // The assertions below expect only the last offset entry, 40, to come back in
        // LineOffset.offset, with fPos returned as LineOffset.fPos.
        var line = new FlowChartLineModel { eID = "i", fPos = (int)PointInNodeType.eRight, ePoint = new Point(3, 4), offSet = new List<int> { 3, 1, 40 } };
        root.ReplaceLineData(line);

        // The export entity is serialized rather than the model, and the model is rebuilt only
        // from the JSON.
        string json = JsonConvert.SerializeObject(map.ToExportEntity());
        MapModel back = JsonConvert.DeserializeObject<MMMapExportModel>(json).ToModel();

        Assert.Equal("计划", back.Name);
        Assert.Equal(PageLayoutType.Classical, back.LayoutType);
        // Expected node order after import: the root, then the topic, then its image child.
        Assert.Equal(new[] { "r", "t", "i" }, back.NodeModels.Select(n => n.Identifier));
        Assert.Same(back.ChildFileModels.Single(), back.RootNodeModel.SubNodeModels[0].ContentMapModels.Single());
        Assert.Equal("子图", back.ChildFileModels[0].RootNodeModel.NodeString);
        var t = back.RootNodeModel.SubNodeModels[0];
        Assert.Same(back.RootNodeModel, t.ParentNodeModel);
        Assert.Equal(MMBorderType.Diamend, t.BorderType);
        Assert.Equal("#FF112233", t.TextColor);
        Assert.Equal(new Point(12.5, -4), t.RelativeLocation);
        Assert.Equal("x^2", t.FormulaModels.Single().formulaLatex);
        Assert.Equal("宋体", t.TextAttributeModels.Single().FName);
        Assert.Equal(120, t.SubNodeModels.Single().ImageSize.Key);
        // The line is looked up by the ID computed on the original object, so that ID must survive
        // the round trip.
        var backLine = back.RootNodeModel.GetLineData(line.getID());
        Assert.Equal(new Point(3, 4), backLine.ePoint);
        Assert.Equal(PointInNodeType.eRight, backLine.LineOffset.fPos);
        Assert.Equal(new[] { 40 }, backLine.LineOffset.offset);
    }

    [Fact]
    public void UndoTransactionRevertsAndRedoesAllSteps()
    {
        var undo = new MMUndoManager();
        var log = new List<int>();
        undo.RunActionInUndoTransaction(() =>
        {
            undo.RunAndRegisterUndoAction(() => log.Add(1), () => log.Remove(1));
            undo.RunAndRegisterUndoAction(() => log.Add(2), () => log.Remove(2));
        });
        // A single Undo reverts both registered steps because they ran inside one transaction.
        undo.Undo();
        Assert.Empty(log);
        Assert.True(undo.CanRedo());
        undo.Redo();
        Assert.Equal(new[] { 1, 2 }, log);
    }

    [Fact]
    public void LabelConversionIsRolledBack()
    {
        var root = Node("r", MMNodeType.Root, "");
        var label = Node("l", MMNodeType.Label, "注", Node("t", MMNodeType.Head1, "", root));

        // The label sits two levels below the root, so the conversion must search the whole
        // subtree. It returns the converted nodes, here exactly one.
        Assert.Same(label, root.ConvertAllLabelToNormalNode().Single());
        Assert.Equal(MMNodeType.Normal, label.NodeType);
        root.RollBackLabelToNormalNodeConvert();
        Assert.Equal(MMNodeType.Label, label.NodeType);
    }
}

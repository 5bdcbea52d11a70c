using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using FormulaCommons;
using Newtonsoft.Json;
using Xunit;
using Range = FormulaCommons.Range;

public class EditorTests
{
    [Fact]
    public void RangeIsHalfOpen()
    {
        var range = Range.NewRange(2, 5);
        Assert.Equal(2, range.Start);
        Assert.Equal(3, range.Length);
        Assert.Equal(5, range.End);
        Assert.True(range.ContainLocation(2));
        Assert.True(range.ContainLocation(4));
        Assert.False(range.ContainLocation(5));
        Assert.False(new Range(5, 0).ContainLocation(5));

        // "With End 12 and range.End 8, it becomes Range(8, 4)."
        var tail = new Range(8, 12 - 8);
        Assert.Equal(12, tail.End);

        Assert.True(new Range(0, 10).ContainRange(new Range(2, 8)));
        Assert.False(new Range(0, 10).ContainRange(new Range(2, 9)));

        var intersect = new Range(0, 4).IntersectRangeWithRange(new Range(2, 6));
        Assert.Equal(2, intersect.Start);
        Assert.Equal(2, intersect.Length);
        Assert.Equal(0, new Range(0, 4).IntersectRangeWithRange(new Range(4, 8)).Length);
    }

    [Fact]
    public void NodeTextStylesAndLinksSurviveTheBusinessModels()
    {
        var attribute = new TextAttributeInfo { Range = new Range(0, 4), FName = "宋体", FSize = 18, FStyle = CustomFontStyle.BlodItalic };
        var fgColor = new FgColorInfo { Range = new Range(1, 2), FColor = "#FFFF0000" };
        var bgColor = new BgColorInfo { Range = new Range(4, 3), BColor = "#FF00FF00" };
        var markLine = new MarkLineInfo { Range = new Range(2, 5), UnderLineExist = true };
        var link = new LinkInfo { LinkRange = new Range(6, 2), LinkUri = "https://example.org", Lost = true };

        var node = new NodeModel();
        node.TextAttributeModels.Add(Convertor.ConvertTextAttributeInfoToTextAttributeModel(attribute));
        node.FgColorModels.Add(Convertor.ConvertFgColorInfoToFgColorModel(fgColor));
        node.BgColorModels.Add(Convertor.ConvertBgColorInfoToBgColorModel(bgColor));
        node.MarkLineModels.Add(Convertor.ConvertMarkLineInfoToMarkLineModel(markLine));
        node.LinkModels.Add(Convertor.ConvertLinkInfoToLinkModel(link));
        Assert.Equal(3, node.TextAttributeModels[0].FStyle);
        Assert.Equal(6, node.LinkModels[0].LinkRange.Location);

        string json = JsonConvert.SerializeObject(new { node.TextAttributeModels, node.FgColorModels, node.BgColorModels, node.MarkLineModels, node.LinkModels });
        var stored = JsonConvert.DeserializeAnonymousType(json, new { TextAttributeModels = new List<TextAttributeModel>(), FgColorModels = new List<FgColorModel>(),
            BgColorModels = new List<BgColorModel>(), MarkLineModels = new List<MarkLineModel>(), LinkModels = new List<LinkModel>() });

        var attributeBack = Convertor.ConvertTextAttributeModelToTextAttributeInfo(stored.TextAttributeModels.Single());
        Assert.Equal(new object[] { 0, 4, "宋体", 18.0, CustomFontStyle.BlodItalic },
            new object[] { attributeBack.Range.Start, attributeBack.Range.Length, attributeBack.FName, attributeBack.FSize, attributeBack.FStyle });
        var fgBack = Convertor.ConvertFgColorModelToFgColorInfo(stored.FgColorModels.Single());
        Assert.Equal("[1,3) #FFFF0000", fgBack.Range + " " + fgBack.FColor);
        var bgBack = Convertor.ConvertBgColorModelToBgColorInfo(stored.BgColorModels.Single());
        Assert.Equal("[4,7) #FF00FF00", bgBack.Range + " " + bgBack.BColor);
        var markBack = Convertor.ConvertMarkLineModelToMarkLineInfo(stored.MarkLineModels.Single());
        Assert.Equal("[2,7) True False", markBack.Range + " " + markBack.UnderLineExist + " " + markBack.StrikeThroughExist);
        var linkBack = Convertor.ConvertLinkModelToLinkInfo(stored.LinkModels.Single());
        Assert.Equal("[6,8) https://example.org", linkBack.LinkRange + " " + linkBack.LinkUri);
        Assert.False(linkBack.Lost);
    }

    [Fact]
    public void SettingsPageEditsReachTheEditorOnce()
    {
        var manager = CustomAttributeManager.ShareInstance();
        var sent = new List<AttributeChangeType>();
        var page = new CustomAttribute();
        manager.CustomAttribute = page;
        manager.AttributeChanged = (a, t) => sent.Add(t);
        try
        {
            // 选中了别的节点：页面把新属性复制到自己手里的那份，不发送
            manager.CustomAttribute = new CustomAttribute { FontSize = 12 };
            page.UpdateData(manager.CustomAttribute);
            Assert.Empty(sent);
            page.ForegroundColor = "#FFFF0000";
            CustomAttribute.SelectedBackground = "#FF00FF00";
            manager.SendBackgroundColor();
            Assert.Equal(new List<AttributeChangeType> { AttributeChangeType.TextForeground, AttributeChangeType.TextBackground }, sent);
        }
        finally
        {
            manager.AttributeChanged = null;
        }
    }
}

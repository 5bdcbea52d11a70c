using Business.BusinessModel.Model;

namespace FormulaCommons
{
    /// <summary>
    /// 编辑器的文本属性与节点保存的数据模型之间的转换；范围在两边都是 (起点, 长度)
    /// </summary>
    public static class Convertor
    {
        private static Business.Model.Range ConvertRangeToModel(Range range)
        {
            return range == null ? null : new Business.Model.Range(range.Start, range.Length);
        }

        private static Range ConvertModelToRange(Business.Model.Range range)
        {
            return range == null ? new Range() : new Range(range.Location, range.Length);
        }

        public static TextAttributeModel ConvertTextAttributeInfoToTextAttributeModel(TextAttributeInfo info)
        {
            return new TextAttributeModel
            {
                Range = ConvertRangeToModel(info.Range),
                FName = info.FName,
                FSize = info.FSize,
                FStyle = (int)info.FStyle
            };
        }

        public static TextAttributeInfo ConvertTextAttributeModelToTextAttributeInfo(TextAttributeModel model)
        {
            return new TextAttributeInfo
            {
                Range = ConvertModelToRange(model.Range),
                FName = model.FName,
                FSize = model.FSize,
                FStyle = (CustomFontStyle)model.FStyle
            };
        }

        public static FgColorModel ConvertFgColorInfoToFgColorModel(FgColorInfo info)
        {
            return new FgColorModel { Range = ConvertRangeToModel(info.Range), FColor = info.FColor };
        }

        public static FgColorInfo ConvertFgColorModelToFgColorInfo(FgColorModel model)
        {
            return new FgColorInfo { Range = ConvertModelToRange(model.Range), FColor = model.FColor };
        }

        public static BgColorModel ConvertBgColorInfoToBgColorModel(BgColorInfo info)
        {
            return new BgColorModel { Range = ConvertRangeToModel(info.Range), BColor = info.BColor };
        }

        public static BgColorInfo ConvertBgColorModelToBgColorInfo(BgColorModel model)
        {
            return new BgColorInfo { Range = ConvertModelToRange(model.Range), BColor = model.BColor };
        }

        public static MarkLineModel ConvertMarkLineInfoToMarkLineModel(MarkLineInfo info)
        {
            return new MarkLineModel
            {
                Range = ConvertRangeToModel(info.Range),
                UnderLineExist = info.UnderLineExist,
                StrikeThroughExist = info.StrikeThroughExist
            };
        }

        public static MarkLineInfo ConvertMarkLineModelToMarkLineInfo(MarkLineModel model)
        {
            return new MarkLineInfo
            {
                Range = ConvertModelToRange(model.Range),
                UnderLineExist = model.UnderLineExist,
                StrikeThroughExist = model.StrikeThroughExist
            };
        }

        /// <summary>
        /// Lost 只在运行时使用，不保存
        /// </summary>
        public static LinkModel ConvertLinkInfoToLinkModel(LinkInfo info)
        {
            return new LinkModel { LinkRange = ConvertRangeToModel(info.LinkRange), LinkPath = info.LinkPath, LinkUri = info.LinkUri };
        }

        public static LinkInfo ConvertLinkModelToLinkInfo(LinkModel model)
        {
            return new LinkInfo { LinkRange = ConvertModelToRange(model.LinkRange), LinkPath = model.LinkPath, LinkUri = model.LinkUri };
        }
    }
}

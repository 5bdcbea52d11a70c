/*
 * Represents one mind-map node: its text and styled runs, style overrides, position and image
 * data, the flowchart lines that start here, and links to its parent, children and attached maps.
 * Relations are kept twice, as identifier lists for storage and as object references for
 * navigation. The tree walk follows SubNodeModels only. Label conversion and the line helpers work
 * through that walk and return the changed nodes or copies, so callers can record or restore them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Business.Base;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.Model;

namespace Business.BusinessModel
{
    /// <summary>
    /// 导图节点。颜色为 ARGB 字符串，空表示跟随皮肤；字号 0、对齐 Default、线端 LC_none、位置 eNone 表示未自定义
    /// </summary>
    public class NodeModel : MMNodeBase
    {
        /// <summary>
        /// 新节点带新的标识（新建节点的调用方不设标识）
        /// </summary>
        public NodeModel()
        {
            // Model conversion builds its target with this constructor, so a source with a null
            // identifier leaves this fresh GUID in place.
            identifier = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Wraps the base class's identifier, which MMNodeBase.CopyTo copies.
        /// </summary>
        public string Identifier { get => identifier; set => identifier = value; }
        public string ParentIdentifier { get; set; }
        public string MapIdentifier { get; set; }
        public MMNodeType NodeType { get; set; }
        public string NodeString { get; set; }
        /// <summary>
        /// 标注节点被转换为普通节点时置位，恢复转换时据此改回标注节点
        /// </summary>
        public bool LabelConverted { get; set; }

        #region 样式
        public string FontName { get; set; }
        public int FontSize { get; set; }
        public int FontStyle { get; set; }
        public string TextColor { get; set; }
        public string BorderColor { get; set; }
        public string ContentColor { get; set; }
        public MMBorderType BorderType { get; set; }
        public MMTextAlignment Alignment { get; set; }
        public string LineColor { get; set; }
        public MMLineType LineType { get; set; }
        public MMLineThickness LineThickness { get; set; }
        public LineCapType FrontLineCap { get; set; }
        public LineCapType EndLineCap { get; set; }
        public PointInNodeType FrontLinePos { get; set; }
        public PointInNodeType EndLinePos { get; set; }
        public bool HideSubNode { get; set; }
        public int Rank { get; set; }
        /// <summary>
        /// 各布局下自定义的内容宽度，键为布局名
        /// </summary>
        public Dictionary<string, int> customContentWidth { get; set; } = new Dictionary<string, int>();
        #endregion

        #region 位置与图片
        /// <summary>
        /// Null means no custom position; InitBranchRelativePosition sets it back to null.
        /// </summary>
        public Point? RelativeLocation { get; set; }
        public KeyValuePair<int, int> NodeLocation { get; set; }
        public KeyValuePair<int, int> NodeSize { get; set; }
        public string ContentImageUrl { get; set; }
        public KeyValuePair<int, int> ImageSize { get; set; }
        public int ImgRotateAngle { get; set; }
        public int ImgStorageSize { get; set; }
        public bool NodeImageUploaded { get; set; }
        #endregion

        #region 文本内容
        public ObservableCollection<FormulaModel> FormulaModels { get; set; } = new ObservableCollection<FormulaModel>();
        public ObservableCollection<LinkModel> LinkModels { get; set; } = new ObservableCollection<LinkModel>();
        public List<TableInfo> TableInfos { get; set; } = new List<TableInfo>();
        public List<TextAttributeModel> TextAttributeModels { get; set; } = new List<TextAttributeModel>();
        public List<FgColorModel> FgColorModels { get; set; } = new List<FgColorModel>();
        public List<BgColorModel> BgColorModels { get; set; } = new List<BgColorModel>();
        public List<MarkLineModel> MarkLineModels { get; set; } = new List<MarkLineModel>();
        /// <summary>
        /// 流程图中从本节点出发的连线
        /// </summary>
        public List<FlowChartLineModel> LinesData { get; set; } = new List<FlowChartLineModel>();
        #endregion

        #region 关系
        public MapModel MapModel { get; set; }
        public NodeModel ParentNodeModel { get; set; }
        /// <summary>
        /// Conversion keeps these identifier lists but drops the object lists beside them, which
        /// are then rebuilt from the ids.
        /// </summary>
        public ObservableCollection<string> SubNodeIdentifiers { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<NodeModel> SubNodeModels { get; set; } = new ObservableCollection<NodeModel>();
        public ObservableCollection<string> LeftNodeIDs { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<NodeModel> LeftNodeModels { get; set; } = new ObservableCollection<NodeModel>();
        public ObservableCollection<string> RightNodeIDs { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<NodeModel> RightNodeModels { get; set; } = new ObservableCollection<NodeModel>();
        /// <summary>
        /// 挂在本节点上的子图
        /// </summary>
        public ObservableCollection<string> ContentMapIdentifiers { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<MapModel> ContentMapModels { get; set; } = new ObservableCollection<MapModel>();
        #endregion

        /// <summary>
        /// 本节点及全部后代节点（先序）
        /// </summary>
        public IEnumerable<NodeModel> GetAllNodes()
        {
            yield return this;
            // A lazy pre-order walk through SubNodeModels only; LeftNodeModels, RightNodeModels
            // and attached maps are not followed. Changing SubNodeModels while a caller is still
            // enumerating makes the underlying collection throw.
            foreach (var node in SubNodeModels.SelectMany(s => s.GetAllNodes()))
            {
                yield return node;
            }
        }

        public void SetFont(string fontName, int fontSize, int fontStyle)
        {
            FontName = fontName;
            FontSize = fontSize;
            FontStyle = fontStyle;
        }

        /// <summary>
        /// A negative size also counts as not custom.
        /// </summary>
        public bool IsCustomFontSize() => FontSize > 0;

        public bool IsCustomAlignment() => Alignment != MMTextAlignment.Default;

        public bool IsCustomCapType() => FrontLineCap != LineCapType.LC_none || EndLineCap != LineCapType.LC_none;

        public bool IsCustomPosType() => FrontLinePos != PointInNodeType.eNone || EndLinePos != PointInNodeType.eNone;

        /// <summary>
        /// 导出文件名：节点文字（多行取第一行）
        /// </summary>
        public string ExportFileName(string extension = "")
        {
            // Takes the text up to the first CR or LF, so "Title\r\nmore" gives "Title"; null text
            // gives an empty name before invalid characters are removed.
            string name = (NodeString ?? "").Split('\r', '\n')[0];
            return MapModel.ValidFileName(name) + extension;
        }

        /// <summary>
        /// 清除本节点及后代节点的自定义位置，粘贴后由布局重新摆放
        /// </summary>
        public void InitBranchRelativePosition()
        {
            foreach (var node in GetAllNodes())
            {
                node.RelativeLocation = null;
            }
        }

        /// <summary>
        /// 从其他节点复制同步时需要保留的内容
        /// </summary>
        public void CopyMediumProperties(NodeModel source)
        {
            // Only NodeString is copied; styles, position and relations stay as they are.
            NodeString = source.NodeString;
        }

        #region 标注节点转换
        /// <summary>
        /// 把本节点树中的标注节点按层级转换为普通节点，返回被修改的节点
        /// </summary>
        public List<NodeModel> ConvertAllLabelToNormalNode()
        {
            // A label without a parent node is skipped. The list is built before any type changes
            // and is returned, so callers can record exactly what changed.
            var changed = GetAllNodes().Where(n => n.NodeType == MMNodeType.Label && n.ParentNodeModel != null).ToList();
            foreach (var node in changed)
            {
                // A label directly under the tree root becomes Head1, and deeper labels become
                // Normal. For root → A (label) → B (label), A turns into Head1 and B into Normal.
                node.NodeType = node.ParentNodeModel.ParentNodeModel == null ? MMNodeType.Head1 : MMNodeType.Normal;
                node.LabelConverted = true;
            }
            return changed;
        }

        /// <summary>
        /// 把转换过的节点恢复为标注节点，返回被修改的节点
        /// </summary>
        public List<NodeModel> RollBackLabelToNormalNodeConvert()
        {
            // Restores every flagged node to Label whatever its type is now, and clears the flag,
            // so a second rollback changes nothing.
            var changed = GetAllNodes().Where(n => n.LabelConverted).ToList();
            foreach (var node in changed)
            {
                node.NodeType = MMNodeType.Label;
                node.LabelConverted = false;
            }
            return changed;
        }
        #endregion

        #region 流程图连线
        /// <summary>
        /// 按编号取连线，默认返回副本，copy 为 false 时返回保存的对象；没有时返回 null
        /// </summary>
        public FlowChartLineModel GetLineData(int lineID, bool copy = true)
        {
            // Ids are compared through getID; if there are duplicates, the first match is used.
            var line = LinesData.Find(l => l.getID() == lineID);
            if (line == null || !copy)
            {
                return line;
            }
            var result = new FlowChartLineModel();
            // The copy has its own offset and style lists, so editing those lists leaves the
            // stored line alone, though the style entries themselves are shared.
            result.copyFrom(line);
            return result;
        }

        /// <summary>
        /// Returns the live list, so changes made through it change this node's lines.
        /// </summary>
        public List<FlowChartLineModel> GetAllLineData() => LinesData;

        public bool HasLineData(int lineID) => LinesData.Exists(l => l.getID() == lineID);

        /// <summary>
        /// 用同编号的连线替换保存的连线，没有时添加
        /// </summary>
        public void ReplaceLineData(FlowChartLineModel line)
        {
            int index = LinesData.FindIndex(l => l.getID() == line.getID());
            if (index < 0)
            {
                LinesData.Add(line);
            }
            else
            {
                // The passed object itself is stored, not a copy.
                LinesData[index] = line;
            }
        }

        public void RemoveLineData(int lineID)
        {
            // Removes every line with this id, and does nothing if none match.
            LinesData.RemoveAll(l => l.getID() == lineID);
        }

        /// <summary>
        /// 节点移动时连线随之平移
        /// </summary>
        public void UpdateLineDataOffset(Vector offset)
        {
            LinesData.ForEach(l => UpdateLineDataOffsetForLineModel(l, offset));
        }

        public void UpdateLineDataOffsetForLineModel(FlowChartLineModel line, Vector offset)
        {
            line.fPoint += offset;
            // Both endpoints shift by the same vector, while offSet and textOffset are left
            // untouched. Example: fPoint (10, 20) with offset (5, -5) becomes (15, 15).
            line.ePoint += offset;
        }
        #endregion
    }
}

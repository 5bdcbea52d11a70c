/*
 * Stores flowchart connector data on the node where a line starts. Endpoint positions and the
 * offset list are kept as raw ints for storage. Properties marked JsonIgnore cast or unpack them
 * into PointInNodeType and LineOffsetInfo when read. Also holds the endpoint-stick enum that
 * shares those values, and the index triple used for inserting a child node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Business.Enum;
using Newtonsoft.Json;

namespace Business.BusinessModel.Model
{
    /// <summary>
    /// 流程图连线数据，保存在起点节点上。fPos/ePos 为 PointInNodeType 的数值，
    /// offSet 依次为 起点位置、终点位置、各折点的约束值
    /// </summary>
    public class FlowChartLineModel
    {
        /// <summary>
        /// A new line gets a random non-negative id: the Guid hash is masked with int.MaxValue to
        /// clear the sign bit, so a hash of -5 becomes 2147483643. Ids are not checked for
        /// uniqueness here.
        /// </summary>
        public int id { get; set; } = Guid.NewGuid().GetHashCode() & int.MaxValue;
        /// <summary>
        /// 终点节点的 identifier，为空时终点是 ePoint
        /// </summary>
        public string eID { get; set; }
        public int fPos { get; set; }
        public int ePos { get; set; }
        public Point fPoint { get; set; }
        public Point ePoint { get; set; }
        /// <summary>
        /// 线端样式（LineCapType），-1 为跟随节点
        /// </summary>
        public int fCap { get; set; } = -1;
        public int eCap { get; set; } = -1;
        /// <summary>
        /// 线宽（MMLineThickness），-1 为跟随节点
        /// </summary>
        public int thickness { get; set; } = -1;
        public string color { get; set; }
        /// <summary>
        /// Unpacked by LineOffset, which builds a new object on each read. For [3, 5, 10, -20] it
        /// gives fPos 3, ePos 5 and offset [10, -20]. Missing leading entries read as 0 through
        /// ElementAtOrDefault, and a null list gives a null LineOffset.
        /// </summary>
        public List<int> offSet { get; set; }
        public string lineText { get; set; }
        public Point textOffset { get; set; }
        public List<TextAttributeModel> TextAttributes { get; set; } = new List<TextAttributeModel>();
        public List<FgColorModel> FgColors { get; set; } = new List<FgColorModel>();
        public List<BgColorModel> BgColors { get; set; } = new List<BgColorModel>();

        /// <summary>
        /// Ignored by JSON, so only the raw fPos number is stored; the cast does not check that the
        /// number is a defined PointInNodeType.
        /// </summary>
        [JsonIgnore]
        public PointInNodeType StartPosType => (PointInNodeType)fPos;
        [JsonIgnore]
        public PointInNodeType EndPosType => (PointInNodeType)ePos;

        /// <summary>
        /// offSet 拆开后的内容
        /// </summary>
        [JsonIgnore]
        public LineOffsetInfo LineOffset => offSet == null ? null : new LineOffsetInfo
        {
            fPos = (PointInNodeType)offSet.ElementAtOrDefault(0),
            ePos = (PointInNodeType)offSet.ElementAtOrDefault(1),
            offset = offSet.Skip(2).ToList()
        };

        public int getID()
        {
            return id;
        }

        public void copyFrom(FlowChartLineModel source)
        {
            id = source.id;
            eID = source.eID;
            fPos = source.fPos;
            ePos = source.ePos;
            fPoint = source.fPoint;
            ePoint = source.ePoint;
            fCap = source.fCap;
            eCap = source.eCap;
            thickness = source.thickness;
            color = source.color;
            // The offset list is copied into a new list, and null stays null. The style lists also
            // become new lists, but the style objects inside them are shared with the source.
            // Point values are copied by value.
            offSet = source.offSet?.ToList();
            lineText = source.lineText;
            textOffset = source.textOffset;
            TextAttributes = source.TextAttributes.ToList();
            FgColors = source.FgColors.ToList();
            BgColors = source.BgColors.ToList();
        }
    }

    /// <summary>
    /// 连线折点约束：记录时的两端位置及约束值
    /// </summary>
    public class LineOffsetInfo
    {
        public PointInNodeType fPos { get; set; }
        public PointInNodeType ePos { get; set; }
        public List<int> offset { get; set; }
    }

    /// <summary>
    /// 流程图连线端点的吸附状态，与 FlowChartLineModel.fPos/ePos 共用数值
    /// </summary>
    public enum LinePointPosition
    {
        /// <summary>
        /// 端点未吸附在节点上
        /// </summary>
        NoStick = PointInNodeType.DRAG_POINT
    }

    /// <summary>
    /// 节点在父节点中的插入位置：左侧、右侧及全部子节点中的序号
    /// </summary>
    public class NodeIndex
    {
        public int LeftIndex { get; set; }
        public int RightIndex { get; set; }
        public int TotalIndex { get; set; }

        public NodeIndex(int leftIndex, int rightIndex, int totalIndex)
        {
            LeftIndex = leftIndex;
            RightIndex = rightIndex;
            TotalIndex = totalIndex;
        }
    }
}

/*
 * Defines line configuration and the per-draw parameter bundle. BaseLineHelper is a lazily created
 * singleton that records, for every MMLineType, whether the line joins node centres, and converts
 * between line types, thickness values and arrow choices and their dropdown indices. LineDrawParas
 * gathers the drawing context, layout, line type and ID, and on construction looks up its
 * BaseLineInfo from that singleton.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Business.BusinessModel.Model;
using Business.Enum;
using WPFMindControls.Line;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 线型信息：线型及连线是否连接节点中心（中心连线不能拖动端点）
    /// </summary>
    public class BaseLineInfo
    {
        public MMLineType lineType;
        public bool isCenter;

        public BaseLineInfo(MMLineType lineType, bool isCenter)
        {
            this.lineType = lineType;
            this.isCenter = isCenter;
        }
    }

    /// <summary>
    /// 线型、线宽、线帽的配置表，设置界面的下拉框按这里的顺序排列
    /// </summary>
    public class BaseLineHelper
    {
        private static readonly object locker = new object();
        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists, and the inner
        /// check stops two threads that both saw null from each creating one.
        /// </summary>
        private static BaseLineHelper uniqueInstance;

        /// <summary>
        /// 线型下拉框：折线、直线、曲线
        /// </summary>
        private readonly List<MMLineType> lineTypes = new List<MMLineType> { MMLineType.LT_Indirect, MMLineType.LT_Direct, MMLineType.LT_Curve };
        /// <summary>
        /// 线宽下拉框，第 i 项为 (MMLineThickness)(i + 1)，值为像素
        /// </summary>
        private readonly double[] lineThicknessValues = { 1, 2, 3, 4, 6 };
        /// <summary>
        /// 未设置线宽时的粗细
        /// </summary>
        private const double DefaultThicknessValue = 2;
        private readonly Dictionary<MMLineType, BaseLineInfo> lineInfos = new Dictionary<MMLineType, BaseLineInfo>();

        private BaseLineHelper()
        {
            // Every defined enum value gets an entry, so getItem's fallback applies only to values
            // outside the defined members.
            foreach (MMLineType type in System.Enum.GetValues(typeof(MMLineType)))
            {
                // 自由直线连接节点中心，其余线型连接节点边缘
                bool isCenter = type == MMLineType.DIRECT_LINE_FREE || type == MMLineType.DIRECT_LINE_FREE_ARROW;
                lineInfos[type] = new BaseLineInfo(type, isCenter);
            }
        }

        public static BaseLineHelper ShareInstance()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new BaseLineHelper();
                    }
                }
            }
            return uniqueInstance;
        }

        public BaseLineInfo getItem(MMLineType lineType)
        {
            BaseLineInfo info;
            if (!lineInfos.TryGetValue(lineType, out info))
            {
                // The fallback is built fresh on each call and is not stored in the table.
                info = new BaseLineInfo(lineType, false);
            }
            return info;
        }

        public int LineTypeIndex(MMLineType lineType)
        {
            // Returns -1 for types not in the dropdown, such as Default.
            return lineTypes.IndexOf(lineType);
        }

        public MMLineType LineType(int index)
        {
            // An out-of-range index maps to Default rather than throwing.
            if (index < 0 || index >= lineTypes.Count)
                return MMLineType.Default;
            return lineTypes[index];
        }

        /// <summary>
        /// 线宽对应的下拉框序号；Default 对应默认粗细那一项，多条线线宽不同(Selected)时为 -1
        /// </summary>
        public int LineThicknessIndex(MMLineThickness thickness)
        {
            if (thickness == MMLineThickness.Selected)
                return -1;
            // Default maps to the position of 2 px in the value table, which is index 1.
            if (thickness == MMLineThickness.Default)
                return System.Array.IndexOf(lineThicknessValues, DefaultThicknessValue);
            int index = (int)thickness - 1;
            // A thickness with numeric value 3 gives index 2 (3 px); any value beyond the table,
            // such as 9, is clamped to the last index, 4 (6 px).
            return index < lineThicknessValues.Length ? index : lineThicknessValues.Length - 1;
        }

        public MMLineThickness LineThickness(int index)
        {
            if (index < 0)
                return MMLineThickness.Default;
            // Index 0 gives thickness 1, and index 7 is clamped to 4, giving 5.
            return (MMLineThickness)(System.Math.Min(index, lineThicknessValues.Length - 1) + 1);
        }

        public double GetLineThicknessIndexValue(MMLineThickness thickness)
        {
            int index = (int)thickness - 1;
            // Any thickness whose numeric value is 0 or less falls back to the 2 px default.
            if (index < 0)
                return DefaultThicknessValue;
            return lineThicknessValues[System.Math.Min(index, lineThicknessValues.Length - 1)];
        }

        /// <summary>
        /// 箭头下拉框：0 无箭头，1 终点箭头，2 起点箭头，3 两端箭头
        /// </summary>
        public LineCapType[] GetLineCapType(int index)
        {
            // Index 3 sets both arrows; any index other than 1, 2 or 3 gives no arrows.
            LineCapType start = (index == 2 || index == 3) ? LineCapType.Arrow : LineCapType.LC_none;
            LineCapType end = (index == 1 || index == 3) ? LineCapType.Arrow : LineCapType.LC_none;
            return new LineCapType[] { start, end };
        }
    }

    /// <summary>
    /// 一次连线绘制的参数
    /// </summary>
    public class LineDrawParas
    {
        public DrawingContext drawer;
        public LayoutType LayType;
        public MMLineType lineType;
        public int lineID;
        /// <summary>
        /// 拖动流程图连线时临时使用的连线数据，为空时从节点读取
        /// </summary>
        public FlowChartLineModel lineData;
        /// <summary>
        /// 拖动流程图连线时临时的起点节点
        /// </summary>
        public MindBaseNode startNode;
        public BaseLineInfo LayInfo;

        /// <summary>
        /// Uses the line's own ID and current line type.
        /// </summary>
        public LineDrawParas(MindLine line, DrawingContext dc, LayoutType t)
            : this(line.LineID, dc, t, line.LineType)
        {
        }

        public LineDrawParas(int lineId, DrawingContext dc, LayoutType t, MMLineType lineType)
        {
            lineID = lineId;
            drawer = dc;
            LayType = t;
            this.lineType = lineType;
            // LayInfo depends only on the lineType passed in; _DrawConnetPath hands it to the
            // endpoint calculation.
            LayInfo = BaseLineHelper.ShareInstance().getItem(lineType);
        }
    }
}

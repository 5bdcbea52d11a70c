/*
 * Maps each line type to three delegates: one that draws the connecting path for a node, one that
 * renders a MindLine, and one that computes a line's point data. Every call first looks up the
 * entry for the line type. When no entry matches, the call does nothing and returns false or null.
 * A single shared instance is created lazily by ShareInstance, and its private constructor fills
 * the table. The vertical, classical, base and flow-chart layout helpers supply the delegates.
 */
using System;
using System.Collections.Generic;
using Business.Enum;
using System.Windows.Media;
using System.Windows;
using WPFMindControls.Line;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    public class LineDrawList
    {
        #region local
        /// <summary>
        /// One table entry: a line type and the three delegates used for it. Every field is public
        /// and set only by the constructor.
        /// </summary>
        protected class LineDraw
        {
            public MMLineType lineType;
            public Action<MindBaseNode, LineDrawParas, Brush, double, double> Draw;        //绘制连线
            public Action<MindLine, LineDrawParas, LineRenderData> Render;                 //渲染连线
            public Func<Line.MindLine, LineDrawParas, Point, Point, Brush, LineDrawData> LineData;       //渲染并且获取所有直线点数据
            public LineDraw (MMLineType lineType, Action<MindBaseNode, LineDrawParas, Brush, double, double> Draw, Action<MindLine,  LineDrawParas,LineRenderData> Render, 
                Func<Line.MindLine, LineDrawParas, Point, Point,Brush, LineDrawData> LineData)
            {
                this.lineType = lineType;
                this.Draw = Draw;
                this.Render = Render;
                this.LineData = LineData;
            }
        }
        /// <summary>
        /// Lock object guarding the creation of the shared instance.
        /// </summary>
        private static readonly Object locker = new Object();
        private static LineDrawList uniqueInstance;
        protected List<LineDraw> DrawList = new List<LineDraw>();
        /// <summary>
        /// Registers 11 line types. The four vertical-layout types take all their delegates from
        /// VerticalLayoutHelper. The four classical types use BaseLayoutHelper for the path and
        /// ClassicalLayoutHelper for rendering and point data. The two free direct-line types use
        /// BaseLayoutHelper throughout. LT_Direct uses FlowChartLayoutHelper throughout.
        /// </summary>
        private LineDrawList()
        {
            DrawList.Add(new LineDraw(MMLineType.ARROW_LINE_AND_IN, VerticalLayoutHelper._DrawConnetPath, VerticalLayoutHelper._DrawLine, VerticalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.TORTUOUS_STRAIGHT_LINE_ARROW, VerticalLayoutHelper._DrawConnetPath, VerticalLayoutHelper._DrawLine, VerticalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.ARROW_LINE_BRIDGE, VerticalLayoutHelper._DrawConnetPath, VerticalLayoutHelper._DrawLine, VerticalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.LINE_BRIDGE, VerticalLayoutHelper._DrawConnetPath, VerticalLayoutHelper._DrawLine, VerticalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.ARROW_LINE_RIGHT, BaseLayoutHelper._DrawConnetPath, ClassicalLayoutHelper._DrawLine, ClassicalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.ARROW_LINE, BaseLayoutHelper._DrawConnetPath, ClassicalLayoutHelper._DrawLine, ClassicalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.SIMPLE_LINE, BaseLayoutHelper._DrawConnetPath, ClassicalLayoutHelper._DrawLine, ClassicalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.SIMPLE_LINE_ARROW, BaseLayoutHelper._DrawConnetPath, ClassicalLayoutHelper._DrawLine, ClassicalLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.DIRECT_LINE_FREE_ARROW, BaseLayoutHelper._DrawConnetPath, BaseLayoutHelper._DrawLine, BaseLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.DIRECT_LINE_FREE, BaseLayoutHelper._DrawConnetPath, BaseLayoutHelper._DrawLine, BaseLayoutHelper._DrawLineDataPoint));
            DrawList.Add(new LineDraw(MMLineType.LT_Direct, FlowChartLayoutHelper._DrawConnetPath, FlowChartLayoutHelper._DrawLine, FlowChartLayoutHelper._DrawLineDataPoint));

        }
        #endregion
        #region Public
        /// <summary>
        /// 获取是否有配置相应绘制方式
        /// </summary>
        /// <param name="lineType"></param>
        /// <returns></returns>
        protected LineDraw GetDraw(MMLineType lineType)
        {
            // Linear search that returns the first matching entry, so with duplicate line types
            // only the earliest one registered would ever be used.
            foreach(LineDraw item in DrawList)
            {
                if(item.lineType  == lineType)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks for null both outside and inside the lock, so the lock is taken only until the
        /// instance exists and only one instance is ever stored.
        /// </summary>
        public static LineDrawList ShareInstance()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new LineDrawList();
                    }
                }
            }

            return uniqueInstance;
        }
        /// <summary>
        /// 绘制(连线)
        /// </summary>
        /// <param name="node"></param>
        /// <param name="paras"></param>
        /// <param name="lineColor"></param>
        /// <param name="offsetX"></param>
        /// <param name="offsetY"></param>
        /// <returns></returns>
        public bool DrawConnetPath(MindBaseNode node, LineDrawParas paras, Brush lineColor, double offsetX = 0, double offsetY = 0)
        {
            // The type comes from paras.lineType here, while DrawLine and LineData read it from
            // line.LineType.
            LineDraw lineDraw = GetDraw(paras.lineType);
            if (lineDraw == null)
            {
                return false;
            }
            // Passes the optional offsets through unchanged, with 0 when the caller gives none.
            lineDraw.Draw(node, paras, lineColor, offsetX, offsetY);

            return true;
        }
        /// <summary>
        /// 绘制连线
        /// </summary>
        /// <param name="line"></param>
        /// <param name="paras"></param>
        /// <param name="renderData"></param>
        /// <returns></returns>
        public bool DrawLine(WPFMindControls.Line.MindLine line, LineDrawParas paras, LineRenderData renderData)
        {
            MMLineType lineType = line.LineType;
            LineDraw lineDraw = GetDraw(lineType);
            if (lineDraw == null)
            {
                return false;
            }
            lineDraw.Render(line, paras, renderData);
            return true;
        }
        /// <summary>
        /// 获取连成数据
        /// 默认是三个拐点(当前只用于计算并查看点位置)
        /// </summary>
        /// <param name="line"></param>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        public LineDrawData LineData(MindLine line, LineDrawParas paras, Point startPoint, Point endPoint)
        {
            MMLineType lineType = line.LineType;
            LineDraw lineDraw = GetDraw(lineType);
            if (lineDraw == null)
            {
                return null;
            }
            // Passes a null brush, because this call only computes point data and does not paint.
            return lineDraw.LineData(line, paras, startPoint, endPoint,null);
        }
       
        #endregion
    }
}

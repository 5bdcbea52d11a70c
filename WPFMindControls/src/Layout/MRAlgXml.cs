/*
 * Holders for per-level layout data: the dendrogram layout keeps one LevelInfo per tree level,
 * appending each visited node to LevelNodes and each expanded parent also to ArcNodes; ArcGap
 * pairs an index with total and remaining gap values.
 */
using System;
using System.Collections.Generic;
using Business.BusinessModel.Model;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 按层级遍历存储使用的多层队列
    /// </summary>
    public class LevelInfo
    {
        public double ArcRemainValue = 0;
        public List<MindBaseNode> LevelNodes = new List<MindBaseNode>();
        public List<MindBaseNode> ArcNodes = new List<MindBaseNode>();
        public List<ArcGap> ArcGaps = new List<ArcGap>();
    }

    /// <summary>
    /// 存储可用间隙弧
    /// </summary>
    public class ArcGap
    {
        public int Index;
        public double TotalGap;
        public double RemainGap;
    }
}

/*
 * Part of the mind map control that aligns or evenly spaces selected nodes in free layout, decides
 * whether the map is editable, deletes selected connecting lines and hit-tests nodes at a point.
 * Each align or space action first runs its enabled check, then passes the current selection to
 * MindNodesPosAlign and gives the returned position map to RecordUndoActionForNodesMove. Menu
 * handlers turn a MenuItem's integer Tag into the matching enum value before calling the action.
 * The partial class also declares the delegate signatures and the static text settings, counters
 * and brushes that every MindMap instance shares.
 */
using Business.BusinessModel;
using DAL;
using FormulaTextEditor.Controls;
using MindMath.Controls;
using MindMath.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.FlowChart;
using WPFMindControls.Line;
using WPFMindControls.Node;

namespace WPFMindControls.Map
{
    public partial class MindMap : IKeyboardOwner
    {
        /// <summary>
        /// These text settings are static, so all maps share them; TextOrigin is not readonly, so
        /// assigning it changes the origin for every instance.
        /// </summary>
        private static readonly FontStyle fontStyle = FontStyles.Normal;
        private static readonly FontWeight fontWeight = FontWeights.Medium;
        private static readonly CultureInfo TextCultureInfo = CultureInfo.GetCultureInfo("en-us");
        private static readonly Brush TextForegroundBrush = Brushes.Black;
        private static Point TextOrigin = new Point(20, 20);
        public delegate MessageBoxResult MessageBoxDele();
        public delegate void InfoTipDele(string info, string message);
        public delegate void NoArgsMapEventHandle();
        public delegate void MutiNodesEventHandle(List<MindBaseNode> selectedNodes);
        public delegate void MapModelArgEventHandle(MapModel mapModel);
        public delegate void BoolMapEventHandle(bool value);
        public delegate void NodeModelEventHandle(NodeModel node);
        public delegate void NodeEventHandle(MindBaseNode node);
        public delegate void NodeLinkEventHandle(string linkID);
        public delegate void LineTextEventHandler(FlowChartLineTextBox lineTextBox);
        public delegate LatexInfo FormulaAssociateEventHandle(MindNormalNode node, AssociateTextInfo text, string structLatex);
        public delegate bool SendEventHandle(System.Windows.Input.KeyEventArgs e);
        //-------------------------------------------------------------------------------------------------
        // 属性，字段
        //-------------------------------------------------------------------------------------------------
        private static int count = 0;
        /// <summary>
        /// The counters are static fields, so they count across all MindMap instances rather than
        /// per map.
        /// </summary>
        public static int renderCount = 0;
        private static int nodeCount = 0;

        #region 节点摆放矩形        

        /// <summary>
        /// The brushes are public static fields, so replacing one changes it for every map that
        /// reads it afterwards.
        /// </summary>
        public static Brush VisualButtonBrush = new SolidColorBrush(Color.FromArgb(255, 140, 142, 153));
        public static Brush SubmapBtnBackBrush = new SolidColorBrush(Color.FromArgb(255, 255, 254, 192));
        public static Brush SubmapBtnForeBrush = new SolidColorBrush(Color.FromArgb(255, 234, 172, 68));
        #endregion

        //-------------------------------------------------------------------------------------------------
        /// <summary>
        /// 是否可对齐节点位置
        /// </summary>
        //-------------------------------------------------------------------------------------------------
        public bool IsNodesPosAlignEnable()
        {
            // Alignment needs an editable map, free layout and at least two selected nodes; for
            // example, a single selected node returns false even in free layout.
            bool bmap = this.IsEditEnable();
            if (bmap == false)
                return false;

            //判断模式
            if (m_isFreeLayout == false)
                return false;
            //没有选择
            if (CurrentSelectedNodes.Count() < 2)
                return false;


            return true;
        }

        //-------------------------------------------------------------------------------------------------
        /// <summary>
        /// 摆放设置
        /// </summary>
        //-------------------------------------------------------------------------------------------------
        public void NodesPosAlignment(NodesPosAlign alignment)
        {
            // The gate is checked again here, so a call made while the menu state is stale does
            // nothing.
            if (!this.IsNodesPosAlignEnable())
                return;

            // A null result means there is nothing to record, and no undo entry is created.
            var posHash = MindNodesPosAlign.Align(this, this.CurrentSelectedNodes, null, alignment);
            if (posHash == null)
                return;

            // The position map from Align is what the undo recorder receives, so the move can be
            // reverted as one step.
            RecordUndoActionForNodesMove(posHash);
        }


        void Item_NodesPosAlign_Click(object sender, EventArgs e)
        {
            var item = sender as System.Windows.Controls.MenuItem;
            // The handler expects a MenuItem whose Tag holds a boxed int, which is cast straight
            // to the enum; Tag 0 becomes the NodesPosAlign member with value 0.
            int posIndex = (int)item.Tag;

            NodesPosAlign posType = (NodesPosAlign)posIndex;
            this.NodesPosAlignment(posType);
        }



        //-------------------------------------------------------------------------------------------------
        /// <summary>
        /// 间距对齐
        /// </summary>
        //-------------------------------------------------------------------------------------------------
        public bool IsNodesSpaceSameEnable()
        {
            // The rules match IsNodesPosAlignEnable except that spacing needs at least three
            // selected nodes, which gives two gaps to compare.
            bool bmap = this.IsEditEnable();
            if (bmap == false)
                return false;

            //判断模式
            if (m_isFreeLayout == false)
                return false;

            //没有选择
            if (CurrentSelectedNodes.Count() < 3)
                return false;

            return true;
        }
        public void NodesSpaceSame(NodesSpace spaceType)
        {
            if (!this.IsNodesSpaceSameEnable())
                return;

            // Same contract as Align: null means no move, so no undo entry.
            var posHash = MindNodesPosAlign.Space(this, this.CurrentSelectedNodes, spaceType);
            if (posHash == null)
                return;

            RecordUndoActionForNodesMove(posHash);
        }

        void Item_NodesSpaceSame_Click(object sender, EventArgs e)
        {
            var item = sender as System.Windows.Controls.MenuItem;
            // As in the alignment handler, Tag must be a boxed int matching a NodesSpace value.
            int posIndex = (int)item.Tag;

            NodesSpace spaceType = (NodesSpace)posIndex;
            this.NodesSpaceSame(spaceType);
        }


        //-------------------------------------------------------------------------------------------------
        /// <summary>
        /// 是否可编辑
        /// </summary>
        //-------------------------------------------------------------------------------------------------
        public bool IsEditEnable()
        {
            // Only a SQLite-backed map counts as editable, so any other database type disables
            // alignment and spacing too.
            DatabaseType dataType = DatabaseType;
            if (dataType != DatabaseType.SQLite)
                return false;

            return true;
        }


        public void DeleteSelectedLines()
        {
            // A null or empty selection returns before an undo transaction is opened.
            if (CurrentSelectedLines == null)
                return;
            if (CurrentSelectedLines.Count == 0)
                return;

            // All deletions run inside one undo transaction, so the selected lines are removed and
            // restored together.
            RunUndoTransection(() =>
            {
                deleteLine(CurrentSelectedLines);
            }, true, true);
        }

        //-------------------------------------------------------------------------------------------------
        /// <summary>
        /// 删除连线
        /// </summary>
        //-------------------------------------------------------------------------------------------------
        public void deleteLine(List<MindLine> lines)
        {
            if (lines == null)
                return;

            // Walking from the end keeps the remaining indices valid if Delete removes entries
            // from the list being iterated, such as CurrentSelectedLines.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                // Lines that refuse deletion are skipped without notice, and the rest are still
                // deleted.
                if (lines[i].canDelete() == false)
                    continue;
                lines[i].Delete(true);
            }
        }


        /// <summary>
        /// The search is depth-first from RootNode when no node is given, so parents are added
        /// before their children. Every node whose ContentRect contains pt is added, including
        /// overlapping ones. listNodes is only appended to, never cleared.
        /// </summary>
        public void GetPointNodes(Point pt, List<MindBaseNode> listNodes, MindBaseNode node = null)
        {
            if (node == null)
                node = this.RootNode;

            if (node.ContentRect.Contains(pt))
                listNodes.Add(node);
            foreach (var child in node.ChildNodes)
            {
                GetPointNodes(pt, listNodes, child);
            }
        }
    }
}

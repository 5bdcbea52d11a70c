/*
 * Handles the map-wide styling and node editing of the mind map: line thickness, line caps, line
 * color and line type, the background, skin and layout choice, modify-time bookkeeping and
 * creating or deleting nodes. Style getters resolve a value step by step: first a flow-chart
 * line's own model, then the node, then the root node, then the map or skin default. Setters wrap
 * each change in RunUndoTransection with a do/undo pair registered on MapModel.UndoMG, then call
 * MapChanged and save. Creating a node runs NewTextNode → CreateNewTextNode →
 * InitRelativeLocation, then registers AddNodeControl and DeleteNode as the do/undo pair. The
 * isNewNode flag, set during creation and cleared by the first render, makes sure CreatedNewNode
 * is raised only once.
 */
using Business.BusinessModel.Model;
using DAL;
using Business.Enum;
using Business.BusinessModel.Repository;
using Business.BusinessModel;
using System.Collections.Generic;
using PList;
using System.Linq;
using System.Windows;
using System;
using System.Windows.Controls;
using System.Windows.Media;
using WPFMindControls.Line;
using WPFMindControls.Node;
using WPFMindControls.Layout;
using WPFMindControls.Data;
using FormulaTextEditor.Data;
using WPFMindControls.FlowChart;
using Infrastucture;
using MindMath;
using Common;

namespace WPFMindControls.Map
{
    /// <summary>
    /// 思维导图
    /// </summary>
    public partial class MindMap : FormulaTextEditor.Controls.IKeyboardOwner
    {
        /// <summary>
        /// Stores the new thickness on the root and makes every descendant inherit it, using two
        /// undo transactions. The method returns early with no root or when the root already has
        /// the value. oldType is captured before any change so the undo action can restore exactly
        /// that value.
        /// </summary>
        public void LineThicknessChanged(MMLineThickness lineThickness)
        {
            if (null == this.RootNode) return;
            var oldType = this.RootNode.NodeModel.LineThickness;
            if (oldType == lineThickness) return;
            // Both the do and undo actions recurse from the root with the captured value and then
            // notify MapChanged, so redo and undo go through the same code path.
            this.RunUndoTransection(() =>
            {
                MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    this.RootNode.SetLineThickness(null, lineThickness, true);
                    this.MapChanged(this.MapModel);

                }, () =>
                {
                    this.RootNode.SetLineThickness(null, oldType, true);
                    this.MapChanged(this.MapModel);
                });
            }, true, true);
            var listNodes = new List<MindBaseNode>();
            // Collects descendants whose own LineThickness overrides the root; they are reset to
            // Default so they inherit the new root value (GetLineThickness treats Default as "use the
            // root").
            RootNode.AllChildHasCustomType("LineThickness", listNodes);
            if (listNodes.Any())
            {
                // Default is the inherit marker here, not a literal thickness choice.
                var defType = MMLineThickness.Default;
                // The reset runs after the root change and in its own transaction, so every listed
                // node is reset as one grouped step rather than one step per node.
                RunUndoTransection(() =>
                {
                    listNodes.ForEach(node =>
                    {
                        node.SetLineThicknessUndo(null, defType, true);
                    });
                }, true, true);
            }
        }
        /// <summary>
        /// Works like LineThicknessChanged, but for the pair of caps. Both lineCapTypes and oldType
        /// are ordered [front, end], the same order GetLineCaps returns. isEqualCap stops the
        /// method when nothing would change.
        /// </summary>
        public void LineCapChanged(LineCapType[] lineCapTypes)
        {
            if (null == this.RootNode) return;
            var oldType = new LineCapType[] { this.RootNode.NodeModel.FrontLineCap, this.RootNode.NodeModel.EndLineCap };
            if (MindBaseNode.isEqualCap(oldType, lineCapTypes)) return;
            this.RunUndoTransection(() =>
            {
                MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    this.RootNode.SetLineCaps(null, lineCapTypes, true);
                    this.MapChanged(this.MapModel);

                }, () =>
                {
                    this.RootNode.SetLineCaps(null, oldType, true);
                    this.MapChanged(this.MapModel);
                });
            }, true, true);

            var listNodes = new List<MindBaseNode>();
            RootNode.AllChildHasCustomType("LineCap", listNodes);
            if (listNodes.Any())
            {
                // Every element of a freshly created LineCapType[2] holds default(LineCapType),
                // and each descendant that has custom caps gets that pair.
                var defType = new LineCapType[2];
                RunUndoTransection(() =>
                {
                    listNodes.ForEach(node =>
                    {
                        node.SetLineCapsWithUndo(null, defType, true);
                    });
                }, true, true);
            }
        }

        /// <summary>
        /// 获取思维导图中 指定节点的连线颜色
        /// </summary>
        public string GetLineColor(MindBaseNode node = null, MindLine line = null)
        {
            // Color resolution order: a non-normal line's FlowChartLineModel color, then the
            // node's own LineColor, then the root's LineColor, then the skin's lineColor as a
            // string. An empty string at any level means "not set" and passes the lookup on to the
            // next level.
            if (node == null) node = RootNode;
            if (null != node)
            {
                // Only lines whose LineID differs from NormalID look at a line model, and a model
                // of another type fails the cast. Both cases fall through to the node color.
                if (null != line && line.LineID != MindLine.NormalID)
                {
                    var lineModel = line.GetModel() as FlowChartLineModel;
                    if (null != lineModel) if (!string.IsNullOrEmpty(lineModel.color)) return lineModel.color;
                }
                if (!string.IsNullOrEmpty(node.NodeModel.LineColor))
                {
                    return node.NodeModel.LineColor;
                }
            }
            // Reached when the node has no color of its own. When no node was passed, node is the
            // root, so this repeats the same check.
            if (null != RootNode) if (!String.IsNullOrEmpty(RootNode.NodeModel.LineColor)) return RootNode.NodeModel.LineColor;

            // The last fallback: the skin color converted by Utils.ColorToString, so the method
            // always returns a string even with no root.
            return Utils.ColorToString(this.Skin.lineColor);
        }

        /// <summary>
        /// The line parameter plays no part here. With no node and no root, or with a node set to
        /// Default, the map-wide MapModel.LineType is returned.
        /// </summary>
        public MMLineType GetLineType(MindBaseNode node = null, MindLine line = null)
        {
            if (node == null) node = RootNode;
            if (null == node) return this.MapModel.LineType;
            // MMLineType.Default on the node means the map-wide line type applies.
            if (node.NodeModel.LineType == MMLineType.Default) return this.MapModel.LineType;

            return node.NodeModel.LineType;
        }

        /// <summary>
        /// Resolves the enum through GetLineThickness first, so line-model, node and root overrides
        /// all apply before BaseLineHelper turns the enum into a number.
        /// </summary>
        public double GetLineThicknessIndexValue(MindBaseNode node = null, MindLine line = null)
        {
            var lineThickness = GetLineThickness(node, line);
            return BaseLineHelper.ShareInstance().GetLineThicknessIndexValue(lineThickness);
        }

        public MMLineThickness GetLineThickness(MindBaseNode node = null, MindLine line = null)
        {
            if (node == null) node = RootNode;
            if (null == node) return MMLineThickness.Default;
            if (null != line && line.LineID != MindLine.NormalID)
            {
                // A negative thickness on the line model means "unset" and falls through to the
                // node. A value of 0 or more is cast straight to MMLineThickness.
                var lineModel = line.GetModel() as FlowChartLineModel;
                if (null != lineModel)
                    if (lineModel.thickness >= 0) return (MMLineThickness)lineModel.thickness;
            }
            var lineThickness = node.NodeModel.LineThickness;
            // Default on a node means unset, so the root thickness is used instead; a node cannot keep
            // Default while the root differs.
            if (lineThickness == MMLineThickness.Default)
                if (null != this.RootNode)
                    lineThickness = this.RootNode.NodeModel.LineThickness;

            return lineThickness;
        }

        public Business.Enum.LineCapType[] GetLineCaps(MindBaseNode node = null, MindLine line = null)
        {
            // Each end is resolved on its own. Example: a node with front Arrow and end LC_none,
            // under a root whose end cap is set, gives [Arrow, root end].
            if (node == null) node = RootNode;
            // Both ends default to Arrow when there is no node or no root value to use.
            var resType = new LineCapType[2] { LineCapType.Arrow, LineCapType.Arrow };
            if (null == node) return resType;
            if (null != line && line.LineID != MindLine.NormalID)
            {
                var lineModel = line.GetModel() as FlowChartLineModel;
                // With a null lineModel, both lifted comparisons are false. Both caps must be at
                // least (int)LC_none for the line model to win; otherwise the node and root values
                // are used.
                if (lineModel?.fCap >= (int)LineCapType.LC_none && lineModel?.eCap >= (int)LineCapType.LC_none)
                {
                    resType[0] = (LineCapType)lineModel.fCap;
                    resType[1] = (LineCapType)lineModel.eCap;
                    return resType;
                }
            }

            // LC_none on the node means "unset", so the root's cap is used. If there is no root
            // either, the Arrow default stays.
            if (node.NodeModel.FrontLineCap != LineCapType.LC_none)
            {
                resType[0] = node.NodeModel.FrontLineCap;
            }
            else if (null != this.RootNode)
            {
                resType[0] = this.RootNode.NodeModel.FrontLineCap;
            }

            if (node.NodeModel.EndLineCap != LineCapType.LC_none)
            {
                resType[1] = node.NodeModel.EndLineCap;
            }
            else if (null != this.RootNode)
            {
                resType[1] = this.RootNode.NodeModel.EndLineCap;
            }
            return resType;
        }

        /// <summary>
        /// A null brush becomes the empty string, which GetMapBack reads as "use the skin
        /// background". Equal strings end the call before any undo entry is made.
        /// </summary>
        public void SetMapBack(SolidColorBrush backColor)
        {
            var newBackColor = "";
            if (null != backColor) newBackColor = Utils.ColorBrushToRGBAString(backColor);
            var oldType = this.MapModel.BackColor;
            if (oldType == newBackColor) return;
            this.RunUndoTransection(() =>
            {
                this.SetMapBackUndo(newBackColor, oldType);
            }, true, true);
        }
        /// <summary>
        /// Both actions set BackColor, rebuild the cached brush, save, notify and stamp the modify
        /// time. Only the undo action re-renders, and only when bRender is true; ConfigSkinInfo
        /// passes true.
        /// </summary>
        private void SetMapBackUndo(string newBackColor, string oldType, bool bRender = false)
        {
            this.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
            {
                this.MapModel.BackColor = newBackColor;
                this.UpdateBackBrush();
                this.SaveData();
                this.MapChanged(this.MapModel);
                this.ChangeMapModifyTime(ModifyPriority.Comman);
            }, () =>
            {
                this.MapModel.BackColor = oldType;
                this.UpdateBackBrush();
                this.SaveData();
                if (bRender) this.renderMap(true);
                this.MapChanged(this.MapModel);
                this.ChangeMapModifyTime(ModifyPriority.Comman);
            });
        }

        /// <summary>
        /// An empty BackColor means no custom background, so the current skin's backColor is
        /// returned.
        /// </summary>
        public Color GetMapBack()
        {
            if (string.IsNullOrEmpty(this.MapModel.BackColor)) return this.Skin.backColor;
            return Utils.ColorFromString(this.MapModel.BackColor);
        }

        public SolidColorBrush GetMapBackBrush()
        {
            return this.backBrush;
        }
        /// <summary>
        /// Rebuilds the cached brush that GetMapBackBrush returns. It must run after BackColor or
        /// Skin changes, otherwise the cached brush keeps the old color. It then refreshes line
        /// text boxes so their background follows.
        /// </summary>
        protected void UpdateBackBrush()
        {
            var backColor = this.GetMapBack();
            this.backBrush = new SolidColorBrush(backColor);
            RefreshAllLineTextSkin();
        }

        /// <summary>
        /// Only FlowChartLineTextBox visuals in LineTextLayer are refreshed; other children are
        /// skipped.
        /// </summary>
        private void RefreshAllLineTextSkin()
        {
            foreach (Visual visual in this.LineTextLayer.Children)
            {
                if (visual is FlowChartLineTextBox lineTextbox) lineTextbox.UpdateTextBackandSkin(true);
            }
        }

        /// <summary>
        /// Sets the new skin and may clear BackColor directly on the model, outside undo. It
        /// returns [new, old] so the caller can record that change with SetMapBackUndo, or null
        /// when the mode does not reset the background or the value was already empty. The brush is
        /// then rebuilt and SkinChanged is raised.
        /// </summary>
        private List<string> setSkinData(SkinInfo skin, SkinChangeMode skinChange)
        {
            List<string> listColor = null;
            this.Skin = skin;
            // For a flow chart the background is reset even when custom settings are kept; for
            // other maps only SaveToAllWithSkinStyle resets it.
            if (skinChange == SkinChangeMode.SaveToAllWithSkinStyle || (skinChange == SkinChangeMode.SaveToAllWithAllStyle && IsFlowChart()))
            {
                // Clearing to the empty string makes GetMapBack fall back to the new skin's
                // backColor.
                var skinBack = "";
                var backColor = this.MapModel.BackColor;
                if (skinBack != backColor)
                {
                    // Undo/redo changed backcolor
                    this.MapModel.BackColor = skinBack;
                    // Listed new first, then old, which matches the parameter order of
                    // SetMapBackUndo(newBackColor, oldType).
                    listColor = new List<string> { skinBack, backColor };
                }

            }
            this.UpdateBackBrush();
            this.SkinChanged?.Invoke();
            return listColor;
        }
        /// <summary>
        /// A null skin publishes a warning message and changes nothing. Otherwise the order is:
        /// apply the skin data, store the skin index, choose layout, line type and layout helper
        /// from tabIndex, then in one undo transaction apply the background, node skins, line color
        /// and modify time. Last, the map is re-rendered and saved.
        /// </summary>
        public void ConfigSkinInfo(SkinInfo skin, int skinIndex, int tabIndex, SkinChangeMode skinChange)
        {
            if (skin == null) {
                var tMsg = new Infrastucture.EventNames.TrackedMessage("警告：皮肤数据为 null !！",
                    Infrastucture.EventNames.MessageType.Warning, null);
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(tMsg);
                return;
            }

            var listColor = this.setSkinData(skin, skinChange);

            // These model writes happen before the root null check, so the skin index and layout
            // are updated even for a map without a root node.
            this.MapModel.SkinIndex = skin.SkinIndex;
            var oldPageLayoutType = this.MapModel.LayoutType;
            // For tab indexes outside 0 to 3 the layout is left as it is, and newPageLayoutType
            // stays Vertical.
            var newPageLayoutType = PageLayoutType.Vertical;
            // Set when the layout, or for the Vertical tabs the line type, really changes. It then
            // recentres the view instead of keeping the scroll offsets. Example: Vertical with
            // LT_Indirect and tab 1 gives true; the same state with tab 0 gives false.
            var reposition = false;
            // Flow charts always use the Vertical layout with direct lines, whatever tab is
            // chosen.
            if (this.MapModel.ItemType == MMItemType.FlowChart)
            {
                this.MapModel.LayoutType = PageLayoutType.Vertical;
                this.MapModel.LineType = MMLineType.LT_Direct;
                this._layoutHelper = new FlowChartLayoutHelper();
                newPageLayoutType = PageLayoutType.Vertical;
            }
            else
            {

                switch (tabIndex)
                {
                    case 0:
                        if (this.MapModel.LayoutType != PageLayoutType.Vertical ||
                            this.MapModel.LineType != MMLineType.LT_Indirect) reposition = true;
                        this.MapModel.LayoutType = PageLayoutType.Vertical;
                        this.MapModel.LineType = MMLineType.LT_Indirect;
                        // With SaveToAllWithSkinStyle the root line type is reset to MMLineType.Default, so the map-level
                        // LineType set just above takes effect.
                        if (skinChange == SkinChangeMode.SaveToAllWithSkinStyle) (this.RootNode as MindNormalNode).SetLineType(MMLineType.Default, true, false, true);
                        this._layoutHelper = new VerticalLayoutHelper();
                        newPageLayoutType = PageLayoutType.Vertical;
                        break;
                    case 1:
                        if (this.MapModel.LayoutType != PageLayoutType.Vertical ||
                            this.MapModel.LineType != MMLineType.LT_Direct) reposition = true;
                        this.MapModel.LayoutType = PageLayoutType.Vertical;
                        this.MapModel.LineType = MMLineType.LT_Direct;
                        if (skinChange == SkinChangeMode.SaveToAllWithSkinStyle)
                            (this.RootNode as MindNormalNode).SetLineType(MMLineType.Default, true, false, true);
                        this._layoutHelper = new VerticalLayoutHelper();
                        newPageLayoutType = PageLayoutType.Vertical;
                        break;
                    case 2:
                        if (this.MapModel.LayoutType != PageLayoutType.Classical) reposition = true;
                        this.MapModel.LayoutType = PageLayoutType.Classical;
                        this.MapModel.LineType = MMLineType.LT_Curve;
                        if (skinChange == SkinChangeMode.SaveToAllWithSkinStyle)
                            (this.RootNode as MindNormalNode).SetLineType(MMLineType.Default, true, false, true);
                        this._layoutHelper = new ClassicalLayoutHelper();
                        newPageLayoutType = PageLayoutType.Classical;
                        break;
                    case 3:
                        if (this.MapModel.LayoutType != PageLayoutType.Horizontal) reposition = true;
                        this.MapModel.LayoutType = PageLayoutType.Horizontal;
                        this.MapModel.LineType = MMLineType.LT_Curve;
                        if (skinChange == SkinChangeMode.SaveToAllWithSkinStyle)
                            (this.RootNode as MindNormalNode).SetLineType(MMLineType.Default, true, false, true);
                        this._layoutHelper = new HorizentalLayoutHelper();
                        newPageLayoutType = PageLayoutType.Horizontal;
                        break;
                    default: break;
                }
            }
            // With no root the method stops here, before the undo transaction, rendering and
            // SaveData.
            if (this.RootNode == null) return;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                this.RunUndoTransection(() =>
                {
                    // listColor has two entries only when setSkinData cleared the background.
                    // Passing bRender true makes undoing that change re-render the map.
                    if (null != listColor && listColor.Count > 1) this.SetMapBackUndo(listColor[0], listColor[1], true);
                    // Old and new layout types are both passed, so the node tree sees the layout
                    // switch together with the skin.
                    this.RootNode.SetSkinInfo(skin, oldPageLayoutType, newPageLayoutType, skinChange);
                    // Clearing the root line color lets GetLineColor fall back to the new skin's
                    // lineColor.
                    if (skinChange == SkinChangeMode.SaveToAllWithSkinStyle)
                    {
                        (this.RootNode as MindNormalNode).SetLineColor(null, null, true);
                    }
                    this.ChangeMapModifyTime(ModifyPriority.Comman);
                }, true, true);
                var newScrollPoint = new Point(0, 0);

                // When the layout did not change, the current scroll offsets are reused so the
                // view does not jump.
                if (!reposition)
                {
                    // 保持位置
                    var horizontalOffset = this.ScrollView.HorizontalOffset;
                    var verticalOffset = this.ScrollView.VerticalOffset;
                    newScrollPoint = new Point(horizontalOffset, verticalOffset);
                    this.RenderWithInitPoint(newScrollPoint);
                }
                else
                {
                    //跳到根节点的位置
                    if (m_isFreeLayout)
                    {
                        this.RenderWithFocusNode(this.RootNode);
                    }
                    else
                    {
                        this.RenderWithRootNodeInCenter();
                    }
                }
                // Saved after rendering, once per call, and outside the undo transaction.
                this.SaveData();

            }, null, false);

        }

        /// <summary>
        /// Stamps the map with the priority and the current timestamp, adds the parent-path maps
        /// returned by the repository, and saves them all at once when bSave is true. The workspace
        /// modify time is updated in either case.
        /// </summary>
        private void ChangeMapModifyTime(ModifyPriority priority, bool bSave = true)
        {
            string nodeModifyTime = Utils.GetCurrentTimeStamp();
            var modifyList = new List<MapModel>();
            this.MapModel.ModifyPriority = priority;
            this.MapModel.FileModifyPriority = priority;
            this.MapModel.ModifyTime = nodeModifyTime;
            modifyList.Add(this.MapModel);

            var mapRepos = new MapRepository(this.DatabaseType);
            var parentList = mapRepos.UpdateParentPathModifyTime(this.MapModel);
            modifyList.AddRange(parentList);
            if (bSave)
            {
                // Entries that MapComparer treats as equal are dropped, so each map is written
                // only once.
                modifyList = modifyList.Distinct(new Business.BusinessModel.MapComparer()).ToList();
                mapRepos.SaveToDatabase(modifyList);
            }
            mapRepos.UpdateMapsWorkspaceModifyTime(this.MapModel, true);
        }

        /// <summary>
        /// 根据思维导图的类型 返回gallery 选择的类型
        /// </summary>
        public int GetLayoutIndex()
        {
            // The reverse of ConfigSkinInfo's tabIndex mapping: Vertical with LT_Indirect → 0,
            // Vertical with any other line type → 1, Classical → 2, Horizontal → 3, any other
            // layout → 0. For example, Vertical with LT_Curve reports 1.
            var layoutIndex = 0;
            switch (this.MapModel.LayoutType)
            {
                case PageLayoutType.Vertical:
                    if (MapModel.LineType == MMLineType.LT_Indirect)
                    {
                        layoutIndex = 0;
                    }
                    else
                    {
                        layoutIndex = 1;
                    }
                    break;
                case PageLayoutType.Classical:
                    layoutIndex = 2;
                    break;
                case PageLayoutType.Horizontal:
                    layoutIndex = 3;
                    break;
                default:
                    return 0;
            }
            return layoutIndex;
        }

        public bool EditingState()
        {
            // True when a node is being edited or at least one node is being dragged. A null
            // DraggingNodes counts as no drag.
            if (null != this.CurrentEditNode || this.DraggingNodes?.Count > 0 || (null != this.CurrentEditNode && this.CurrentEditNode.IsEditing))
            {
                return true;
            }
            return false;
        }

        public void SaveData()
        {
            // Each call creates its own repository and writes only MapModel, not node models.
            var mapRepostory = new MapRepository(this.DatabaseType);
            mapRepostory.SaveToDatabase(this.MapModel);
        }

        /// <summary>
        /// 在指定的父节点下 创建一个新的节点
        /// </summary>
        private MindBaseNode CreateNewTextNode(MindBaseNode parentNode, bool isLabelNode = false, bool isTableNode = false, MMBorderType? borderType = null)
        {
            // In a flow chart the parent argument is ignored and every new node hangs directly
            // under the root.
            if (this.MapModel.ItemType == MMItemType.FlowChart) parentNode = this.RootNode;
            // Returns null under a Label parent or while stopNewNode is set; callers must
            // handle null.
            if (parentNode.NodeModel.NodeType == MMNodeType.Label || stopNewNode) return null;
            // Type rule: Label when requested, Head1 directly under the root, Normal otherwise.
            var nodeType = MMNodeType.Normal;
            if (isLabelNode)
            {
                nodeType = MMNodeType.Label;
            }
            else if ((MMNodeType)parentNode.GetNodeType() == MMNodeType.Root)
            {
                // A direct child of the root gets Head1 type unless it is a label.
                nodeType = MMNodeType.Head1;
            }
            MindNormalNode newNode = null;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                // A folded parent is unfolded first so the new child can be shown.
                if (parentNode.Folded)
                {
                    parentNode.UnfoldSelf(false, true);
                }
                var mapModel = this.MapModel;
                NodeModel nodeModel = new NodeModel();
                nodeModel.NodeType = nodeType;
                nodeModel.MapModel = mapModel;
                nodeModel.MapIdentifier = mapModel.Identifier;

                nodeModel.SetFont(FontUtil.DefaultFontFamily.Source, (int)FontUtil.DefaultFontSize, 0);
                nodeModel.NodeString = "";

                nodeModel.ParentIdentifier = parentNode.NodeModel.Identifier;
                nodeModel.ParentNodeModel = parentNode.NodeModel;
                // A table node gets a single space as text plus one default table; other nodes
                // start with empty text.
                if (isTableNode)
                {
                    nodeModel.NodeString = " ";
                    nodeModel.TableInfos = new List<TableInfo>() { TableInfo.DefaultTableInfo() };
                }
                if (isLabelNode)
                {
                    nodeModel.Alignment = MMTextAlignment.Center;
                }
                else
                {
                    // Left is only a starting value. InitNodeCustomStyleFromParent replaces it
                    // with the source's alignment whenever a style source exists.
                    nodeModel.Alignment = MMTextAlignment.Left;
                    InitNodeCustomStyleFromParent(nodeModel, parentNode);
                }
                // Applied after the inherited style, so an explicit border type wins over the
                // copied one.
                if (null != borderType) nodeModel.BorderType = (MMBorderType)borderType;
                // The node is built and linked to its parent only as a view; AddNodeControl later
                // adds its model to the parent and the control to the map. isNewNode is read by
                // NewTextNode's final render step.
                newNode = (MindNormalNode)MindBaseNode.createNodeFromModel(MapModel, nodeModel, this.Skin, true);
                newNode.ParentNode = parentNode;
                this.isNewNode = true;
            }, null, true);

            return newNode;
        }


        /// <summary>
        /// 完整的新建一个节点，之后从函数中退出
        /// </summary>
        public MindBaseNode NewFlowChartNode(FlowChartLine line, Point initPoint)
        {
            MindBaseNode newNode = null;
            FlowChartLineModel lineModel = null;
            MindBaseNode lineStartNode = null;
            MMBorderType borderType = MMBorderType.None;
            if (null != line)
            {
                var endType = line.GetRealEndPointType();
                var location = initPoint;
                if (null != line.AttachedNode)
                {
                    lineStartNode = line.AttachedNode;
                    borderType = line.AttachedNode.NodeModel.BorderType;
                }
                DataInstanceManager.DataTransactionChangeAction(() =>
                {

                }, null, true);
            }
            return newNode;
        }
        /// <summary>
        /// 完整的新建一个节点，之后从函数中退出
        /// </summary>
        public MindBaseNode NewTextNode(MindBaseNode parentNode, bool isLabelNode = false, bool isTableNode = false, MMBorderType? borderType = null, Point? relativePos = null)
        {
            // Creates the node, sets its position, then registers three do/undo pairs: a render,
            // attaching or detaching the node and its flow line, and a final render that raises
            // CreatedNewNode. Returns null, with nothing registered, when CreateNewTextNode
            // refuses to create.
            MindBaseNode newNode = null;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                newNode = this.CreateNewTextNode(parentNode, isLabelNode, isTableNode, borderType);
                if (null == newNode) return;
                // The given position goes to both the view and the model before
                // InitRelativeLocation, which then keeps it instead of placing the node by
                // context.
                if (relativePos.HasValue)
                {
                    newNode.RelativePostion = relativePos;
                    newNode.NodeModel.RelativeLocation = relativePos;
                }

                // 创建线条的记录
                FlowChartLineModel lineModel = null;
                MindBaseNode lineStartNode = null;
                // True only for flow-chart nodes created while a flow-chart node is current. A
                // line record ending at the new node is then prepared, starting from that current
                // node.
                if (this.InitRelativeLocation(newNode))
                {
                    lineModel = new FlowChartLineModel();
                    lineModel.eID = newNode.NodeModel.identifier;
                    lineStartNode = this.FlowChartManager.CurrentNode;
                }

                this.MapModel.UndoMG.RunActionInUndoTransaction(() =>
                {
                    this.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        this.renderMap(false);

                    }, () =>
                    {
                        this.renderMap(true);
                    });

                    // 绑定函数，或者解绑函数
                    var targetNode = newNode;
                    this.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        AddNodeControl(ref targetNode, null);
                        if (null != lineModel && null != lineStartNode)
                        {
                            lineStartNode.SetFlowLineData(lineModel, true, true);
                        }

                    }, () =>
                    {
                        if (null != lineModel && null != lineStartNode)
                        {
                            lineStartNode.RemoveFlowLineData(lineModel.getID(), true, true);
                        }
                        DeleteNode(ref targetNode);
                    });

                    this.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        this.renderMap(true);
                        // Because the flag is cleared on the first run, redoing this step renders
                        // without raising CreatedNewNode again.
                        if (this.isNewNode)
                        {
                            this.isNewNode = false;
                            if (null != this.CreatedNewNode) this.CreatedNewNode(newNode);
                        }
                    }, () =>
                    {
                        this.renderMap(false);
                    });
                });
                // The new node becomes the current flow-chart node, so the next node created
                // connects from it; it is then selected and scrolled into view.
                this.FlowChartManager.CurrentNode = newNode;
                this.SelectNode(newNode);
                this.ScrollNodeToVisibleRect(newNode);

            }, null, true);
            return newNode;
        }
        /// <summary>
        ///  在新建节点时 获取时候存在父线条
        /// </summary>
        private bool InitRelativeLocation(MindBaseNode newNode)
        {
            // For FlowChartNode and FlowChartImageNode only: when the current node is one of those
            // kinds, the new node is placed relative to it using _CreatOrient, unless the model
            // already has a location, and true is returned. Otherwise the model location is copied
            // to the view and false is returned. Other node types are left unchanged.
            var nodeModel = newNode.NodeModel;
            if (newNode is FlowChartNode)
            {
                if (FlowChartManager?.CurrentNode is FlowChartNode || FlowChartManager?.CurrentNode is FlowChartImageNode)
                {
                    var curNode = FlowChartManager.CurrentNode;
                    if (null == nodeModel.RelativeLocation)
                    {
                        (newNode as FlowChartNode).UpdatePositionbyContext(curNode, this._CreatOrient);
                    }
                    else
                    {
                        (newNode as FlowChartNode).RelativePostion = (nodeModel.RelativeLocation);
                    }
                    return true;
                }
                (newNode as FlowChartNode).RelativePostion = (newNode.NodeModel.RelativeLocation);
            }
            else if (newNode is FlowChartImageNode)
            {
                if (FlowChartManager?.CurrentNode is FlowChartNode || FlowChartManager?.CurrentNode is FlowChartImageNode)
                {
                    var curNode = FlowChartManager.CurrentNode;
                    if (null == nodeModel.RelativeLocation)
                    {
                        (newNode as FlowChartImageNode).UpdatePositionbyContext(curNode, this._CreatOrient);
                    }
                    else
                    {
                        (newNode as FlowChartImageNode).RelativePostion = (nodeModel.RelativeLocation);
                    }
                    return true;
                }
                (newNode as FlowChartImageNode).RelativePostion = (newNode.NodeModel.RelativeLocation);
            }
            return false;
        }

        /// <summary>
        /// 使用父节点后一个子节点的样式
        /// </summary>
        private void InitNodeCustomStyleFromParent(NodeModel nodeModel, MindBaseNode parentNode, bool isImageNode = false)
        {
            // The last child in SubNodeModels, or the parent itself when there are no children,
            // supplies alignment, border, colors and font. Image nodes copy nothing.
            NodeModel styleSourceModel = null;
            if (parentNode.NodeModel.SubNodeModels.Count > 0)
            {
                styleSourceModel = parentNode.NodeModel.SubNodeModels.Last();
            }
            else
            {
                styleSourceModel = parentNode.NodeModel;
            }
            if (null != styleSourceModel && !isImageNode)
            {
                nodeModel.Alignment = styleSourceModel.Alignment;
                nodeModel.BorderType = styleSourceModel.BorderType;
                nodeModel.BorderColor = styleSourceModel.BorderColor;
                nodeModel.ContentColor = styleSourceModel.ContentColor;
                nodeModel.FontName = styleSourceModel.FontName;
                nodeModel.FontSize = styleSourceModel.FontSize;
                nodeModel.FontStyle = styleSourceModel.FontStyle;
            }
        }
        /// <summary>
        /// Finds the parent in the tree by ParentIdentifier and does nothing if it is missing. It
        /// then places the node in free layout, stores the model under the parent, adds the control
        /// to the parent and the map, and shows children. The ref argument is never reassigned
        /// here.
        /// </summary>
        public void AddNodeControl(ref MindBaseNode baseNode, NodeIndex nodeIndex)
        {
            MindBaseNode node = baseNode;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                var nodeModel = node.NodeModel;
                node.VaildateChildNodeCollection();

                MindBaseNode super = this.RootNode.GetNodeFromNodeTree(node.NodeModel.ParentIdentifier);

                if (null == super) return;
                if (m_isFreeLayout)// 自由布局的处理~
                {
                    // Only nodes without a stored location are placed, so undo/redo and given
                    // positions are kept.
                    if (null == node.NodeModel.RelativeLocation)
                    {
                        var point = new Point();
                        // 连续在一个节点下生成子节点
                        if (null == super.LastDragChild)
                        {
                            super.SetDefaultLastDragNode();
                        }
                        if (null != super.LastDragChild)
                        {
                            var lastChild = super.LastDragChild;
                            if (lastChild.RelativePostion.HasValue)
                            {
                                var lastLocation = lastChild.NodeModel.RelativeLocation.Value;
                                // Puts the node 10 units to the right of the last dragged child.
                                // Example: last child at (100, 50) with width 80 gives (190, 50).
                                // A last child without a position leaves the point at (0, 0).
                                point = new Point(lastLocation.X + lastChild.Width + 10, lastLocation.Y);
                            }
                        }
                        // 第一个子节点  用父亲节点更新新节点的坐标
                        else if (null != super.NodeModel.RelativeLocation)
                        {
                            var RelativeLocation = super.NodeModel.RelativeLocation.Value;
                            // Centres the node under the parent, 45 units below its bottom edge.
                            // Example: parent at (0, 0), 120 wide and 40 high, with a node 80 wide
                            // gives (20, 85).
                            point = new Point(RelativeLocation.X + (super.Width - node.Width) / 2.0, RelativeLocation.Y + super.Height + 45);
                        }


                        // 副节点的默认lastDrawNode 也需要保存
                        super.LastDragChild = node;
                        // The new node becomes LastDragChild before its position is set, so the
                        // next sibling is placed to its right.
                        node.RelativePostion = point;
                        node.NodeModel.RelativeLocation = node.RelativePostion;
                    }
                }

                var nodeDataRp = new NodeRepository(this.DatabaseType);
                // A model already in the parent's list is only saved again, which keeps a node
                // that is added a second time from appearing twice in SubNodeModels.
                if (!node.ParentNode.NodeModel.SubNodeModels.Contains(nodeModel))
                {
                    nodeDataRp.AddSubModel(nodeModel, nodeIndex, node.ParentNode.NodeModel);
                }
                else
                {
                    // 之前的伪新建添加 ~ 之前添加索引 已经包含了
                    nodeDataRp.SaveToDatabase(nodeModel);
                }
                super.AddChildNode(node, nodeIndex, true);
                if (super.Folded) super.UnfoldSelf(false, true);
                node.ValidateSubNodes();
                // The image is saved before the control joins the map and loaded asynchronously
                // only after the children are shown.
                if (node is MindImageNode)
                {
                    (node as MindImageNode).SaveImage();
                }
                this.AddNode(node);
                if (!node.Folded)
                {
                    node.ShowAllChildren();
                }
                if (node is MindImageNode)
                {
                    (node as MindImageNode).LoadImageAsync();
                }
            }, null, false);
        }

        public void DeleteNode(ref MindBaseNode node)
        {
            // Clears the current flow-chart node first, so later nodes do not chain from a deleted
            // node.
            if (null != this.FlowChartManager.CurrentNode)
            {
                if (this.FlowChartManager.CurrentNode == node)
                {
                    this.FlowChartManager.CurrentNode = null;
                }
            }
            var nodeModel = node.NodeModel;
            // The ref argument is replaced by the instance found in the tree by identifier, so the
            // caller's variable points to the tree node.
            node = this.RootNode.GetNodeFromNodeTree(nodeModel.Identifier);
            var noteRepository = new NodeRepository(this.DatabaseType);
            // The model is deleted from its parent model even for the root; only the view removal
            // below is skipped for the root.
            noteRepository.Delete(nodeModel.ParentNodeModel, nodeModel);
            if (null != node.ParentNode) // root don´t have a parentNode 
            {
                node.RemoveAllChildrenFromMap();
                this.RemoveNode(node);
                node.ParentNode.RemoveChildNode(node);
                // When the deleted node was the parent's LastDragChild, a default is chosen again,
                // so free-layout placement no longer uses the removed node.
                if (null != node.ParentNode.LastDragChild && null != node.ParentNode.LastDragChild && node.ParentNode.LastDragChild == node)
                {
                    node.ParentNode.SetDefaultLastDragNode();
                }
            }
            this.HideNewBtn();
        }
    }
}

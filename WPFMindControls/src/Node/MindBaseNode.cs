/*
 * Base class for every node drawn on the mind-map or flow-chart canvas. It ties a NodeModel from
 * the data layer to on-screen geometry, child links and the buttons and lines attached to the
 * node. Position comes from DefaultPosition plus an optional RelativePostion, merged into
 * Location. CalculateTotalSize and the config*Location methods then derive Size, ContentRect and
 * button positions, which Render and RenderInContext use while recursing into unfolded children.
 * Edits to children, folding, position and line style follow one pattern: snapshot the model into
 * the file-modify check pool, change the NodeModel, optionally re-render through
 * Map.RenderWithFocusNode, then SaveData inside a DataTransactionChangeAction. For SQLite maps the
 * modify state is checked again afterwards. Many members recurse over ChildNodes and call into
 * Map, so both are expected to be set once the node is on a map.
 */
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Common;
using DAL;
using FormulaTextEditor.Render;
using Infrastucture;
using Infrastucture.EventNames;
using LayoutHelper;
using Microsoft.Practices.Prism.Events;
using MindNetCommon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPFMindControls.Data;
using WPFMindControls.FlowChart;
using WPFMindControls.Layout;
using WPFMindControls.Line;
using WPFMindControls.Map;
using WPFMindControls.Visualize;
using FileModifyCheck = Business.FileModifyCheck;

namespace WPFMindControls.Node
{
    //脑图数据节点，处理实体数据相关事件与脑图绘制的响应
    public abstract class MindBaseNode : MindVisual
    {
        protected static readonly double MarkIconMargin = 4.0;//实线和图标间距
        /// <summary>
        /// Because this value is readonly and equal to 2, CalculateTotalSize always takes its last
        /// branch. That branch adds the icon width to the content width and takes the larger of the
        /// two heights.
        /// </summary>
        protected static readonly int MarkStyle = 2;// 0:实线和图标上下摆放；1：实线和图标左右摆放；2：实线和图标左右摆放，上下居中对齐
        /// <summary>
        /// Sizes the submap and go-to-main-map buttons. calculateContentRect also uses it for the
        /// content shift when the fold button is on the left.
        /// </summary>
        protected static readonly double foldBtnSize = 13.0;
        /// <summary>
        /// Side length of the fold button, both in the constructor and in CheckHasChildren.
        /// </summary>
        protected static readonly double foldBtnSize2 = 14.0;
        /// <summary>
        /// Width and height of the formula button. configFormulaBtnLocation also uses the height to
        /// place the button above the content rectangle.
        /// </summary>
        private static readonly double formulaWidth = 15.0;
        private static readonly double formulaHeight = 15.0;
        /// <summary>
        /// Floor sizes applied in CalculateTotalSize. A measured content of 30 x 10 is stored as 50
        /// x 20 before borders and buttons are added.
        /// </summary>
        protected static readonly double _minWidth = 50.0;
        protected static readonly double _minHeight = 20.0;
        protected static readonly double _BorderRadius = 5.0;
        /// <summary>
        /// GetHoverRect inflates ContentRect by this gap on every side, so a 100 x 40 content box
        /// becomes a 106 x 46 hover box.
        /// </summary>
        protected static double _hoverGap = 3.0;
        public double SubTotleArc = 0.0;
        /// <summary>
        /// Icon geometries start null and are copied from the Map on the first ConfigGeometry call.
        /// Buttons built earlier therefore get null geometry until ConfigGeometry runs.
        /// </summary>
        private Geometry shrink_icon_geometry = null;
        private Geometry enlarge_icon_geometry = null;
        private Geometry submap_icon_geometry = null;
        private Geometry formula_icon_geometry = null;
        private Geometry gotoMainMap_icon_geometry = null;

        //chang original position for node's layout
        //this point defined for node transition animation
        protected Point _location;
        public double SubAngle = Math.PI * 2.0;
        public double SubRadius = 10.0;
        private Point _defaultPosition;
        private Point? _relativePostion;
        /// <summary>
        /// Side of the node that holds the fold button. It decides where the extra width or height
        /// goes in CalculateTotalSize and where the button and the NeedCut label are drawn.
        /// </summary>
        private FoldBtnPosition _foldBtnPosition;
        /// <summary>
        /// Page number shown in the label drawn by RenderInContext when NeedCut is set.
        /// </summary>
        public int PrintPageIndex = 0;
        public bool DisableRender = false;
        public MindBaseNode LeftChild = null;
        public MindBaseNode RightChild = null;
        /// <summary>
        /// Set by SetDefaultLastDragNode to the last entry of ChildNodes, or null when there are no
        /// children.
        /// </summary>
        internal MindBaseNode LastDragChild = null;
        /// <summary>
        /// Backing field for Folded. IsShowFoldBtn reads it directly.
        /// </summary>
        private bool m_folded;
        /// <summary>
        /// Full ordered list of children used for rendering and recursion. LeftChildren and
        /// RightChildren split the same nodes by side, and ValidateSubNodes rebuilds that split
        /// only for the root from the model's LeftNodeIDs and RightNodeIDs.
        /// </summary>
        public List<MindBaseNode> ChildNodes;
        public List<MindBaseNode> RightChildren;
        public List<MindBaseNode> LeftChildren;
        public MindBaseNode ParentNode;
        public double Weight;
        private VisualButton m_foldBtn;
        /// <summary>
        /// Clamped content size stored by CalculateTotalSize. The config*Location methods recompute
        /// layout only once both sides are above zero, which means CalculateTotalSize must already
        /// have been called with a measured size.
        /// </summary>
        protected Size m_contentSize;
        /// <summary>
        /// Read by CalculateTotalSize. It stays 0 x 0 unless a subclass assigns it, in which case
        /// it adds width beside the content.
        /// </summary>
        protected Size m_iconsSize;

        /// <summary>
        /// Implemented by each node kind to apply a new skin. It receives the old and new page
        /// layout so the subclass can react to a layout switch.
        /// </summary>
        public abstract void SetSkinInfo(SkinInfo skinInfo, PageLayoutType oldPageLayoutType, PageLayoutType newPageLayoutType, SkinChangeMode skinChange);

        #region PropertyHelper

        /// <summary>
        /// Created in the constructor. GetNodePath writes its StrategyLevel and PathNum each time
        /// it builds the numbering prefix.
        /// </summary>
        public NodeLevelPath NodePath { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// In free layout, IsShowFoldBtn shows the fold button of an unfolded node only while this
        /// flag is set.
        /// </summary>
        public bool Horvered { get; set; }//when mouse point is over the node ,will be true;
        public VisualRank RankBox { get; set; }//rank level of the node
        /// <summary>
        /// The setter truncates both coordinates toward zero, so (10.7, -3.2) becomes (10, -3). It
        /// then recomputes Location and moves ContentRect, keeping ContentRect's size.
        /// </summary>
        public Point DefaultPosition
        {
            get
            {
                return _defaultPosition;
            }
            set
            {
                _defaultPosition = new Point((int)value.X, (int)value.Y);
                setLocation();
                calculateContentRect();
            }
        }
        public Point PreLayoutPoint { get; set; }//预布局返回的坐标

        //set by user's direct dragging operation, it will replace the _defaultPosition
        //used in 3 cases:1,used in left-layout to tell a node whether or not it need to be shown at the left node; 2,for free layout mode;3,for freefloat edit node
        public Point? RelativePostion
        {
            get
            {
                return _relativePostion;
            }
            set
            {
                if (value.HasValue)
                {
                    // The HasValue check above makes the fallback unreachable, so p2 is always the
                    // passed point.
                    Point p2 = value ?? new Point();
                    _relativePostion = new Point((int)p2.X, (int)p2.Y);
                }
                else
                {
                    _relativePostion = null;
                }
                setLocation();
                calculateContentRect();
            }
        }
        /// <summary>
        /// Walks the subtree depth-first and reloads each descendant image node by its ID. The node
        /// the method is called on is not reloaded itself.
        /// </summary>
        internal void LoadAllChildrenImageByID()
        {
            if (this.ChildNodes != null && this.ChildNodes.Count > 0)
            {
                foreach (MindBaseNode subNode in this.ChildNodes)
                {
                    if (subNode is MindImageNode)
                    {
                        (subNode as MindImageNode).LoadImageWithID();
                    }
                    subNode.LoadAllChildrenImageByID();
                }
            }
        }

        //作用：修改默认坐标及相对坐标后，设置节点的绘图坐标
        //此处重新设置节点的XY坐标
        private void setLocation()
        {
            if (_relativePostion.HasValue)
            {
                Point p2 = _relativePostion ?? new Point();
                if (FreeLayoutHelper.FreeLayoutEnable)
                {
                    _location = new Point((int)p2.X, (int)p2.Y);
                }
                else
                {
                    _location = new Point((int)(p2.X + this._defaultPosition.X), (int)(p2.Y + this._defaultPosition.Y));
                }
            }
            else
            {
                _location = new Point((int)this._defaultPosition.X, (int)this._defaultPosition.Y);
            }
        }

        public bool HasChangeIndex { get; set; }
        public Point Location
        {
            get
            {
                return _location;
            }
        }

        //only free layout ，更新函数UpdateLocationWithFreeLayoutStyleRecursive的辅助功能函数
        //为什么要区分firstchange，自由布局情况下，相对坐标目前应该是只需要赋值一次，在此事件之前其他事件已经赋值，数据已保存，避免此处因没有相对坐标时修改相对坐标，以防后期维护导致数据不一致的问题
        private void UpdateLocationWithFreeLayoutStyle(bool firstChange)
        {
            if (!FreeLayoutHelper.FreeLayoutEnable)
            {
                RelativePostion = null;
                return;
            }

            if (firstChange)
            {
                // In free layout the RelativePostion setter copies this point straight into
                // Location, so the node stays where it was drawn.
                RelativePostion = new Point?(Location);
                NodeModel.RelativeLocation = new Point?(Location);
                this.SaveData();
            }
            else
            {
                RelativePostion = NodeModel.RelativeLocation;
            }
        }

        //本方法仅用于自由布局更新相对坐标设置
        public void UpdateLocationWithFreeLayoutStyleRecursive(bool firstChange)
        {
            this.UpdateLocationWithFreeLayoutStyle(firstChange);
            if (this.ChildNodes != null)
            {
                foreach (MindBaseNode subNode in this.ChildNodes)
                {
                    // Children of a folded node receive firstChange false, so they reload their
                    // stored relative points instead of capturing positions that were never laid
                    // out. The folded node itself still captures its own position.
                    subNode.UpdateLocationWithFreeLayoutStyleRecursive(firstChange && !Folded);
                }
            }
        }


        //保存node model的子节点到view model的子节点一致 ？
        internal bool VaildateChildNodeCollection()
        {
            if (this.NodeModel != null)
            {
                int count1 = (this.NodeModel.SubNodeIdentifiers == null) ? 0 : (this.NodeModel.SubNodeIdentifiers.Count);
                int count2 = (this.ChildNodes == null) ? 0 : (this.ChildNodes.Count);
                if (count1 < count2)
                {
                    if (count1 == 0)
                    {
                        this.ChildNodes = new List<MindBaseNode>();
                    }
                    else
                    {
                        // Iterating a ToList copy lets entries be removed from ChildNodes inside
                        // the loop without invalidating the enumerator.
                        foreach (MindBaseNode node in this.ChildNodes.ToList())
                        {
                            if (node.NodeModel == null || !this.NodeModel.SubNodeIdentifiers.Contains(node.NodeModel.identifier))
                            {
                                //此时需要对该节点进行全面的相对坐标更新
                                this.ChildNodes.Remove(node);
                            }
                        }
                    }
                }
                else if (count1 > count2)//这种情况无法处理，简单判定失败返回，在调用方进行完全重加载
                {
                    return false;
                }

                // The fold button depends on the model's child count, so it is re-evaluated after
                // the lists are brought into line.
                this.CheckHasChildren();
                return true;
            }
            return false;
        }

        //更新相对坐标并立刻保存数据，仅用于拖动节点后相对坐标需要进行一次统一的赋值应用
        public void SavePointToRelativePosition(Point? point)
        {
            this.RelativePostion = point;
            this.NodeModel.RelativeLocation = point;
            this.SaveData();
        }


        //下一方法的辅助函数，不要忘记赋值保存！避免代码错误，引起数据不一致
        private void SaveRelativePositionRecursive(bool ignoreFoldedNode)
        {
            this.NodeModel.RelativeLocation = this.RelativePostion;
            this.SaveData();

            if ((ignoreFoldedNode && this.Folded) || this.ChildNodes == null)
            {
                return;
            }

            foreach (MindBaseNode subNode in this.ChildNodes)
            {
                subNode.SaveRelativePositionRecursive(ignoreFoldedNode);
            }
        }

        /// <summary>
        /// The whole recursive save of this node and its subtree runs inside one
        /// DataTransactionChangeAction call.
        /// </summary>
        public void SaveAllChildrenRelativePosition(bool ignoreFoldedNode)
        {
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                this.SaveRelativePositionRecursive(ignoreFoldedNode);
            });
        }
        public Size Size { get; set; }
        public double R { get; set; }
        public Rect ContentRect { get; set; }
        /// <summary>
        /// Width and Height come from Size, which includes the fold button. ContentRight and
        /// ContentBottom below come from ContentRect, which excludes it.
        /// </summary>
        public double Width
        {
            get
            {
                return this.Size.Width;
            }
        }
        public double Height
        {
            get
            {
                return this.Size.Height;
            }
        }
        public double Left
        {
            get
            {
                return this.Location.X;
            }
        }
        public double Top
        {
            get
            {
                return this.Location.Y;
            }
        }
        public double ContentRight
        {
            get
            {
                return ContentRect.X + ContentRect.Width;
            }
        }
        public double ContentBottom
        {
            get
            {
                return this.ContentRect.Y + this.ContentRect.Height;
            }
        }
        /// <summary>
        /// A node whose model has an empty ParentIdentifier, meaning the root, always reads back
        /// false whatever is assigned. With a null NodeModel the assigned value is kept.
        /// </summary>
        public bool Folded
        {

            get
            {
                return this.m_folded;
            }
            set
            {
                this.m_folded = value;
                if (this.NodeModel != null && string.IsNullOrEmpty(this.NodeModel.ParentIdentifier))
                {
                    this.m_folded = false;
                }
            }
        }

        public bool ContainSubmap
        {
            get
            {
                // Needs a non-null NodeModel. True when the model holds at least one content map,
                // which is when the submap button is created.
                return this.NodeModel.ContentMapModels != null && this.NodeModel.ContentMapModels.Count > 0;
            }
        }

        public bool CanGotoMainMap
        {
            get
            {
                // True only for the root node of a map whose MapModel has a SourceNodeModel. That
                // is the case where the go-to-main-map button is shown.
                return this.NodeModel.MapModel.SourceNodeModel != null && this.NodeModel.MapModel.RootNodeIdentifier.Equals(this.NodeModel.Identifier);
            }
        }

        /// <summary>
        /// Recomputed only in CheckCanInsertFormula, where it becomes true only for the map's
        /// CurrentEditNode.
        /// </summary>
        private bool CanInsertFormula { get; set; }
        public bool Moving { get; set; }
        public bool NeedCut { get; set; }
        public NodeModel NodeModel { get; set; }
        public SkinInfo Skin { get; set; }
        public MindMap Map { get; set; }
        public Point margin { get; set; }
        public LayoutPostionUtil LayoutPosiUtil { get; set; }
        public int Level { get; set; }

        /// <summary>
        /// Math.Round uses round-half-to-even by default, so 2.5 gives 2 and 3.5 gives 4 before the
        /// integer cast.
        /// </summary>
        public static Point MakePoint(double x, double y)
        {
            x = Math.Round(x);
            y = Math.Round(y);
            return new Point((int)x, (int)y);
        }

        public VisualButton FoldedBtn
        {
            get
            {
                return m_foldBtn;
            }
            set
            {
                m_foldBtn = value;
            }
        }

        public VisualButton SubmapBtn { get; set; }
        public VisualButton FormulaBtn { get; set; }
        public VisualButton GotoMainMapBtn { get; set; }

        /// <summary>
        /// Changing the side immediately re-runs configFoldBtnLocation, so Size, ContentRect and
        /// the button position follow the new side.
        /// </summary>
        public FoldBtnPosition FoldBtnPosition
        {
            get
            {
                return _foldBtnPosition;
            }
            set
            {
                _foldBtnPosition = value;
                configFoldBtnLocation();
            }
        }
        #endregion

        /// <summary>
        /// Adds the offset to the current relative point: relative (30, 40) with offset (5, -10)
        /// becomes (35, 30). The model is written and saved only when needSaveData is set. Without
        /// a relative point the call only logs an error.
        /// </summary>
        public void UpdateRelativePositionWithOffset(Point offset, Boolean needSaveData = false, int ignoreDistance = 10)
        {
            if (!this.RelativePostion.HasValue)
            {
                Logger.LogError("出错了，节点相对坐标无值", null);
                return;
            }
            Point targetLocation = this.RelativePostion.Value;
            targetLocation = new Point(targetLocation.X + offset.X, targetLocation.Y + offset.Y);
            this.RelativePostion = targetLocation;
            if (needSaveData)
            {
                this.NodeModel.RelativeLocation = this.RelativePostion;
                this.SaveData();
            }
        }

        /// <summary>
        /// Clamps the caller's offset so the relative point cannot go below zero. Relative (30, 40)
        /// with offset (-50, 10) gives offset.X = -30, so X lands on 0 and Y is left alone.
        /// </summary>
        internal void CheckIfOffsetIsOutBorder(ref Point offset)
        {
            if (!this.RelativePostion.HasValue)
            {
                Logger.LogError("出错了，节点相对坐标无值", null);
                return;
            }
            Point targetOffset = this.RelativePostion.Value;
            if (targetOffset.X + offset.X < 0)
            {
                offset.X = -targetOffset.X;
            }
            if (targetOffset.Y + offset.Y < 0)
            {
                offset.Y = -targetOffset.Y;
            }
        }

        public void UpdateRelativePositionWithDrag(Point offset, Point dragStart, Boolean needSaveData = false, int ignoreDistance = 10)
        {
            if (!this.RelativePostion.HasValue)
            {
                Logger.LogError("出错了，节点相对坐标无值", null);
                return;
            }
            Point targetLocation = this.RelativePostion.Value;
            // The new point is dragStart plus offset. The current relative value only has to
            // exist; it does not feed into the result.
            targetLocation = new Point(dragStart.X + offset.X, dragStart.Y + offset.Y);
            this.RelativePostion = targetLocation;
            if (needSaveData)
            {
                this.NodeModel.RelativeLocation = this.RelativePostion;
                this.SaveData();
            }
        }

        /// <summary>
        /// Shifts every descendant, not this node, in post-order: a child's own subtree is moved
        /// before the child itself. Nodes in movedNodes are skipped and each other node saves
        /// immediately. Descendants of a skipped node are still shifted.
        /// </summary>
        public void UpdateAllChildrenRelaPositionWithOffset(Point offset, List<MindBaseNode> movedNodes = null)
        {

            if (this.ChildNodes != null && this.ChildNodes.Count > 0)
            {
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    childNode.UpdateAllChildrenRelaPositionWithOffset(offset,movedNodes);
                    if (movedNodes==null || !movedNodes.Contains(childNode)) {
                        childNode.UpdateRelativePositionWithOffset(offset, true);
                    }
                }
            }
        }

        public void UpdateRelativePositionWithUndo(Point? relativePosition)
        {
            // The old value is captured before the undo entry is built, so the undo action
            // restores the position from before this call.
            Point? oldRelativePostion = this.RelativePostion;
            // Hands the undo manager a do action and an undo action. Each one updates the view,
            // copies to the model and saves.
            this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
            {
                this.RelativePostion = relativePosition;
                this.NodeModel.RelativeLocation = this.RelativePostion;
                this.SaveData();
            }, () =>
            {
                this.RelativePostion = oldRelativePostion;
                this.NodeModel.RelativeLocation = this.RelativePostion;
                this.SaveData();
            });
        }

        public void ClearRelativePostionRecursive()
        {
            // The root keeps its relative position. Every other node in the subtree clears its own
            // with a separate undo entry.
            if (this.ParentNode != null)
            {
                this.UpdateRelativePositionWithUndo(null);
            }

            if (this.ChildNodes != null && this.ChildNodes.Count > 0)
            {
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    childNode.ClearRelativePostionRecursive();
                }
            }
        }

        public MindBaseNode GetNodeByModel(NodeModel nodeModel)
        {
            return this.GetNodeByModelIdentifier(nodeModel.Identifier);
        }

        /// <summary>
        /// Depth-first, pre-order search from this node that returns the first match. It returns
        /// null for a null or empty identifier, and ChildNodes must be non-null at every level.
        /// </summary>
        public MindBaseNode GetNodeByModelIdentifier(string Identifier)
        {
            if (string.IsNullOrEmpty(Identifier))
            {
                return null;
            }
            if (this.NodeModel.Identifier.Equals(Identifier))
            {
                return this;
            }
            foreach (MindBaseNode node in this.ChildNodes)
            {
                MindBaseNode findNode = node.GetNodeByModelIdentifier(Identifier);
                if (findNode != null)
                {
                    return findNode;
                }
            }
            return null;
        }


        /// <summary>
        /// Follows ParentNode links upward and returns the topmost node, which is this node when it
        /// has no parent.
        /// </summary>
        internal MindBaseNode GetRootNode()
        {
            MindBaseNode node = this.ParentNode;
            MindBaseNode lastNode = this;
            while (node != null)
            {
                lastNode = node;
                node = node.ParentNode;
            }
            return lastNode;
        }

        internal bool IsRootNode()
        {
            MindBaseNode node = GetRootNode();
            if (node != this)
            {
                return false;
            }
            return true;
        }

        public MindBaseNode(NodeModel nodeModel, SkinInfo skin)
        {
            // Runs before ChildNodes and FoldedBtn exist, so the first setLocation and
            // calculateContentRect calls see no fold button.
            this.DefaultPosition = new Point(0.0, 0.0);
            this.ChildNodes = new List<MindBaseNode>();
            this.LeftChildren = new List<MindBaseNode>();
            this.RightChildren = new List<MindBaseNode>();
            this.NodePath = new NodeLevelPath(this);
            // A root model (no parent identifier or parent model) is forced to HideSubNode = false
            // before Folded is read from it, so a root never starts folded.
            if (string.IsNullOrEmpty(nodeModel.ParentIdentifier) || nodeModel.ParentNodeModel == null)
            {
                nodeModel.HideSubNode = false;
            }
            this.NodeModel = nodeModel;
            this.Folded = nodeModel.HideSubNode;
            this.Skin = skin;
            // Only non-root nodes whose model has children get a fold button. At this point the
            // geometries are still null and the button is not yet added to any map.
            if (this.NodeModel.SubNodeModels.Count > 0 && !string.IsNullOrEmpty(this.NodeModel.ParentIdentifier))
            {
                this.FoldedBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(foldBtnSize2, foldBtnSize2)), this.shrink_icon_geometry, this.enlarge_icon_geometry, MindMap.VisualButtonBrush, this.Folded);
                this.FoldedBtn.Tag = this;
            }
            if (this.ContainSubmap)
            {
                this.SubmapBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(foldBtnSize, foldBtnSize)), this.submap_icon_geometry, null, MindMap.SubmapBtnForeBrush, false);
                this.SubmapBtn.BackColor = MindMap.SubmapBtnBackBrush;
                this.SubmapBtn.Tag = this;
            }
            if (this.CanGotoMainMap)
            {
                this.GotoMainMapBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(foldBtnSize, foldBtnSize)), this.submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                this.GotoMainMapBtn.Tag = this;
            }
            if (this.CanInsertFormula)
            {
                this.FormulaBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(formulaWidth, formulaHeight)), this.submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                this.FormulaBtn.Tag = this;
            }
        }

        /// <summary>
        /// Remembers the last child as the default drag target, or null when there are no children.
        /// </summary>
        public void SetDefaultLastDragNode()
        {
            if (ChildNodes != null && ChildNodes.Count > 0)
            {
                LastDragChild = ChildNodes.Last<MindBaseNode>();
            }
            else
            {
                LastDragChild = null;
            }
        }
        /// <summary>
        /// For image nodes attached to a visual parent, an async load starts when the node overlaps
        /// preloadArea and either was outside it on the previous pass or has not finished loading.
        /// The visibility flag is then updated. Every child is visited whether or not this node is
        /// folded.
        /// </summary>
        public void LoadNodeImage(Rect preloadArea)
        {
            if (this.VisualParent != null && this is MindImageNode)
            {
                MindImageNode miNode = this as MindImageNode;
                Rect nodeRect = new Rect(miNode.Location, miNode.Size);
                if (preloadArea.IntersectsWith(nodeRect))
                {
                    if (!miNode.ImageIsInVisualArea || !miNode.GetImageLoadedState())
                    {
                        miNode.LoadImageAsync();
                    }
                    miNode.ImageIsInVisualArea = true;
                }
                else
                {
                    miNode.ImageIsInVisualArea = false;
                }
            }
            foreach (MindBaseNode node in this.ChildNodes)
            {
                node.LoadNodeImage(preloadArea);
            }
        }

        /// <summary>
        /// Starts async loading for every image node in the subtree, ignoring fold state and
        /// visibility.
        /// </summary>
        public void LoadAllNodeImage()
        {
            if (this is MindImageNode)
            {
                (this as MindImageNode).LoadImageAsync();
            }
            foreach (MindBaseNode node in this.ChildNodes)
            {
                node.LoadAllNodeImage();
            }
        }

        /// <summary>
        /// Keeps the fold button in step with the model: it exists and is registered with the Map
        /// only for a non-root node with model children. Otherwise it is taken off the Map and
        /// dropped. Called after any change to the child lists.
        /// </summary>
        protected void CheckHasChildren()
        {
            if (this.NodeModel.SubNodeModels.Count > 0 && !string.IsNullOrEmpty(this.NodeModel.ParentIdentifier))
            {
                if (this.FoldedBtn == null)
                {
                    this.FoldedBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(foldBtnSize2, foldBtnSize2)), this.shrink_icon_geometry, this.enlarge_icon_geometry, MindMap.VisualButtonBrush, this.Folded);
                }
                if (this.Map != null)
                {
                    this.Map.AddVisual(this.FoldedBtn, true);
                }
                this.FoldedBtn.Tag = this;
            }
            else
            {
                if (this.Map != null && this.FoldedBtn != null)
                {
                    this.Map.RemoveVisual(this.FoldedBtn);
                }
                this.FoldedBtn = null;
            }
        }

        /// <summary>
        /// Same pattern for the submap button, driven by ContainSubmap.
        /// </summary>
        public void CheckHasSubmap()
        {
            if (this.ContainSubmap)
            {
                if (this.SubmapBtn == null)
                {
                    this.SubmapBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(foldBtnSize, foldBtnSize)), this.submap_icon_geometry, null, MindMap.SubmapBtnForeBrush, false);
                    this.SubmapBtn.BackColor = MindMap.SubmapBtnBackBrush;
                }
                if (this.Map != null)
                {
                    this.Map.AddVisual(this.SubmapBtn, true);
                }
                this.SubmapBtn.Tag = this;
            }
            else
            {
                if (this.Map != null && this.SubmapBtn != null)
                {
                    this.Map.RemoveVisual(this.SubmapBtn);
                }
                this.SubmapBtn = null;
            }
        }

        /// <summary>
        /// Same pattern for the go-to-main-map button, driven by CanGotoMainMap.
        /// </summary>
        public void CheckCanGotoMainMap()
        {
            if (this.CanGotoMainMap)
            {
                if (this.GotoMainMapBtn == null)
                {
                    this.GotoMainMapBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(foldBtnSize, foldBtnSize)), this.submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                }
                if (this.Map != null)
                {
                    this.Map.AddVisual(this.GotoMainMapBtn, true);
                }
                this.GotoMainMapBtn.Tag = this;
            }
            else
            {
                if (this.Map != null && this.GotoMainMapBtn != null)
                {
                    this.Map.RemoveVisual(this.GotoMainMapBtn);
                }
                this.GotoMainMapBtn = null;
            }
        }

        /// <summary>
        /// Without a Map nothing changes. Otherwise only the node that is the map's CurrentEditNode
        /// gets and registers a formula button, and every other node loses its button.
        /// </summary>
        public void CheckCanInsertFormula()
        {
            if (this.Map == null)
            {
                return;
            }
            this.CanInsertFormula = (this.Map.CurrentEditNode == this);
            if (this.CanInsertFormula)
            {
                if (this.FormulaBtn == null)
                {
                    this.FormulaBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(formulaWidth, formulaHeight)), this.submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                }
                this.Map.AddVisual(this.FormulaBtn, true);
                this.FormulaBtn.Tag = this;
            }
            else
            {
                if (this.FormulaBtn != null)
                {
                    this.Map.RemoveVisual(this.FormulaBtn);
                }
                this.FormulaBtn = null;
            }
        }
        #region 布局计算

        public Size CalculateTotalSize(Size contentSize)
        {
            Size totalSz = new Size(0.0, 0.0);
            // Clamping to the minimums happens here, and the clamped value is stored. Later calls
            // with m_contentSize therefore reproduce the same result.
            this.m_contentSize = new Size(Math.Max(_minWidth, contentSize.Width), Math.Max(_minHeight, contentSize.Height));
            double maxWidth = Math.Max(this.m_contentSize.Width, this.m_iconsSize.Width);
            double maxHeight = this.m_contentSize.Height + this.m_iconsSize.Height;
            // Example with content 80 x 30 and icons 20 x 16, in the side-by-side branch used
            // while MarkStyle is 2: width is 80 + 20 = 100 and height is max(30, 16) = 30.
            if (MarkStyle == 0)
            {
                maxWidth = Math.Max(this.m_contentSize.Width, this.m_iconsSize.Width);
                maxHeight = this.m_contentSize.Height + this.m_iconsSize.Height;
            }
            else if (MarkStyle == 1)
            {
                maxWidth = Math.Max(this.m_contentSize.Width, this.m_iconsSize.Width);
                if (RankBox != null)
                {
                    maxHeight = this.m_contentSize.Height + MarkIconMargin;
                }
            }
            else
            {
                maxWidth = this.m_contentSize.Width + this.m_iconsSize.Width;
                maxHeight = Math.Max(this.m_contentSize.Height, this.m_iconsSize.Height);
            }
            // Continuing with 100 x 30 and margin (5, 4): None gives 110 x 38, Circle gives about
            // 141.4 x 42.4, Ellipes gives about 104.4 x 104.4, Parallelogram gives 122 x 38 and
            // Diamend gives 200 x 60. SpecialCircle gives 100 x 40, because 10% of min(100, 120)
            // is added to the height.
            switch (this.NodeModel.BorderType)
            {
                case MMBorderType.None:
                    totalSz = new Size(maxWidth + this.margin.X * 2.0, maxHeight + this.margin.Y * 2.0);
                    break;
                case MMBorderType.Circle:
                    {
                        double sub = Math.Sqrt(2);
                        totalSz = new Size(maxWidth * sub, maxHeight * sub);
                        break;
                    }

                case MMBorderType.Ellipes:
                    {
                        // Both sides take the diagonal of the content box: sqrt(100^2 + 30^2) is
                        // about 104.4.
                        double radius = Math.Sqrt(maxWidth * maxWidth + maxHeight * maxHeight);
                        totalSz = new Size(radius, radius);
                        break;
                    }

                case MMBorderType.Parallelogram:
                    // Widens by the content height minus twice the vertical margin: 100 + 30 - 8 =
                    // 122.
                    totalSz = new Size(maxWidth + maxHeight - this.margin.Y * 2.0, maxHeight + this.margin.Y * 2.0);
                    break;

                case MMBorderType.Diamend:
                    {
                        double sub = 2;
                        totalSz = new Size(maxWidth * sub, maxHeight * sub);
                        break;
                    }
                case MMBorderType.SpecialCircle:
                    {
                        // 圆形的直接 
                        double direactWidth = Math.Min(maxWidth, 120);
                        totalSz = new Size(maxWidth, maxHeight + direactWidth * 0.1);
                        break;
                    }
                default:
                    totalSz = new Size(maxWidth + this.margin.X * 2.0, maxHeight + this.margin.Y * 2.0);
                    break;
            }
            // ContentRect takes the border-adjusted size before the fold button is added. From
            // here on ContentRect excludes the button and the returned Size includes it.
            this.ContentRect = new Rect(this.Location, totalSz);
            if (this.FoldedBtn != null)
            {
                PageLayoutType layoutType = this.NodeModel.MapModel.LayoutType;
                switch (this.FoldBtnPosition)
                {
                    case FoldBtnPosition.Left:
                        // With the button on the left, the content starts one button width to the
                        // right of Location, and the total grows by that width (14 for a standard
                        // fold button).
                        this.ContentRect = new Rect(new Point(this.Location.X + this.FoldedBtn.Size.Width, this.Location.Y), this.ContentRect.Size);
                        totalSz.Width = totalSz.Width + this.FoldedBtn.Size.Width;
                        break;

                    case FoldBtnPosition.Right:
                        totalSz.Width = totalSz.Width + this.FoldedBtn.Size.Width;
                        break;

                    case FoldBtnPosition.Bottom:
                        totalSz.Height = totalSz.Height + this.FoldedBtn.Size.Height;
                        break;
                }
            }
            return totalSz;
        }
        #endregion



        /// <summary>
        /// 配置节点的响应区域
        /// </summary>
        protected virtual void ConfigTrackArea()
        {
        }
        /// <summary>
        /// Asks the Map for the current line type, passing null for both nodes, and looks up in the
        /// shared BaseLineHelper table whether that style attaches lines at the centre.
        /// </summary>
        protected bool IsLineCenter()
        {
           
            var lineType = this.Map.GetLineType(null, null);
            bool isCenter  = BaseLineHelper.ShareInstance().getItem(lineType).isCenter;
            return isCenter;

        }

        public abstract Point GetDrawLineStartPoint();

        public abstract Point GetDrawLineEndPoint();

        /// <summary>
        /// No button means false. Outside free layout an existing button is always shown. In free
        /// layout it is hidden when BaseLayoutHelper ignores this node's child-line layout or the
        /// map is in print mode. Otherwise it is shown when the node is folded or the mouse is over
        /// it.
        /// </summary>
        public virtual bool IsShowFoldBtn()
        {
            if (this.FoldedBtn == null)
            {
                return false;
            }
            if (!this.Map.MapModel.isFreelayout)
            {
                return true;
            }
            if (BaseLayoutHelper.IgnoreChildLineLayout(this))
            {
                return false;
            }
            if (this.Map.LayoutHelper.IsPrintMode)
            {
                return false;
            }
            if (this.m_folded)
            {
                return true;
            }
            if (!this.Horvered)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Geometries are copied from the Map only while still null, so the first non-null values
        /// stick. The fold button's corner radius is set to half its width, which makes a 14-wide
        /// button round with radius 7. Its checked state follows Folded, and its visibility follows
        /// IsShowFoldBtn.
        /// </summary>
        public void ConfigGeometry()
        {
            if (this.Map != null)
            {
                if (this.shrink_icon_geometry == null)
                {
                    this.shrink_icon_geometry = this.Map.Shrink_icon_geometry;
                }
                if (this.enlarge_icon_geometry == null)
                {
                    this.enlarge_icon_geometry = this.Map.Enlarge_icon_geometry;
                }
                if (this.submap_icon_geometry == null)
                {
                    this.submap_icon_geometry = this.Map.Submap_icon_geometry;
                }
                if (this.gotoMainMap_icon_geometry == null)
                {
                    this.gotoMainMap_icon_geometry = this.Map.GotoMainMap_icon_geometry;
                }
                if (this.formula_icon_geometry == null)
                {
                    this.formula_icon_geometry = this.Map.Formula_icon_geometry;
                }
            }

            if (this.m_foldBtn != null)
            {
                this.m_foldBtn.CornerRadius = this.m_foldBtn.Size.Width / 2.0;
                this.m_foldBtn.DefaultGeometry = this.shrink_icon_geometry;
                this.m_foldBtn.CheckedGeometry = this.enlarge_icon_geometry;
                bool showFoldBtn = this.IsShowFoldBtn();
                this.m_foldBtn.SetCheckState(this.Folded, showFoldBtn);
            }
            if (this.SubmapBtn != null)
            {
                this.SubmapBtn.DefaultGeometry = this.submap_icon_geometry;
                this.SubmapBtn.Render();
            }
            if (this.FormulaBtn != null)
            {
                this.FormulaBtn.DefaultGeometry = this.formula_icon_geometry;
                this.FormulaBtn.Render();
            }
            if (this.GotoMainMapBtn != null)
            {
                this.GotoMainMapBtn.CornerRadius = this.GotoMainMapBtn.Size.Width / 2.0;
                this.GotoMainMapBtn.DefaultGeometry = this.gotoMainMap_icon_geometry;
                this.GotoMainMapBtn.Render();
            }

            if (this.RankBox != null)
            {
                this.RankBox.Render();
            }
        }

        /// <summary>
        /// Each of the three button-placement calls recomputes Size and ContentRect first, so
        /// button positions come from the current content size. Geometry is then applied, and a
        /// parent line is created on first render.
        /// </summary>
        public virtual void Render(bool renderEditor = true)
        {
            this.configFoldBtnLocation();
            this.configSubmapBtn_GotoMainBtnLocation();
            this.configFormulaBtnLocation();
            this.ConfigGeometry();
            this.configConnectLine();
        }

        public List<MindBaseNode> SelectAllNodes(bool ignoreFolded = false)
        {
            List<MindBaseNode> nodes = new List<MindBaseNode>();
            // 流程图根节点不弹出操作菜单
            if (!this.Map.IsFlowChart() || !this.IsRootNode())
            {
                this.Select();
                nodes.Add(this);
            }

            // With ignoreFolded, a folded node is included but its subtree is not.
            if (ignoreFolded && this.Folded)
            {
                return nodes;
            }
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                nodes.AddRange(childNode.SelectAllNodes(ignoreFolded));
            }
            return nodes;
        }

        /// <summary>
        /// Draws this node's attached lines, plus the label of each flow-chart line. It then
        /// recurses into children unless this node is folded or cut for printing. Children are
        /// always called with bAttachLine true.
        /// </summary>
        public virtual void RenderLineInContext(DrawingContext context, Boolean bAttachLine = true)
        {
            //渲染连线要在绘制内容框之前，否则连线显示不对
            if (AttachLine != null && bAttachLine)
            {
                foreach (MindLine attachLine in AttachLine)
                {
                    attachLine.RenderInContext(context);
                    FlowChartLine flLine = attachLine as FlowChartLine;
                    if (flLine != null)
                    {
                        flLine.LineText.RenderInContext(context);
                    }
                }
            }

            // 折叠节点处理
            if (!this.Folded && !this.NeedCut)
            {
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    childNode.RenderLineInContext(context);
                }
            }
        }

        public virtual void RenderInContext(DrawingContext context,bool bShapeShadow = true)
        {
            // Geometry is configured first so the fold, submap and go-to-main-map buttons draw
            // with current icons.
            this.ConfigGeometry();
            if (this.IsShowFoldBtn())
            {
                if (this.FoldedBtn != null)
                {
                    this.configFoldBtnLocation();
                    this.FoldedBtn.RenderInContext(context, Folded);
                }
                else
                {
                    //指定父节点但是没有子节点时,作为添加节点按钮
                    if (ChildNodes.Count > 0 && ParentNode != null)
                    {
                        // A button created here is not registered with the Map or tagged, unlike
                        // the one made in CheckHasChildren.
                        this.FoldedBtn = new VisualButton(new Rect(new Point(0.0, 0.0), new Size(foldBtnSize2, foldBtnSize2)), this.shrink_icon_geometry, this.enlarge_icon_geometry, MindMap.VisualButtonBrush, this.Folded);
                        this.configFoldBtnLocation();
                        this.FoldedBtn.RenderInContext(context, Folded);
                    }
                }
            }
            this.configSubmapBtn_GotoMainBtnLocation();
            if (this.SubmapBtn != null)
            {
                this.SubmapBtn.RenderInContext(context,false);
            }
            if (this.GotoMainMapBtn != null)
            {
                this.GotoMainMapBtn.RenderInContext(context, false);
            }
            
            // For a node cut at a page boundary, a rounded label with the target page number is
            // drawn next to the node instead of its subtree.
            if (this.NeedCut)
            {
                var matDrawer = NodeRender.GetInstance().MaterialDrawer;
                Typeface typeface = NodeRender.GetInstance().DefaultDrawer.Typeface;
                FormattedText formattedText = new FormattedText("跳至页码" + PrintPageIndex.ToString(), Thread.CurrentThread.CurrentCulture, FlowDirection.LeftToRight, typeface, 12d, Brushes.White);
                // The box is the measured text plus 1, widened by 12 and heightened by 6 for
                // padding. Text 60 x 16 gives a 73 x 23 box with corner radius 11.5.
                double fHeight = (int)formattedText.Height + 1;
                double fWidth = (int)formattedText.Width + 1 + 12;
                double dHeight = fHeight + 6;
                Rect fRect = new Rect();
                if (this.Map != null)
                {
                    // Left and Right place the box beside the content and centre it vertically,
                    // for example 8 px lower than the top for content 40 high and a 23-high box.
                    // Bottom and the default place it centred 2 px below the content. Without a
                    // Map the rectangle stays empty at the origin.
                    switch (_foldBtnPosition)
                    {
                        case FoldBtnPosition.Left:
                            fRect = new Rect((int)(ContentRect.Location.X - fWidth), (int)(this.ContentRect.Location.Y - (dHeight - this.ContentRect.Height) / 2), fWidth, dHeight);
                            break;
                        case FoldBtnPosition.Right:
                            fRect = new Rect((int)ContentRect.Right, (int)(this.ContentRect.Location.Y - (dHeight - this.ContentRect.Height) / 2), fWidth, dHeight);
                            break;
                        case FoldBtnPosition.Bottom:
                            fRect = new Rect((int)(this.ContentRect.Location.X - (fWidth - this.ContentRect.Width) / 2), (int)(this.ContentRect.Bottom + 2), fWidth, dHeight);
                            break;
                        default:
                            fRect = new Rect((int)(ContentRect.Location.X - (fWidth - this.ContentRect.Width) / 2), (int)(ContentRect.Bottom + 2), fWidth, dHeight);
                            break;
                    }
                }
                // Guidelines half a pixel outside the box keep its edges aligned to device pixels.
                context.PushGuidelineSet(this.GenerateGuidelines(fRect.Location, fRect.Size));
                // Alpha 200 gives a mostly opaque dark grey background. Freezing lets WPF skip
                // change tracking on the brush.
                SolidColorBrush segmentPageTextBrush = new SolidColorBrush(Color.FromArgb(200, 51, 51, 51));
                if (segmentPageTextBrush.CanFreeze) segmentPageTextBrush.Freeze();
                matDrawer.DrawRoundedRectangle(fRect, dHeight / 2, segmentPageTextBrush, null, context);
                Point textLocation = new Point(fRect.X + 6, fRect.Y + 3);
                context.DrawText(formattedText, textLocation);
            }

            // 折叠节点处理
            if (!this.Folded && !this.NeedCut)
            {
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    childNode.RenderInContext(context,bShapeShadow);
                }
            }
        }

        //渲染节点，及节点下的所有节点
        public virtual void RenderRecursive()
        {
            this.Render();
            if (this.ChildNodes.Count > 0 && !Folded)
            {
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    childNode.RenderRecursive();
                }
            }
        }

        public virtual void OnClick()
        {
        }

        public virtual void Select()
        {
            this.Selected = true;
        }

        public virtual void UnSelect()
        {
            this.Selected = false;
        }

        public virtual void Hover()
        {
            this.Horvered = true;
        }

        public virtual void UnHover()
        {
            this.Horvered = false;
        }

        protected void AddChildNodeModel(NodeModel newNodeModel, NodeIndex nodeIndex)
        {
            // The parent model is snapshotted before the change so the file-modify check can
            // compare against it later.
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            NodeRepository nodeRepository = new NodeRepository(this.Map.DatabaseType);
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                // Adding is skipped when the model already lists the new child, so calling twice
                // does not duplicate it.
                if (!this.NodeModel.SubNodeModels.Contains(newNodeModel))
                {
                    nodeRepository.AddSubModel(newNodeModel, nodeIndex, false, this.NodeModel);
                }
                FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, DatabaseType.SQLite);
            });
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
            });
        }

        /// <summary>
        /// Attaches a view node under this one. It sets ParentNode, inserts at nodeIndex.TotalIndex
        /// when that is inside the list and otherwise appends. For example, -1 or an index equal to
        /// Count both append.
        /// </summary>
        public void AddChildNode(MindBaseNode node, NodeIndex nodeIndex, bool needCheck = true)
        {
            try
            {
                if (this.ChildNodes == null)
                {
                    this.ChildNodes = new List<MindBaseNode>();
                }
                if (this.LeftChildren == null)
                {
                    this.LeftChildren = new List<MindBaseNode>();
                }
                if (this.RightChildren == null)
                {
                    this.RightChildren = new List<MindBaseNode>();
                }
                node.ParentNode = this;
                if (nodeIndex != null)
                {
                    if (nodeIndex.TotalIndex >= 0 && nodeIndex.TotalIndex < this.ChildNodes.Count)
                    {
                        this.ChildNodes.Insert(nodeIndex.TotalIndex, node);
                    }
                    else
                    {
                        this.ChildNodes.Add(node);
                    }
                    // Only the root keeps a side split here, positioned by RightIndex.
                    // ValidateSubNodes, when needCheck is set, then rebuilds both side lists from
                    // the model.
                    if (this.ParentNode == null)//需要计算大势节点的左右子节点
                    {
                        if (nodeIndex.RightIndex >= 0 && nodeIndex.RightIndex < this.RightChildren.Count)
                        {
                            this.RightChildren.Insert(nodeIndex.RightIndex, node);
                        }
                        else
                        {
                            this.RightChildren.Add(node);
                        }
                    }
                }
                else
                {
                    this.ChildNodes.Add(node);
                }
                if (needCheck) {
                    ValidateSubNodes();
                }
                // Errors are published as a tracked message and not rethrown, unlike
                // RemoveChildNode.
                this.CheckHasChildren();
            }
            catch (Exception exp)
            {
                TrackedMessage message = new TrackedMessage("添加子节点时出错！", MessageType.Error, exp);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// Runs only for a root with view children. It repairs the model's side lists: duplicates
        /// are removed, identifiers that are not children are dropped, and an identifier listed on
        /// both sides is kept on the right only. Children missing from both sides are then
        /// assigned, changes are saved, and LeftChildren and RightChildren are rebuilt in
        /// identifier order.
        /// </summary>
        public void ValidateSubNodes()
        {
            if (this.ChildNodes == null || this.ChildNodes.Count == 0)
            {
                return;
            }
            if (this.NodeModel.ParentNodeModel != null)
            {
                return;
            }
            this.LeftChildren = new List<MindBaseNode>();
            this.RightChildren = new List<MindBaseNode>();
            bool needSaveData = false;
            List<string> intersectIdentifiers = new List<string>();
            List<string> invalidIdentifiers = new List<string>();
            // Distinct keeps the first occurrence of each identifier, so the original order
            // survives de-duplication.
            List<string> newRightNodeIDs = this.NodeModel.RightNodeIDs.Distinct().ToList<string>();
            if (newRightNodeIDs.Count != this.NodeModel.RightNodeIDs.Count)
            {//存在重复
                this.NodeModel.RightNodeIDs = new ObservableCollection<string>(newRightNodeIDs);
                needSaveData = true;
            }
            List<string> newLeftNodeIDs = this.NodeModel.LeftNodeIDs.Distinct().ToList<string>();
            if (newLeftNodeIDs.Count != this.NodeModel.LeftNodeIDs.Count)
            {//存在重复
                this.NodeModel.LeftNodeIDs = new ObservableCollection<string>(newLeftNodeIDs);
                needSaveData = true;
            }
            // Collects identifiers before removing anything, so the collections being enumerated
            // are not modified during the loops.
            foreach (string identifier in this.NodeModel.RightNodeIDs)
            {
                if (!this.NodeModel.SubNodeIdentifiers.Contains(identifier))
                {
                    invalidIdentifiers.Add(identifier);
                }
                if (this.NodeModel.LeftNodeIDs.Contains(identifier))
                {
                    intersectIdentifiers.Add(identifier);
                }
            }
            foreach (string identifier in this.NodeModel.LeftNodeIDs)
            {
                if (!this.NodeModel.SubNodeIdentifiers.Contains(identifier))
                {
                    invalidIdentifiers.Add(identifier);
                }
            }
            foreach (string identifier in intersectIdentifiers)
            {
                this.NodeModel.LeftNodeIDs.Remove(identifier);
                needSaveData = true;
            }
            foreach (string identifier in invalidIdentifiers)
            {
                this.NodeModel.LeftNodeIDs.Remove(identifier);
                this.NodeModel.RightNodeIDs.Remove(identifier);
                needSaveData = true;
            }

            // Each unassigned child goes left only when the right side already has at least two
            // entries and more than the left side. Example: right [a, b], left empty, children [a,
            // b, c, d]. Then c goes left (2 > 0) and d also goes left (2 > 1), ending with two on
            // each side.
            if (this.NodeModel.LeftNodeIDs.Count + this.NodeModel.RightNodeIDs.Count != this.NodeModel.SubNodeIdentifiers.Count)
            {
                foreach (string identifier in this.NodeModel.SubNodeIdentifiers)
                {
                    if (!this.NodeModel.LeftNodeIDs.Contains(identifier) && !this.NodeModel.RightNodeIDs.Contains(identifier))
                    {
                        if (this.NodeModel.RightNodeIDs.Count >= 2 && this.NodeModel.RightNodeIDs.Count > this.NodeModel.LeftNodeIDs.Count)
                        {
                            this.NodeModel.LeftNodeIDs.Add(identifier);
                        }
                        else
                        {
                            this.NodeModel.RightNodeIDs.Add(identifier);
                        }
                        needSaveData = true;
                    }
                }
            }

            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    // For SQLite maps with no pending change, the map is marked as having a minor
                    // change and stamped with the current time. This marks the file as modified
                    // even though the user edited nothing.
                    if (this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite
                        && this.NodeModel.MapModel != null && this.NodeModel.MapModel.ModifyPriority == ModifyPriority.None)
                    {
                        this.NodeModel.MapModel.ModifyPriority = ModifyPriority.MinorChange;
                        this.NodeModel.MapModel.FileModifyPriority = ModifyPriority.MinorChange;
                        this.NodeModel.MapModel.ModifyTime = Utils.GetCurrentTimeStamp();
                    }
                });
            }

            // Children are looked up by identifier, so the side lists follow the model's order.
            // Identifiers without a view node are skipped.
            foreach (string identifier in this.NodeModel.RightNodeIDs)
            {
                MindBaseNode node = this.ChildNodes.Find((MindBaseNode s) => s.NodeModel.Identifier.Equals(identifier));
                if (node != null)
                {
                    this.RightChildren.Add(node);
                }
            }
            foreach (string identifier in this.NodeModel.LeftNodeIDs)
            {
                MindBaseNode node = this.ChildNodes.Find((MindBaseNode s) => s.NodeModel.Identifier.Equals(identifier));
                if (node != null)
                {
                    this.LeftChildren.Add(node);
                }
            }
        }

        /// <summary>
        /// Removes the node from all three lists (a missing entry is ignored) and re-evaluates the
        /// fold button. The error is published and then rethrown.
        /// </summary>
        public void RemoveChildNode(MindBaseNode node)
        {
            try
            {
                this.ChildNodes.Remove(node);
                this.LeftChildren.Remove(node);
                this.RightChildren.Remove(node);
                this.CheckHasChildren();
            }
            catch (Exception exp)
            {
                TrackedMessage message = new TrackedMessage("移除子节点时出错！", MessageType.Error, exp);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                throw;
            }
        }

        /// <summary>
        /// Checks direct children first. A match is deselected, detached and removed from the Map
        /// with its whole subtree, and the method returns. Otherwise every child searches its own
        /// subtree, and the search continues even after a deeper removal.
        /// </summary>
        public void RemoveChildNode(string id)
        {
            try
            {
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    if (childNode.NodeModel.Identifier.Equals(id))
                    {
                        childNode.Selected = false;
                        this.RemoveChildNode(childNode);
                        childNode.RemoveFromMapRecusive();
                        return;
                    }
                }
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    childNode.RemoveChildNode(id);
                }
                this.CheckHasChildren();
            }
            catch (Exception exp)
            {
                TrackedMessage message = new TrackedMessage("移除子节点时出错！", MessageType.Error, exp);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                throw;
            }
        }

        //自身Map中移除节点
        public virtual void RemoveFromMap()
        {
            if (this.Map != null)
            {
                this.Map.RemoveNode(this);
            }
        }

        //自身及自身子节点的Map中移除节点
        public virtual void RemoveFromMapRecusive()
        {
            // Removes this node and every descendant from the Map, including those under folded
            // nodes. The view tree links stay intact.
            this.RemoveFromMap();
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.RemoveFromMapRecusive();
            }
        }

        //自身子节点的Map中移除节点
        public virtual void RemoveAllChildrenFromMap()
        {
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.RemoveFromMapRecusive();
            }

            if (this.Map != null)
            {
                this.Map.HideNewBtn();
            }
        }

        //自身联系线的绘图
        public virtual void ShowConnectLine()
        {
            // configConnectLine makes sure a non-root node has its parent line before the lines
            // are re-added to the Map.
            this.configConnectLine();
            if (this.AttachLine != null)
            {
                foreach (MindLine attachLine in this.AttachLine)
                {
                    this.Map?.AddLine(attachLine, true);
                }
            }
        }

        //隐藏自身联系线
        public virtual void HideConnectLine()
        {
            this.configConnectLine();
            if (this.AttachLine != null)
            {
                foreach (MindLine attachLine in this.AttachLine)
                {
                    this.Map?.RemoveLine(attachLine);
                }
            }
        }

        //显示自节点绘图
        public virtual void Show()
        {
            // Registers only this node with the Map. The null-conditional call makes it a no-op
            // without a Map.
            this.Map?.AddNode(this, true);
        }

        //显示子节点绘图
        public virtual void ShowChildren()
        {
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.Show();
            }
        }

        //显示自节点及子节点绘图
        public virtual void ShowAllChildren()
        {
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.Show();
                // A folded child is shown itself, but its descendants are not.
                if (!childNode.Folded)
                {
                    childNode.ShowAllChildren();
                }
            }
        }

        //折叠按钮配置(关系到坐标布局)
        //此处重新设置自己的面积，布局迁移到构造函数
        public void configFoldBtnLocation()
        {
            if (this.FoldedBtn != null && this.m_contentSize.Width > 0.0 && this.m_contentSize.Height > 0.0)
            {
                this.Size = this.CalculateTotalSize(this.m_contentSize);
                this.calculateContentRect();
                this.calculateFoldBtnLocation();
            }
        }

        public void configSubmapBtn_GotoMainBtnLocation()
        {
            if (this.SubmapBtn != null || this.GotoMainMapBtn != null)
            {
                if (this.m_contentSize.Width > 0.0 && this.m_contentSize.Height > 0.0)
                {
                    this.Size = this.CalculateTotalSize(this.m_contentSize);
                    this.calculateContentRect();
                    if (this.SubmapBtn != null)
                    {
                        // The submap button is removed and added again on every call before being
                        // placed at the top-right corner inside the content rectangle.
                        this.Map.RemoveVisual(this.SubmapBtn);
                        this.Map.AddVisual(this.SubmapBtn, true);
                        this.SubmapBtn.Location = new Point(this.ContentRect.Right - foldBtnSize, this.ContentRect.Top);
                    }
                    if (this.GotoMainMapBtn != null)
                    {
                        // Centred above the content with banker's rounding. For content at X 100,
                        // width 80 and top 50, X is 100 + round(33.5) = 134 and Y is 37.
                        this.GotoMainMapBtn.Location = new Point(this.ContentRect.Left + Math.Round((this.ContentRect.Width - foldBtnSize) / 2.0), this.ContentRect.Top - foldBtnSize);
                    }
                }
            }
        }

        public void configFormulaBtnLocation()
        {
            if (this.FormulaBtn != null && this.m_contentSize.Width > 0.0 && this.m_contentSize.Height > 0.0)
            {
                this.Size = this.CalculateTotalSize(this.m_contentSize);
                this.calculateContentRect();
                // Placed at the content's left edge minus the horizontal margin, 17 px above the
                // top edge (15 for the button plus a 2 px gap).
                this.FormulaBtn.Location = new Point(this.ContentRect.Left - this.margin.X, this.ContentRect.Top - formulaHeight - 2.0);
            }
        }

        //联系线配置
        public virtual void configConnectLine()
        {
            // A non-root node gets exactly one parent line, built with the normal line ID and
            // added to the Map the first time this runs.
            if (this.ParentNode != null && this.AttachLine == null)
            {
                this.AttachLine = new List<MindLine>();
                MindLine attachLine = new MindLine(this, MindLine.NormalID);
                this.AttachLine.Add(attachLine);
                this.Map.AddLine(attachLine, true);
            }
        }
        /// <summary>
        /// Same single parent line as configConnectLine, but the line is not registered with the
        /// Map.
        /// </summary>
        public virtual void PrintConnectLine()
        {
            if (this.ParentNode != null && this.AttachLine == null)
            {
                this.AttachLine = new List<MindLine>();
                MindLine attachLine = new MindLine(this, MindLine.NormalID);
                this.AttachLine.Add(attachLine);
            }
        }
        /// <summary>
        /// Uses Location, Width and Height, which are the totals including the button. For Height
        /// 40 and a 14-high button on the left or right, the button sits 13 px below the top.
        /// </summary>
        protected void calculateFoldBtnLocation()
        {
            switch (this._foldBtnPosition)
            {
                case FoldBtnPosition.Left:
                    this.FoldedBtn.Location = new Point(this.Location.X, this.Location.Y + Math.Round((this.Height - this.FoldedBtn.Size.Height) / 2.0));
                    break;

                case FoldBtnPosition.Right:
                    this.FoldedBtn.Location = new Point(this.Location.X + this.Width - this.FoldedBtn.Size.Width, this.Location.Y + Math.Round((this.Height - this.FoldedBtn.Size.Height) / 2.0));
                    break;

                case FoldBtnPosition.Bottom:
                    // 因为图标离图片有许多透明像素,泛画节点图标要向上偏移1,普通节点要向下偏移1
                    //注:所有脑图节点图片添加了两像素的空白区域
                    this.FoldedBtn.Location = new Point(this.Location.X + Math.Round((this.Width - this.FoldedBtn.Size.Width) / 2.0), this.Location.Y + 1 + this.Height - this.FoldedBtn.Size.Height);
                    break;
            }
        }

        /// <summary>
        /// Keeps ContentRect's size and moves only its origin. With the fold button on the left,
        /// the origin is shifted right by foldBtnSize. The subclass hook ConfigTrackArea then runs
        /// so hit areas follow the new rectangle.
        /// </summary>
        public void calculateContentRect()
        {
            if (this.FoldedBtn == null)
            {
                this.ContentRect = new Rect(this.Location, this.ContentRect.Size);
            }
            else
            {
                Point p = new Point(0, 0);
                switch (this._foldBtnPosition)
                {
                    case FoldBtnPosition.Left:
                        p = new Point(this.Location.X + foldBtnSize, this.Location.Y);
                        break;

                    case FoldBtnPosition.Right:
                        p = new Point(this.Location.X, this.Location.Y);
                        break;

                    case FoldBtnPosition.Bottom:
                        p = new Point(this.Location.X, this.Location.Y);
                        break;

                    default:
                        p = new Point(this.Location.X, this.Location.Y);
                        break;
                }
                this.ContentRect = new Rect(p, this.ContentRect.Size);
            }
            this.ConfigTrackArea();
        }

        /// <summary>
        /// Counts model ancestors but stops at 2: root gives 0, its children give 1 and deeper
        /// nodes give 2. Label nodes return 3 at any depth.
        /// </summary>
        public int GetNodeType()
        {
            int nodeType = 0;//0空心方形节点,1实心方形节点,2文字+样式,3批注节点,4流程图节点

            //根据节点关联关系确定是二级还是泛级节点
            NodeModel nodeModel = this.NodeModel.ParentNodeModel;
            while (nodeModel != null && nodeType < 2)
            {
                nodeType++;
                nodeModel = nodeModel.ParentNodeModel;
            }

            if (this.NodeModel.NodeType == MMNodeType.Label)
            {
                nodeType = 3;
            }

            return nodeType;
        }

        /// <summary>
        /// Number of model ancestors, uncapped, so the root is level 0.
        /// </summary>
        public int GetNodeLevel()
        {
            int nodeLevel = 0;
            NodeModel nodeModel = this.NodeModel.ParentNodeModel;
            while (nodeModel != null)
            {
                nodeLevel++;
                nodeModel = nodeModel.ParentNodeModel;
            }

            return nodeLevel;
        }

        /// <summary>
        /// Walks earlier siblings from nearest to farthest. It returns the first PathNum that is
        /// not zero, or the PathNum of the first sibling when the walk reaches index 0. The type
        /// test uses this node's own GetNodeType, so label nodes always get 0. ParentNode must be
        /// set.
        /// </summary>
        public int GetFrontNodePathNum(int index)
        {
            int prePathNum = 0;
            while (index > 0)
            {
                index--;
                MindBaseNode frontNode = ParentNode.ChildNodes[index];
                int nodeType = GetNodeType();
                if (nodeType != 4 && nodeType != 3 && (frontNode.NodePath.PathNum != 0 || index <= 0))
                {
                    prePathNum = frontNode.NodePath.PathNum;
                    break;
                }
            }

            return prePathNum;
        }

        public string GetNodePath()
        {
            string nodePath = "";
            if (NeedNodePath())
            {
                int nodeType = GetNodeType();
                if (nodeType == 4 || nodeType == 3)//图片节点或批注节点
                {
                    return nodePath;
                }

                // Children of an image node shallower than level 4 are numbered with strategy 4
                // regardless of their own level.
                if (this.ParentNode is MindImageNode && this.Level < 4)
                {//补充：对于图片节点下的所有直接子节点设置统一的level，确保按图片节点主题发布时也是按照4级节点的大纲级别进行计算与显示
                    NodePath.StrategyLevel = 4;
                }
                else
                {
                    NodePath.StrategyLevel = this.Level;
                }

                // Numbering continues from the nearest earlier numbered sibling, so the sibling
                // before must already have its PathNum assigned.
                int index = ParentNode.ChildNodes.IndexOf(this);
                int prePathNum = GetFrontNodePathNum(index);

                NodePath.PathNum = prePathNum + 1;
            }
            else
            {
                return nodePath;
            }

            int pathNum = NodePath.PathNum;
            // Formats for PathNum 3: strategies 0 to 3 use NodePath.LevelPath, 4 gives "（3）", 5
            // gives "3）", 6 gives "c）" and 7 gives "iii）". Any other strategy gives an empty
            // string.
            if (NodePath.StrategyLevel < 4)
            {//levelstrategy 0  1  2  3
                nodePath = NodePath.LevelPath;
            }
            else if (NodePath.StrategyLevel == 4)
            {//levelstrategy 4
                nodePath = "（" + pathNum.ToString() + "）";
            }
            else if (NodePath.StrategyLevel == 5)
            {//levelstrategy 5
                nodePath = pathNum.ToString() + "）";
            }
            else if (NodePath.StrategyLevel == 6)
            {//levelstrategy 6
                // The char arithmetic yields an int code: 3 + 97 - 1 = 99, which is 'c'. Past 26
                // the helper returns empty, leaving only the closing bracket.
                nodePath = ConvertDecimalToChar(pathNum + 'a' - 1) + "）";
            }
            else if (NodePath.StrategyLevel == 7)
            {//levelstrategy 7 罗马数字形式
                nodePath = ConvertDecimalToRoman(pathNum) + "）";
            }
            else
            {
                nodePath = "";
            }

            return nodePath;
        }

        /// <summary>
        /// Greedy conversion that takes the largest value that still fits, repeatedly, producing
        /// lowercase numerals. 1994 gives "mcmxciv", 14 gives "xiv", and 0 or negative numbers give
        /// an empty string.
        /// </summary>
        public static String ConvertDecimalToRoman(int number)
        {
            int[] ints = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            String[] strs = { "m", "cm", "d", "cd", "c", "xc", "l", "xl", "x", "ix", "v", "iv", "i" };
            int i = 0;
            String roman = "";
            while (number > 0)
            {
                while (number >= ints[i])
                {
                    number -= ints[i];
                    roman += strs[i];
                }
                i++;
            }
            return roman;
        }

        public static String ConvertDecimalToChar(int number)
        {
            // Only the codes of 'a' to 'z' (97 to 122) become a one-letter string. Any other
            // number gives an empty string.
            if (97 <= number && number <= 122)
            {
                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                byte[] byteArray = new byte[] { (byte)number };
                return asciiEncoding.GetString(byteArray);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The root, labels and image nodes are never numbered. A node with children always is. A
        /// leaf is numbered only when at least one sibling has children.
        /// </summary>
        private Boolean NeedNodePath()
        {
            if (ParentNode == null || NodeModel.NodeType == MMNodeType.Label || NodeModel.NodeType == MMNodeType.ImageNode)
            {
                return false;
            }

            if (ChildNodes.Count == 0)
            {
                foreach (MindBaseNode tmp in ParentNode.ChildNodes)
                {
                    if (tmp.ChildNodes.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when at least one direct child has children of its own.
        /// </summary>
        public bool IsGrandParentNode()
        {
            if (this.ChildNodes != null && this.ChildNodes.Any())
            {
                foreach (MindBaseNode childNode in this.ChildNodes)
                {
                    if (childNode.ChildNodes != null && childNode.ChildNodes.Any())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void FoldSelf(bool needRefreshMap = true, bool needSaveData = true, bool forceFolded = false)
        {
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
                List<NodeModel> sourceNMs = new List<NodeModel>();
                sourceNMs.Add(copyNode);
                FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
                // A forced fold on the root only hides the subtree. Folded and the stored
                // HideSubNode stay unchanged, because setFoldState would reset fold to false for
                // the root.
                if (this.ParentNode == null && forceFolded)
                {
                    this.setRootNodeFoldState(true, needRefreshMap);
                }
                else
                {
                    this.setFoldState(true, needRefreshMap, needSaveData);
                }
                if (this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                {
                    FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                }
            });
        }

        public void UnfoldSelf(bool needRefreshMap = true, bool needSaveData = true, bool forceFolded = false)
        {
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                try
                {
                    NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
                    List<NodeModel> sourceNMs = new List<NodeModel>();
                    sourceNMs.Add(copyNode);
                    FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
                    if (forceFolded && this.ParentNode == null)
                    {
                        this.setRootNodeFoldState(false, needRefreshMap);
                    }
                    else
                    {
                        this.setFoldState(false, needRefreshMap, needSaveData);
                    }
                    if (this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                }
                catch (Exception exp)
                {
                    Logger.LogException("展开节点出错！", exp);
                }
            });
        }

        public void FoldAllChildren(bool needRefreshMap = true, bool needSaveData = true)
        {
            this.setAllChildrenFoldState(true, needRefreshMap, needSaveData);
        }

        public void UnFoldAllChildren(bool needRefreshMap = true, bool needSaveData = true)
        {
            this.setAllChildrenFoldState(false, needRefreshMap, needSaveData);
        }

        private void setFoldState(bool fold, bool needRefreshMap = true, bool needSaveData = true)
        {
            if (this.ParentNode == null)
            {
                fold = false;
            }
            // Children are hidden or shown only when the state actually changes. The model is
            // still written and saved afterwards if needSaveData is set.
            if (this.Folded != fold)
            {
                this.Folded = fold;
                if (fold)
                {
                    this.RemoveAllChildrenFromMap();
                }
                else
                {
                    this.ShowAllChildren();
                }
            }
            if (needSaveData)
            {
                this.NodeModel.HideSubNode = this.Folded;
                this.SaveData();
            }
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
        }

        /// <summary>
        /// Shows or hides the subtree without touching Folded or the model, so the root's stored
        /// state stays unfolded.
        /// </summary>
        private void setRootNodeFoldState(bool fold, bool needRefreshMap = true)
        {
            if (fold)
            {
                this.RemoveAllChildrenFromMap();
            }
            else
            {
                this.ShowAllChildren();
            }
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
        }

        /// <summary>
        /// Works bottom-up inside one transaction. Children recurse without refreshing, then this
        /// node applies its own state. Nodes without children are skipped entirely, so leaves keep
        /// their flag. The root never changes its own state and only re-renders.
        /// </summary>
        private void setAllChildrenFoldState(bool fold, bool needRefreshMap = true, bool needSaveData = true)
        {
            if (this.ChildNodes.Count > 0)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    foreach (MindBaseNode childNode in this.ChildNodes)
                    {
                        childNode.setAllChildrenFoldState(fold, false, needSaveData);
                    }
                    if (this.ParentNode != null)
                    {
                        this.setFoldState(fold, needRefreshMap, needSaveData);
                        return;
                    }
                    if (needRefreshMap)
                    {
                        this.Map.RenderWithFocusNode(this);
                    }
                });
            }
        }

        /// <summary>
        /// Clears the flag on every non-root node without showing children or saving, so a later
        /// render or save decides what becomes visible and persistent.
        /// </summary>
        public void UnFoldState()
        {
            if (this.NodeModel.ParentNodeModel != null)
            {
                this.Folded = false;
            }
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.UnFoldState();
            }
        }

        /// <summary>
        /// Re-applies each stored HideSubNode to the view without saving or refreshing, visiting
        /// every node including those under folded parents.
        /// </summary>
        public void ReloadFoldState()
        {
            if (this.NodeModel.ParentNodeModel != null)
            {
                this.setFoldState(this.NodeModel.HideSubNode, false, false);
            }
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.ReloadFoldState();
            }
        }

        /// <summary>
        /// The hover rectangle is extended downward by the new-node button size. A visible fold
        /// button widens it on the left or right, lengthens it at the bottom, or for any other side
        /// extends it upward.
        /// </summary>
        public virtual Rect GetInterfaceRect()
        {
            Rect hoverRect = this.GetHoverRect();
            Rect interfaceRect = new Rect(hoverRect.Location, new Size(hoverRect.Width, hoverRect.Height + this.Map.GetNewBtnSize().Width));
            if (this.IsShowFoldBtn())
            {
                switch (this._foldBtnPosition)
                {
                    case FoldBtnPosition.Left:
                        interfaceRect.X = interfaceRect.X - this.FoldedBtn.Size.Width;
                        interfaceRect.Width = interfaceRect.Width + this.FoldedBtn.Size.Width;
                        break;

                    case FoldBtnPosition.Right:
                        interfaceRect.Width = interfaceRect.Width + this.FoldedBtn.Size.Width;
                        break;

                    case FoldBtnPosition.Bottom:
                        interfaceRect.Height = interfaceRect.Height + this.FoldedBtn.Size.Height;
                        break;

                    default:
                        interfaceRect.Y = interfaceRect.Y - this.FoldedBtn.Size.Height;
                        interfaceRect.Height = interfaceRect.Height + this.FoldedBtn.Size.Height;
                        break;
                }
            }
            return interfaceRect;
        }

        /// <summary>
        /// With a visible fold button, returns the smallest box holding both the node's
        /// Location/Size box and the button. Otherwise returns ContentRect.
        /// </summary>
        public virtual Rect GetTotalRect()
        {
            if (this.IsShowFoldBtn())
            {
                double left = Math.Min(this.Location.X, this.FoldedBtn.Location.X);
                double right = Math.Max(this.Location.X + this.Width, this.FoldedBtn.Location.X + this.FoldedBtn.Size.Width);
                double top = Math.Min(this.Location.Y, this.FoldedBtn.Location.Y);
                double bottom = Math.Max(this.Location.Y + this.Height, this.FoldedBtn.Location.Y + this.FoldedBtn.Size.Height);
                return new Rect(left, top, right - left, bottom - top);
            }
            return this.ContentRect;
        }

        public void MoveToParentNode(MindBaseNode targetParentNode, NodeIndex nodeIndex, bool needSaveData = true)
        {
            // Only reorders within the current parent. Any other target returns without doing
            // anything.
            if (targetParentNode != this.ParentNode)
            {
                return;
            }
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (needSaveData)
                {
                    new NodeRepository(this.Map.DatabaseType).MoveToParentModel(targetParentNode.NodeModel, nodeIndex, false, this.NodeModel);
                }
                this.ParentNode.InsertChildNodeAtIndex(this, nodeIndex, needSaveData);
            });
            this.HasChangeIndex = true;
        }

        private void InsertChildNodeAtIndex(MindBaseNode node, NodeIndex nodeIndex, bool needCheck)
        {
            // The node is removed first, so nodeIndex is read against the list without it.
            this.RemoveChildNode(node);
            this.AddChildNode(node, nodeIndex, needCheck);
        }

        public void ChangeParent(NodeModel parentNodeModel, NodeIndex nodeIndex)
        {
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                NodeRepository nodeRepository = new NodeRepository(this.Map.DatabaseType);
                // All three nodes are found from the map root by identifier. The model is moved in
                // the repository before the view tree, and the new parent is unfolded so the moved
                // node is visible.
                MindBaseNode currentNode = this.Map.RootNode.GetNodeFromNodeTree(this.NodeModel.Identifier);
                MindBaseNode oldParentNode = this.Map.RootNode.GetNodeFromNodeTree(this.NodeModel.ParentIdentifier);
                MindBaseNode newParentNode = this.Map.RootNode.GetNodeFromNodeTree(parentNodeModel.Identifier);
                nodeRepository.RemoveSubModel(currentNode.NodeModel, currentNode.NodeModel.ParentNodeModel);
                nodeRepository.AddSubModel(currentNode.NodeModel, nodeIndex, parentNodeModel);
                oldParentNode.RemoveChildNode(currentNode.NodeModel.Identifier);
                oldParentNode.SetDefaultLastDragNode();
                newParentNode.AddChildNode(currentNode, nodeIndex, true);
                newParentNode.Folded = false;
                newParentNode.NodeModel.HideSubNode = false;
                newParentNode.ShowAllChildren();
                if (this is MindNormalNode)
                {
                    (this as MindNormalNode).configColorInfo();
                }
                if (this is MindImageNode)
                {
                    (this as MindImageNode).ConfigResizingAdorner();
                }
            });
        }

        /// <summary>
        /// Returns this node when none of its ancestors is in nodes, and null otherwise. With A and
        /// its child B both selected, A returns A and B returns null.
        /// </summary>
        public MindBaseNode GetTopNodeFromNodeList(List<MindBaseNode> nodes)
        {
            return this.GetTopNodeFromNodeList(nodes, this.ParentNode, this);
        }

        private MindBaseNode GetTopNodeFromNodeList(List<MindBaseNode> nodes, MindBaseNode parentNode, MindBaseNode currentNode)
        {
            if (parentNode != null)
            {
                if (nodes.Contains(parentNode))
                {
                    return null;
                }
                return this.GetTopNodeFromNodeList(nodes, parentNode.ParentNode, currentNode);
            }
            return currentNode;
        }

        public void CopyToPasteBoard()
        {
            // The copy is made through the repository; the two false flags are passed through to
            // CopyNodeModel.
            NodeModel copyModel = new NodeRepository(this.Map.DatabaseType).CopyNodeModel(this.NodeModel, false, false);
            List<NodeModel> nodeModels = new List<NodeModel>();
            nodeModels.Add(copyModel);
            PasteBoard.DefaultPasteBoard().AddNodeModels(nodeModels);
        }

        public MindBaseNode PasteModel(NodeModel newModel)
        {
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            MapModel mapModel = this.NodeModel.MapModel;
            // The pasted model is wired to this map and this node before anything is saved, so the
            // repository calls below see the correct parent.
            newModel.MapModel = this.NodeModel.MapModel;
            newModel.MapIdentifier = this.NodeModel.MapIdentifier;
            newModel.ParentIdentifier = this.NodeModel.Identifier;
            newModel.ParentNodeModel = this.NodeModel;
            DataInstanceManager.BeginTransaction();
            try
            {
                NodeRepository nodeRepository = new NodeRepository(this.Map.DatabaseType);
                MapRepository mapRepository = new MapRepository(this.Map.DatabaseType);
                List<MapModel> childMapModels = nodeRepository.GetAllChildMapModels(newModel);
                // Maps nested inside the pasted content are added under the current map and moved
                // into its workspace.
                foreach (MapModel childMapModel in childMapModels)
                {
                    mapRepository.AddSubModel(childMapModel, false, mapModel);
                    childMapModel.WorkSpaceIdentifier = mapModel.WorkSpaceIdentifier;
                    childMapModel.WorkSpaceModel = mapModel.WorkSpaceModel;
                    mapRepository.SaveData(childMapModel);
                }
                // Blocks on LoadNodeData's task to get the new view node while still inside the
                // transaction.
                MindBaseNode newNode = this.Map.LoadNodeData(newModel, true, false).Result;
                if (childMapModels.Count != 0)
                {
                    BaseRepository<MapModel> mapBaseRepository = mapRepository;
                    mapBaseRepository.SaveToDatabase(mapModel, null);
                }
                List<NodeModel> sourceNMs = new List<NodeModel>();
                sourceNMs.Add(copyNode);
                FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
                nodeRepository.SaveData(newModel);
                // The transaction is ended on both the success and failure paths. On failure the
                // error is published and null is returned.
                DataInstanceManager.EndTransaction(null);
                newNode.ParentNode = this;
                return newNode;
            }
            catch (Exception exp)
            {
                DataInstanceManager.EndTransaction(null);
                TrackedMessage message = new TrackedMessage("粘贴节点出错", MessageType.Error, exp);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
            return null;
        }

        /// <summary>
        /// Reverses PasteModel. It deletes nested maps and the pasted model, removes the view
        /// subtree and saves the map. The snapshot is taken of this node's parent model.
        /// </summary>
        public void UnpasteModel(NodeModel newModel, bool fresh)
        {
            NodeModel parentNode = this.NodeModel.ParentNodeModel;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (parentNode != null)
                {
                    NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(parentNode);
                    List<NodeModel> sourceNMs = new List<NodeModel>();
                    sourceNMs.Add(copyNode);
                    FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(parentNode?.MapModel, sourceNMs);
                }
                NodeRepository nodeRepository = new NodeRepository(this.Map.DatabaseType);
                MapRepository mapRepository = new MapRepository(this.Map.DatabaseType);
                List<MapModel> childMapModels = nodeRepository.GetAllChildMapModels(newModel);
                MapModel mapModel = newModel.MapModel;
                foreach (MapModel childMapModel in childMapModels)
                {
                    mapRepository.DeleteSubModel(childMapModel, false, false, mapModel);
                }
                nodeRepository.Delete(newModel.ParentNodeModel, newModel);
                this.RemoveChildNode(newModel.Identifier);
                mapRepository.SaveData(mapModel);
                if (parentNode != null && this.Map != null)
                {
                    FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(parentNode?.MapModel, this.Map.DatabaseType);
                }
            });
            if (fresh)
            {
                this.Map.RenderWithFocusNode(this);
            }
        }

        public bool PasteSystemClipBoradImage()
        {
            // Label nodes refuse images but still return true, telling the caller the paste was
            // handled.
            if (this.NodeModel.NodeType == MMNodeType.Label)
            {
                if (this.Map != null)
                {
                    this.Map.ShowWarning("操作失败", "无法粘贴至标注节点");
                }
                return true;
            }
            if (PasteBoard.DefaultPasteBoard().VaildPasteType == CurrentVaildPasteType.SystemClipBoard)
            {
                try
                {
                    System.Windows.Forms.IDataObject dataObject = System.Windows.Forms.Clipboard.GetDataObject();
                    // A bitmap takes precedence over a file list. Each non-empty path in a file
                    // drop becomes its own image node, and true is returned once the list is
                    // non-empty.
                    if (dataObject.GetDataPresent(System.Windows.Forms.DataFormats.Bitmap))
                    {
                        // With System.Windows imported, DataFormats here is the WPF class. Its
                        // Bitmap and FileDrop names match the Windows Forms ones.
                        System.Drawing.Bitmap bitmap = (System.Drawing.Bitmap)dataObject.GetData(DataFormats.Bitmap);
                        BitmapImage bitmapImage = this.BitmapToBitmapImage(bitmap);
                        this.Map.NewImageNode(this, bitmapImage);
                        return true;
                    }
                    if (dataObject.GetDataPresent(DataFormats.FileDrop))
                    {
                        string[] files = (string[])dataObject.GetData(DataFormats.FileDrop);
                        if (files != null && files.Length > 0)
                        {
                            foreach (string file in files)
                            {
                                if (!string.IsNullOrEmpty(file))
                                {
                                    BitmapImage image = new BitmapImage(new Uri(file, UriKind.Absolute));
                                    if (image != null)
                                    {
                                        this.Map.NewImageNode(this, image);
                                    }
                                }
                            }
                            return true;
                        }
                    }
                    else
                    {
                        // Reached only when the clipboard has neither format. A file drop with an
                        // empty list falls through to false without this warning.
                        TrackedMessage message = new TrackedMessage("The data in system clipboard is not Bitmap or FileDrop format !", MessageType.Warning, null);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    }
                }
                catch (Exception exp)
                {
                    TrackedMessage message = new TrackedMessage("Paste image from clipboard exception catched ！", MessageType.Error, exp);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
            }
            return false;
        }

        public BitmapImage BitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            MemoryStream stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            // The stream is rewound after the PNG encode so BitmapImage decodes from the first
            // byte.
            stream.Position = 0;
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            return bitmapImage;
        }

        /// <summary>
        /// Returns null for the root. An index of -1 means the node is not in that side list.
        /// </summary>
        public NodeIndex GetNodeIndex()
        {
            if (this.ParentNode == null)
            {
                return null;
            }
            int leftIndex = -1;
            int rightIndex = -1;
            int totalIndex = -1;
            if (this.ParentNode.LeftChildren.Contains(this))
            {
                leftIndex = this.ParentNode.LeftChildren.IndexOf(this);
            }
            if (this.ParentNode.RightChildren.Contains(this))
            {
                rightIndex = this.ParentNode.RightChildren.IndexOf(this);
            }
            totalIndex = this.ParentNode.ChildNodes.IndexOf(this);
            return new NodeIndex(leftIndex, rightIndex, totalIndex);
        }

        /// <summary>
        /// Searches descendants only, so a node never contains itself.
        /// </summary>
        public bool NodeTreeContainNode(MindBaseNode node)
        {
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                if (childNode == node)
                {
                    return true;
                }
                if (childNode.NodeTreeContainNode(node))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same depth-first search as GetNodeByModelIdentifier but without the empty check. A null
        /// identifier walks the whole tree and returns null.
        /// </summary>
        public MindBaseNode GetNodeFromNodeTree(string identifier)
        {
            if (this.NodeModel.Identifier.Equals(identifier))
            {
                return this;
            }
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                MindBaseNode findNode = childNode.GetNodeFromNodeTree(identifier);
                if (findNode != null)
                {
                    return findNode;
                }
            }
            return null;
        }

        public virtual Rect GetHoverRect()
        {
            return this.getBorderRect(_hoverGap);
        }

        public virtual void SaveData()
        {
            // A new repository is created per call for the map's database type, so Map must be
            // set.
            BaseRepository<NodeModel> nodeRepository = new NodeRepository(this.Map.DatabaseType);
            nodeRepository.SaveToDatabase(this.NodeModel, null);
        }

        /// <summary>
        /// Resets appearance on this node and its direct children only, in memory and without
        /// saving.
        /// </summary>
        public void ClearAllCustomAppearance()
        {
            this.ClearCustomAppearance();
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.ClearCustomAppearance();
            }
        }

        private void ClearCustomAppearance()
        {
            this.NodeModel.ContentColor = null;
            this.NodeModel.BorderColor = null;
            this.NodeModel.TextColor = null;
            this.NodeModel.FontName = null;
            this.NodeModel.FontStyle = 0;
            this.NodeModel.FontSize = 0;
            this.NodeModel.Alignment = MMTextAlignment.Default;
        }

        protected Rect getBorderRect(double gap)
        {
            // Grows the rectangle by gap on every side. 100 x 40 at (10, 10) with gap 3 becomes
            // 106 x 46 at (7, 7).
            return Rect.Inflate(this.ContentRect, gap, gap);
        }

        protected GuidelineSet GenerateGuidelines(Point location, Size size)
        {
            // Guidelines sit half a pixel outside each edge. Location (10, 20) with size 30 x 5
            // gives X 9.5 and 40.5 and Y 19.5 and 25.5.
            return new GuidelineSet
            {
                GuidelinesX = { location.X - 0.5, location.X + size.Width + 0.5 },
                GuidelinesY = { location.Y - 0.5, location.Y + size.Height + 0.5 }
            };
        }

        protected GuidelineSet GenerateGuidelines(double x, double y, double width, double height)
        {
            return new GuidelineSet
            {
                GuidelinesX = { x, x + width },
                GuidelinesY = { y, y + height }
            };
        }

        /// <summary>
        /// True as soon as any one of the five line properties differs from its default.
        /// </summary>
        protected virtual bool HasCustomSkinInfo(SkinInfo skinInfo)
        {
            if (this.NodeModel.LineType != MMLineType.Default)
            {
                return true;
            }
            if (this.NodeModel.IsCustomCapType())
            {
                return true;
            }
            if (this.NodeModel.IsCustomPosType())
            {
                return true;
            }
            if (!string.IsNullOrEmpty(this.NodeModel.LineColor))
            {
                return true;
            }
            if (this.NodeModel.LineThickness != MMLineThickness.Default)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each non-default property is reset through its undo wrapper, so every reset gets its own
        /// undo entry and skips the modify-state check.
        /// </summary>
        protected virtual void ClearCustomSkinInfo()
        {
            if (this.NodeModel.LineType != MMLineType.Default)
            {
                this.SetLineTypeUndo(MMLineType.Default, false);
            }
            if (this.NodeModel.IsCustomCapType())
            {
                // A fresh two-element array holds the enum's zero value for both line ends.
                LineCapType[] lineCaps = new LineCapType[2];
                this.SetLineCapsWithUndo(null, lineCaps, false);
            }
            if (this.NodeModel.IsCustomPosType())
            {
                this.SetFrontLinePosWithUndo(null, PointInNodeType.eNone, false);
                this.SetEndLinePosWithUndo(null, PointInNodeType.eNone, false);
            }
            if (!string.IsNullOrEmpty(this.NodeModel.LineColor))
            {
                this.SetLineColorUndo(null, null, false);
            }
            if (this.NodeModel.LineThickness != MMLineThickness.Default)
            {
                this.SetLineThicknessUndo(null, MMLineThickness.Default, false);
            }
        }

        /// <summary>
        /// Pre-order search that stops at the first node with custom line styling.
        /// </summary>
        public virtual bool ChildHasCustomSkinInfo(SkinInfo skinInfo)
        {
            if (this.HasCustomSkinInfo(skinInfo))
            {
                return true;
            }
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                if (childNode.ChildHasCustomSkinInfo(skinInfo))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recognises only "LineCap", "LineColor" and "LineThickness". Thickness counts as custom
        /// when its integer value is above 1. Any other name returns false.
        /// </summary>
        protected virtual bool HasCustomType(string strTypeName)
        {
            if (strTypeName == "LineCap")
            {
                if (this.NodeModel.IsCustomCapType())
                {
                    return true;
                }
            }
            else if (strTypeName == "LineColor")
            {
                if (!string.IsNullOrEmpty(this.NodeModel.LineColor))
                {
                    return true;
                }
            }
            else if (strTypeName == "LineThickness" && (int)this.NodeModel.LineThickness > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds every node in the subtree, except the map root, that has the named customisation.
        /// </summary>
        public virtual void AllChildHasCustomType(string strTypeName, List<MindBaseNode> listNodes)
        {
            if (this.Map.RootNode != this && this.HasCustomType(strTypeName))
            {
                listNodes.Add(this);
            }
            foreach (MindBaseNode childNode in this.ChildNodes)
            {
                childNode.AllChildHasCustomType(strTypeName, listNodes);
            }
        }

        public override string ToString()
        {
            string text = this.NodeModel.NodeString;
            if (!string.IsNullOrEmpty(text))
            {
                // CRLF pairs are flattened to spaces, so the result stays on one line; for example
                // "[MindNormalNode][Root]Topic".
                text = text.Replace("\r\n", " ");
            }
            else
            {
                text = "";
            }
            if (this.IsRootNode())
            {
                text = "[Root]" + text;
            }
            text = string.Format("[{0}]{1}", this.GetType().Name, text);
            return text;
        }

        public string DebugString()
        {
            return string.Format("\"{0}\" - [{1}]", this, this.ContentRect);
        }

        public static MindBaseNode createNodeFromModel(MapModel mapModel, NodeModel nodeModel, SkinInfo skin, bool shouldLoad = true)
        {
            MindBaseNode node = null;
            // Image models return null here and go through createImageNodeFromModel. Mind maps get
            // MindNormalNode, and any other item type gets FlowChartNode.
            if (nodeModel.NodeType != MMNodeType.ImageNode)
            {
                if (mapModel.ItemType == MMItemType.MindMap)
                {
                    node = new MindNormalNode(nodeModel, skin, shouldLoad, false);
                }
                else
                {
                    node = new FlowChartNode(nodeModel, skin, shouldLoad, false);
                }
            }
            return node;
        }

        public static MindBaseNode createImageNodeFromModel(MapModel mapModel, NodeModel nodeModel, SkinInfo skin, BitmapSource image, bool isDefault = true)
        {
            MindBaseNode node = null;
            // The mirror case: only image models produce a node, as MindImageNode or
            // FlowChartImageNode depending on the map's item type.
            if (nodeModel.NodeType == MMNodeType.ImageNode)
            {
                if (mapModel.ItemType == MMItemType.MindMap)
                {
                    node = new MindImageNode(nodeModel, skin, image, isDefault);
                }
                else
                {
                    node = new FlowChartImageNode(nodeModel, skin, image, isDefault);
                }
            }
            return node;
        }

        /// <summary>
        /// Stays null until a line is first configured for a non-root node. Subclasses may assign
        /// it through the protected setter.
        /// </summary>
        public List<MindLine> AttachLine { get; protected set; }



        public MindLine GetAttachLine(int lineID)
        {
            if (this.AttachLine == null)
            {
                return null;
            }
            foreach (MindLine attachLine in this.AttachLine)
            {
                if (attachLine.LineID == lineID)
                {
                    return attachLine;
                }
            }
            return null;
        }

        public bool RemoveAttachLine(int lineID)
        {
            MindLine line = this.GetAttachLine(lineID);
            if (line == null)
            {
                return false;
            }
            return this.RemoveAttachLine(line);
        }

        /// <summary>
        /// Needs a non-null AttachLine. The line is taken off the Map before it is removed from the
        /// list, and false means it was not found.
        /// </summary>
        public bool RemoveAttachLine(MindLine line)
        {
            if (!this.AttachLine.Contains(line))
            {
                return false;
            }
            this.Map.RemoveLine(line);
            this.AttachLine.Remove(line);
            return true;
        }

        /// <summary>
        /// Collects lines whose end node is this one, scanning only the root and its direct
        /// children. GetRootNode never returns null, so the empty early return is not reached.
        /// </summary>
        public List<MindLine> AllEndAttachLines()
        {
            List<MindLine> lineArr = new List<MindLine>();
            MindBaseNode rootNode = this.GetRootNode();
            if (rootNode == null)
            {
                return lineArr;
            }
            foreach (MindLine attachLine in rootNode.AttachLine)
            {
                if (rootNode.GetLineEndNode(attachLine.LineID) == this)
                {
                    lineArr.Add(attachLine);
                }
            }
            foreach (MindBaseNode subNode in rootNode.ChildNodes)
            {
                foreach (MindLine attachLine in subNode.AttachLine)
                {
                    if (subNode.GetLineEndNode(attachLine.LineID) == this)
                    {
                        lineArr.Add(attachLine);
                    }
                }
            }
            return lineArr;
        }

        public FlowChartLineModel GetLineData(int lineID)
        {
            return this.NodeModel.GetLineData(lineID);
        }

        /// <summary>
        /// Resolves the line's eID from the tree root. It returns null when there is no line data,
        /// no end identifier or no matching node.
        /// </summary>
        public MindBaseNode GetLineEndNode(int lineID)
        {
            FlowChartLineModel lineData = this.GetLineData(lineID);
            if (lineData == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(lineData.eID))
            {
                return null;
            }
            MindBaseNode rootNode = this.GetRootNode();
            if (rootNode == null)
            {
                return null;
            }
            return rootNode.GetNodeByModelIdentifier(lineData.eID);
        }

        public MindLine NewLine(Point pt, PointInNodeType fPos)
        {
            //在此建立一个终点为自定义坐标、起点为所选位置的线
            //注意此处的fPos不能为NodeGrid，因为需要通过判断fPos是否为该值来区分是否已建立连线
            FlowChartLineModel lineModel = new FlowChartLineModel();
            // The start uses the chosen anchor, and the end is a free drag point at pt. The new
            // line is returned by the model's ID, or null if the refresh did not create it.
            lineModel.fPos = (int)fPos;
            lineModel.ePos = (int)PointInNodeType.DRAG_POINT;
            lineModel.ePoint = pt;
            this.SetFlowLineDataWithUndo(lineModel);

            return this.GetAttachLine(lineModel.getID());
        }

        public virtual void willDelte()
        {
        }

        //更新节点model中线条相关数据
        public bool SetFlowLineData(FlowChartLineModel newLineData, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            //在地图数据model中的流程图线条信息
            this.NodeModel.ReplaceLineData(newLineData);

            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
                var lineID = newLineData.getID();
                // After a refresh AttachLine is expected to exist; only flow-chart lines carry
                // text to refresh.
                foreach (var line in this.AttachLine)
                {
                    if (line.LineID == lineID)
                    {
                        FlowChartLine fline = line as FlowChartLine;
                        if (fline != null)
                        {
                            fline.LineText.RefreshLineText(newLineData);
                        }
                    }
                }
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }

        public void SetFlowLineDataWithUndo(FlowChartLineModel newLineData, Boolean needCheckModifyState = true, Boolean needRefreshMap = true,Boolean DragNewLine=false)
        {
            // Does nothing when the map has no undo manager.
            if (this.Map.MapModel.UndoMG != null)
            {
                FlowChartLineModel oldLineData = this.NodeModel.GetLineData(newLineData.getID());
                // A line still being dragged out is applied without an undo entry. The new data is
                // then copied into the stored line object fetched just before.
                if (DragNewLine) {
                    FlowChartLineModel LineData = this.NodeModel.GetLineData(newLineData.getID(),false);
                    this.SetFlowLineData(newLineData, true, needRefreshMap, needCheckModifyState);
                    LineData.copyFrom(newLineData);
                    return;
                }
                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    //model线型数据中点A坐标平移，将Canvas上绘出的默认坐标点的线也移动到相同的位置
                    this.SetFlowLineData(newLineData, true, needRefreshMap, needCheckModifyState);
                }, () =>
                {
                    // If there was no line before, undo removes the new line instead of restoring
                    // an old one.
                    if (oldLineData != null)
                    {
                        this.SetFlowLineData(oldLineData, true, needRefreshMap, needCheckModifyState);
                    }
                    else
                    {
                        this.RemoveFlowLineData(newLineData.getID(), true, needRefreshMap, needCheckModifyState);
                    }
                });
            }
        }


        public bool RemoveFlowLineData(int lineID, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            //在地图数据model中的流程图线条信息
            this.NodeModel.RemoveLineData(lineID);

            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// No undo entry is made when the line does not exist.
        /// </summary>
        public void RemoveFlowLineDataWithUndo(int lineID, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            if (this.Map.MapModel.UndoMG != null)
            {
                FlowChartLineModel oldLineData = this.NodeModel.GetLineData(lineID);
                if (oldLineData == null)
                {
                    return;
                }

                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    this.RemoveFlowLineData(lineID, true, needRefreshMap, needCheckModifyState);
                }, () =>
                {
                    this.SetFlowLineData(oldLineData, true, needRefreshMap, needCheckModifyState);
                });
            }
        }

        /// <summary>
        /// Moves a line from this node to newNode as one undo step. The first half skips refreshing
        /// so the map renders once, after the second half. Undo reverses both halves in the same
        /// order.
        /// </summary>
        public void MoveFlowLineDataWithUndo(FlowChartLineModel newLineData, MindBaseNode newNode, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            if (this.Map.MapModel.UndoMG != null)
            {
                FlowChartLineModel oldLineData = this.NodeModel.GetLineData(newLineData.getID());
                if (oldLineData == null)
                {
                    return;
                }

                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    //移除线条原节点数据model、互联节点数据model
                    this.RemoveFlowLineData(newLineData.getID(), true, false, needCheckModifyState);
                    //更新线条新节点数据model、互链节点数据model
                    newNode.SetFlowLineData(newLineData, true, needRefreshMap, needCheckModifyState);
                }, () =>
                {
                    //移除线条新节点数据model、互联节点数据model
                    this.SetFlowLineData(oldLineData, true, false, needCheckModifyState);
                    //更新线条原节点数据model、互链节点数据model
                    newNode.RemoveFlowLineData(oldLineData.getID(), true, needRefreshMap, needCheckModifyState);
                });
            }
        }

        /// <summary>
        /// Returns false with no snapshot or save when the type is unchanged. This no-change check
        /// is shared by the other line-style setters except SetLineCaps.
        /// </summary>
        public bool SetLineType(MMLineType lineType, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            if (this.NodeModel.LineType == lineType)
            {
                return false;
            }
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            this.NodeModel.LineType = lineType;
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }

        public void SetLineTypeUndo(MMLineType lineType, Boolean needCheckModifyState = true)
        {
            if (this.Map.MapModel.UndoMG != null)
            {
                // The old type is captured before the entry is registered, so undo restores the
                // type from before this call. No entry is made when nothing would change.
                MMLineType undoLineType = this.NodeModel.LineType;
                if (undoLineType == lineType)
                {
                    return;
                }
                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    this.SetLineType(lineType, needCheckModifyState);
                }, () =>
                {
                    this.SetLineType(undoLineType, needCheckModifyState);
                });
            }
        }
        public bool SetLineColor(MindLine line, string lineColor, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            if (this.NodeModel.LineColor == lineColor)
            {
                return false;
            }
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            this.NodeModel.LineColor = lineColor;
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }

        public void SetLineColorUndo(MindLine line, string lineColor, Boolean needCheckModifyState = true)
        {
            // A flow-chart line (not the normal parent line) has its colour stored in its own line
            // data and is routed through the line-data undo. The node-level colour is left
            // unchanged.
            if (line != null && line.LineID != MindLine.NormalID)
            {//流程图节点
                FlowChartLineModel lineData = this.NodeModel.GetLineData(line.LineID);
                if (lineData == null)
                {
                    return;
                }
                if (lineData.color == lineColor)
                {
                    return;
                }
                lineData.color = lineColor;

                this.SetFlowLineDataWithUndo(lineData, needCheckModifyState);
            }
            else
            {//思维导图节点
                // Mind-map lines use the node's LineColor, with old and new values captured for
                // undo. Null is a valid value meaning no custom colour.
                if (this.Map.MapModel.UndoMG != null)
                {
                    string undoLine = this.NodeModel.LineColor;
                    if (undoLine == lineColor)
                    {
                        return;
                    }
                    this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        this.SetLineColor(line, lineColor, needCheckModifyState);
                    }, () =>
                    {
                        this.SetLineColor(line, undoLine, needCheckModifyState);
                    });
                }
            }
        }
        public bool SetLineThickness(MindLine line, MMLineThickness lineThickness, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            if (this.NodeModel.LineThickness == lineThickness)
            {
                return false;
            }
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            this.NodeModel.LineThickness = lineThickness;
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }

        public void SetLineThicknessUndo(MindLine line, MMLineThickness lineThickness, Boolean needCheckModifyState = true)
        {
            // Same split as SetLineColorUndo: flow-chart lines store thickness as an int in their
            // line data, and mind-map lines use the node's LineThickness.
            if (line != null && line.LineID != MindLine.NormalID)
            {//流程图节点
                FlowChartLineModel lineData = this.NodeModel.GetLineData(line.LineID);
                if (lineData == null)
                {
                    return;
                }
                if (lineData.thickness == (int)lineThickness)
                {
                    return;
                }
                lineData.thickness = (int)lineThickness;

                this.SetFlowLineDataWithUndo(lineData, needCheckModifyState);
            }
            else
            {//思维导图节点
                if (this.Map.MapModel.UndoMG != null)
                {
                    MMLineThickness undoLineThickness = this.NodeModel.LineThickness;
                    if (undoLineThickness == lineThickness)
                    {
                        return;
                    }
                    this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        this.SetLineThickness(line, lineThickness, needCheckModifyState);
                    }, () =>
                    {
                        this.SetLineThickness(line, undoLineThickness, needCheckModifyState);
                    });
                }
            }
        }
        /// <summary>
        /// Stores where the line starts on this node; SetEndLinePos below does the same for the
        /// end.
        /// </summary>
        public bool SetFrontLinePos(MindLine line, PointInNodeType frontLinePos, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            if (this.NodeModel.FrontLinePos == frontLinePos)
            {
                return false;
            }
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            this.NodeModel.FrontLinePos = frontLinePos;
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }

        public bool SetEndLinePos(MindLine line, PointInNodeType endLinePos, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            if (this.NodeModel.EndLinePos == endLinePos)
            {
                return false;
            }
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            this.NodeModel.EndLinePos = endLinePos;
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }
        /// <summary>
        /// Undo wrapper for the front anchor: it captures the old value and makes no entry when
        /// nothing changes. SetEndLinePosWithUndo does the same for the end.
        /// </summary>
        public void SetFrontLinePosWithUndo(MindLine line, PointInNodeType frontLinePos, Boolean needCheckModifyState = true)
        {
            if (this.Map.MapModel.UndoMG != null)
            {
                PointInNodeType undoFrontLinePos = this.NodeModel.FrontLinePos;
                if (undoFrontLinePos == frontLinePos)
                {
                    return;
                }
                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    this.SetFrontLinePos(line, frontLinePos, needCheckModifyState);
                }, () =>
                {
                    this.SetFrontLinePos(line, undoFrontLinePos, needCheckModifyState);
                });
            }
        }

        public void SetEndLinePosWithUndo(MindLine line, PointInNodeType endLinePos, Boolean needCheckModifyState = true)
        {
            if (this.Map.MapModel.UndoMG != null)
            {
                PointInNodeType undoEndLinePos = this.NodeModel.EndLinePos;
                if (undoEndLinePos == endLinePos)
                {
                    return;
                }
                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    this.SetEndLinePos(line, endLinePos, needCheckModifyState);
                }, () =>
                {
                    this.SetEndLinePos(line, undoEndLinePos, needCheckModifyState);
                });
            }
        }

        /// <summary>
        /// Compares the front cap (index 0) and end cap (index 1), so both arrays need at least two
        /// elements.
        /// </summary>
        public static bool isEqualCap(LineCapType[] lineCaps1, LineCapType[] lineCaps2)
        {
            return lineCaps1[0] == lineCaps2[0] && lineCaps1[1] == lineCaps2[1];
        }
        /// <summary>
        /// Unlike the other setters there is no no-change check: every call snapshots, writes both
        /// caps and can save.
        /// </summary>
        public bool SetLineCaps(MindLine line, LineCapType[] lineCaps, Boolean needSaveData = true, Boolean needRefreshMap = true, Boolean needCheckModifyState = true)
        {
            NodeModel copyNode = FileModifyCheck.FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(this.NodeModel);
            List<NodeModel> sourceNMs = new List<NodeModel>();
            sourceNMs.Add(copyNode);
            FileModifyCheck.FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, sourceNMs);
            this.NodeModel.FrontLineCap = lineCaps[0];
            this.NodeModel.EndLineCap = lineCaps[1];
            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    this.SaveData();
                    if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType);
                    }
                });
            }
            return true;
        }

        public void SetLineCapsWithUndo(MindLine line, LineCapType[] lineCaps, Boolean needCheckModifyState = true)
        {
            if (line != null && line.LineID != MindLine.NormalID)
            {//流程图节点
                FlowChartLineModel lineData = this.NodeModel.GetLineData(line.LineID);
                if (lineData == null)
                {
                    return;
                }
                // A flow-chart line stores caps as ints. It is left alone, with no undo entry,
                // when both already match.
                if (lineData.fCap == (int)lineCaps[0] && lineData.eCap == (int)lineCaps[1])
                {
                    return;
                }
                lineData.fCap = (int)lineCaps[0];
                lineData.eCap = (int)lineCaps[1];

                this.SetFlowLineDataWithUndo(lineData, needCheckModifyState);
            }
            else
            {//思维导图节点
                if (this.Map.MapModel.UndoMG != null)
                {
                    LineCapType[] undoLineCaps = new LineCapType[] { this.NodeModel.FrontLineCap, this.NodeModel.EndLineCap };
                    if (isEqualCap(undoLineCaps, lineCaps))
                    {
                        return;
                    }
                    this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        this.SetLineCaps(line, lineCaps, needCheckModifyState);
                    }, () =>
                    {
                        this.SetLineCaps(line, undoLineCaps, needCheckModifyState);
                    });
                }
            }

        }

        //是否接受的数据model中线条坐标信息发生平移
        public void UpdateLineOffset(List<MindBaseNode> allSelectedNodes, Vector offset)
        {
            // Shifts line data in memory only; nothing is saved here. Lines with no end node move
            // completely. So do lines whose end node is also among the dragged nodes, when more
            // than one is selected. Otherwise only a start point that is a drag point moves:
            // offset (10, -5) turns fPoint (100, 100) into (110, 95).
            List<FlowChartLineModel> lineDatas = this.NodeModel.GetAllLineData();
            if (lineDatas != null && lineDatas.Count > 0)
            {
                foreach (FlowChartLineModel lineModel in lineDatas)
                {
                    bool bNeedMove = false;

                    if (string.IsNullOrEmpty(lineModel.eID))
                    {//无直接关联节点的线条
                        bNeedMove = true;
                    }
                    else if (allSelectedNodes != null && allSelectedNodes.Count > 1
                        && allSelectedNodes.Find((MindBaseNode s) => s.NodeModel.identifier.Equals(lineModel.eID)) != null)
                    {//与多个拖动的节点都有关联，拖动的节点可能是互联关系
                        bNeedMove = true;
                    }

                    if (bNeedMove)
                    {
                        this.NodeModel.UpdateLineDataOffsetForLineModel(lineModel, offset);
                    }
                    else if (lineModel.fPos == (int)PointInNodeType.DRAG_POINT)
                    {
                        //针对互联的节点关系，只需更新起始点位置坐标
                        lineModel.fPoint = lineModel.fPoint + offset;
                    }
                }
            }
        }
    }
}

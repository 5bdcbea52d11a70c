/*
 * Core of a WPF drawing surface for mind maps and flow charts. It owns a VisualCollection whose
 * first two entries are the background and the line-text layer; lines are inserted between those
 * two, and nodes and buttons are appended above both. LoadData clears the surface, picks a layout
 * helper, builds the node tree from the model and renders it. The mouse handlers share fields for
 * selection, hover, editing and dragging: a press sets the state, moves act on it, and the release
 * commits the change and then resets the state in a finally block. Structural edits go through
 * RunUndoTransection and UndoMG so they can be undone.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.Enum;
using DAL;
using FormulaCommons;
using FormulaTextEditor.Controls;
using Infrastucture;
using MindNetCommon.FormAndCtrls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFMindControls.Data;
using WPFMindControls.FlowChart;
using WPFMindControls.Layout;
using WPFMindControls.Line;
using WPFMindControls.Node;
using WPFMindControls.Visualize;

namespace WPFMindControls.Map
{
    /// <summary>
    /// 脑图画布：承载节点、连线、按钮等绘图元素，负责数据加载、布局、鼠标交互
    /// </summary>
    public partial class MindMap : IKeyboardOwner
    {
        #region 事件
        public event BoolMapEventHandle TableActiveChanged;
        public event BoolMapEventHandle FreeLayoutStateChangedEvent;
        public event FormulaAssociateEventHandle ProgressAssociateTextEvent;
        public event SendEventHandle SendEventToAssociateFormEvent;
        public event InfoTipDele ErrorInfoShow;
        public event InfoTipDele NoticeInfoShow;
        public event InfoTipDele WarningInfoShow;
        public event InfoTipDele_New NoticeInfoShow_New;
        public event MessageBoxDele DeleTipShow;
        public event MapModelArgEventHandle GotoMap;
        public event MapModelArgEventHandle MapChanged;
        public event MapModelArgEventHandle MoveChildIntoSubmapEvent;
        public event MapModelArgEventHandle MoveFileNodeInto;
        /// <summary>
        /// Raised with the current selection list, e.g. after Clear, after a rubber-band selection,
        /// or after a release that narrows a multi-selection.
        /// </summary>
        public event MutiNodesEventHandle NodeSelectedChanged;
        public event NoArgsMapEventHandle MapLeftMouseDown;
        public event NoArgsMapEventHandle MapMouseDownEvent;
        public event NoArgsMapEventHandle MapRightMouseDown;
        public event NoArgsMapEventHandle MemoryClear;
        public event NoArgsMapEventHandle NodeFoldMouseUp;
        public event NoArgsMapEventHandle NodeUnFoldMouseUp;
        public event NoArgsMapEventHandle ReFetchImageEvent;
        public event NoArgsMapEventHandle RefreshUndoBtnState;
        public event NoArgsMapEventHandle RenderFinished;
        public event NoArgsMapEventHandle SkinChanged;
        public event NoArgsMapEventHandle ShowLoading;
        public event NoArgsMapEventHandle HideLoading;
        public event NoArgsMapEventHandle ShowPreview;
        public event NoArgsMapEventHandle HidePreview;
        public event NoArgsMapEventHandle OpenFormulaKeyboardEvent;
        public event NoArgsMapEventHandle CloseFormulaKeyboardEvent;
        public event NodeEventHandle CreatedNewNode;
        public event NodeEventHandle NodeDoubleClick;
        public event NodeEventHandle NodeFormulaInsert;
        public event NodeEventHandle NodeLinkEdit;
        public event NodeEventHandle NodeLinkInsert;
        public event NodeEventHandle NodeTableInsert;
        public event NodeEventHandle PrintNodeEvent;
        /// <summary>
        /// 拖动节点经过另一个节点
        /// </summary>
        public event NodeEventHandle DragToNodeEvent;
        public event NodeLinkEventHandle NodeLinkGotoEvent;
        public event NodeModelEventHandle GotoMainMapEvent;
        public event NodeModelEventHandle NewSubmapEvent;
        public event NodeModelEventHandle UploadImageEvent;
        #endregion

        #region 数据与状态
        /// <summary>
        /// Null until LoadData runs and again after Clear; many operations return early while it is
        /// null.
        /// </summary>
        public MapModel MapModel { get; set; }
        /// <summary>
        /// Root of the built node tree; while it is null, the mouse handlers do nothing beyond
        /// tracking positions.
        /// </summary>
        public MindBaseNode RootNode { get; set; }
        public SkinInfo Skin { get; set; }
        public DatabaseType DatabaseType { get; set; }
        /// <summary>
        /// 加载导图后要选中并显示的节点
        /// </summary>
        public NodeModel FocusNodeModel { get; set; }
        public bool IsStudentVersion { get; set; }
        public bool IsTeacher { get; set; }
        public ScrollViewer ScrollView { get; set; }
        /// <summary>
        /// 程序主窗口，坐标换算用
        /// </summary>
        public Window sourceWindow { get; set; }

        /// <summary>
        /// Replaced by CreateLayoutHelper whenever a map is loaded or free layout is toggled;
        /// StopDragging reads it to find the drop index.
        /// </summary>
        private BaseLayoutHelper _layoutHelper;
        public BaseLayoutHelper LayoutHelper => _layoutHelper;
        public FlowChartCtrlManager FlowChartManager { get; private set; }

        public MindBaseNode CurrentSelectedNode { get; set; }
        /// <summary>
        /// Can hold several nodes; CurrentSelectedNode is the one that leads a drag.
        /// </summary>
        public List<MindBaseNode> CurrentSelectedNodes { get; set; } = new List<MindBaseNode>();
        public MindLine CurrentSelectedLine { get; set; }
        public List<MindLine> CurrentSelectedLines { get; set; } = new List<MindLine>();
        public MindNormalNode CurrentEditNode { get; set; }
        public MindBaseNode CurrentHoveredNode { get; set; }
        public MindLine CurrentHoveredLine { get; set; }
        public FlowChartLineTextBox CurrentEditLineTextBox { get; set; }
        public FlowChartLineTextBox CurrentSelectedLineText { get; set; }
        public FlowChartLineTextBox CurrentHoverLineText { get; set; }
        public FlowChartLineTextBox DraggingLineText { get; set; }
        /// <summary>
        /// Filled by StartDragging with the grabbed node first; DragNodesTo moves everything
        /// relative to that first node, and StopDragging empties the list.
        /// </summary>
        public List<MindBaseNode> DraggingNodes { get; private set; } = new List<MindBaseNode>();
        /// <summary>
        /// 按下的流程图箭头按钮及其所属节点
        /// </summary>
        public ChartVisualButton FlowChartButton { get; set; }
        public MindBaseNode FlowChartParentNode { get; set; }
        private FlowOrientation _CreatOrient;

        /// <summary>
        /// 最近一次右键或粘贴的位置
        /// </summary>
        public Point LastMousePoint { get; set; }
        /// <summary>
        /// 画布四周留出的拖动空间
        /// </summary>
        public int MarginWidth { get; set; } = 300;

        private double _scale = 1;
        /// <summary>
        /// 宿主对画布的缩放比例（缩放由宿主完成），滚动位置换算用
        /// </summary>
        public double Scale
        {
            get { return _scale; }
            // Non-positive values become 1, so GetViewRect never divides by zero or produces a
            // flipped rectangle.
            set { _scale = value > 0 ? value : 1; }
        }
        /// <summary>
        /// 屏幕 DPI 缩放
        /// </summary>
        private double m_scaleX = 1;
        /// <summary>
        /// Both factors are read from the device transform when the control is loaded; they stay 1
        /// when there is no presentation source.
        /// </summary>
        private double m_scaleY = 1;

        private SolidColorBrush backBrush = Brushes.White;
        /// <summary>
        /// Backing store for the visual children; the constructor and ResetVisuals both put
        /// backgroundVisual at index 0 and LineTextLayer right after it, and AddLine relies on that
        /// order.
        /// </summary>
        private readonly VisualCollection visuals;
        private readonly DrawingVisual backgroundVisual;
        /// <summary>
        /// 流程图连线文字层
        /// </summary>
        public DrawingVisual LineTextLayer { get; private set; }
        private readonly DrawingVisual BecomeChildTip = new DrawingVisual();
        /// <summary>
        /// Non-null only while a rubber-band selection is being shown; ClearMouseMoveState removes
        /// it and sets it back to null.
        /// </summary>
        private DrawingVisual selectionSquare;
        private Point selectionSquareTopLeft;

        private readonly VisualButton newNodeVisualBtn;
        private readonly VisualButton newLabelVisualBtn;
        private readonly VisualButton toolTipBtn;
        private readonly Typeface ToolTipType = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        private System.Threading.Timer hideTimer;
        private System.Threading.Timer showTimer;
        /// <summary>
        /// When this is set and Ctrl is held during a left press, the press opens this link instead
        /// of changing the selection.
        /// </summary>
        private LinkInfo m_tempLinkInfo;
        private GraphicsLayoutHelper.CameraWizard cameraWizard;

        private bool isRendered;
        /// <summary>
        /// 大于 0 时暂不重绘（撤销事务中），恢复到 0 时重绘一次
        /// </summary>
        private int m_renderSuspendCount;
        private bool isNewNode;
        private bool stopNewNode;
        /// <summary>
        /// True for free-layout maps and for every loaded flow chart; it must be set before the
        /// layout helper is created, because CreateLayoutHelper reads it.
        /// </summary>
        private bool m_isFreeLayout;

        private Point clickPoint;
        private Point rightClickPoint;
        private Point mouseMovePoint;
        private MindBaseNode _currentRightClickNode;
        private MapModel _mapModelWhileMouseDown;
        private bool _rightMouseDown;
        private bool _rightMouseDrag;
        private bool _rightMouseDragWithNode;
        private Point _rightDragLastPoint;
        private bool _leftMouseDragWithoutNode;
        /// <summary>
        /// When true, a left press ends node editing, and moves made with the left button down go
        /// to LeftMouseMove; the release resets it.
        /// </summary>
        private bool isLeftMouseCap;
        private bool isMultiSelecting;
        /// <summary>
        /// Checked on release in free layout: if it is still true without Ctrl and several nodes
        /// are selected, the selection shrinks to CurrentSelectedNode.
        /// </summary>
        private bool m_currentInitSelect;
        /// <summary>
        /// True when a left press lands on the node being edited; the press then skips mouse
        /// capture, and the release skips its own handling and leaves capture alone.
        /// </summary>
        private bool m_isEditNodeHit;
        private bool m_isEditingLineText;
        private MindBaseNode preFoldNode;

        private bool isResizing;
        private MindNormalNode resizeNode;
        private VisualAdorner currentResizeAdnorer;

        /// <summary>
        /// 拖动节点：起点、移动的全部节点及其起始位置
        /// </summary>
        private bool isDragging;
        /// <summary>
        /// Press position for left-button drags, or the right-click position for right-button
        /// drags; the drag threshold and drag offsets are measured from it.
        /// </summary>
        private Point m_dragStartPoint;
        /// <summary>
        /// Used only in free layout: every visible node of the dragged branches, each listed once,
        /// all moved together.
        /// </summary>
        private List<MindBaseNode> m_dragMoveNodes = new List<MindBaseNode>();
        /// <summary>
        /// Location of the first dragged node when the drag began; DragNodesTo adds the mouse
        /// movement to it.
        /// </summary>
        private Point m_dragStartLocation;
        private FreeLayoutHelper m_freeGuideHelper;
        private MindLine m_dragLine;

        private bool _becomeChildTipHasShown;
        /// <summary>
        /// Node currently showing the become-child tip; StopDragging makes it the new parent of the
        /// dragged nodes.
        /// </summary>
        private MindBaseNode tipShownNode;

        /// <summary>
        /// 鼠标移动超过该距离才算拖动
        /// </summary>
        private const double DragThreshold = 4;
        #endregion

        #region 图标
        /// <summary>
        /// Each read fetches the geometry again through WPFUtil.GetGeometry.
        /// </summary>
        public Geometry Shrink_icon_geometry => WPFUtil.GetGeometry("icon_shrink");
        public Geometry Enlarge_icon_geometry => WPFUtil.GetGeometry("icon_enlarge");
        public Geometry Submap_icon_geometry => WPFUtil.GetGeometry("icon_submap");
        public Geometry GotoMainMap_icon_geometry => WPFUtil.GetGeometry("icon_gotoMainMap");
        public Geometry Formula_icon_geometry => WPFUtil.GetGeometry("icon_formula");
        #endregion

        public MindMap()
        {
            // The background goes in first and the line-text layer second, so AddLine's Insert(1)
            // places lines between them, and nodes and buttons added later lie above both.
            visuals = new VisualCollection(this);
            backgroundVisual = new DrawingVisual();
            visuals.Add(backgroundVisual);
            LineTextLayer = new DrawingVisual();
            visuals.Add(LineTextLayer);

            Size btnSize = GetNewBtnSize();
            // A corner radius of half the width makes the 16 by 16 buttons round.
            newNodeVisualBtn = new VisualButton(new Rect(btnSize), Enlarge_icon_geometry, null, VisualButtonBrush) { CornerRadius = btnSize.Width / 2 };
            newLabelVisualBtn = new VisualButton(new Rect(btnSize), WPFUtil.GetGeometry("icon_more"), null, VisualButtonBrush) { CornerRadius = btnSize.Width / 2 };
            toolTipBtn = new VisualButton(new Rect(), null);

            FlowChartManager = new FlowChartCtrlManager(this);
            // Placeholder until LoadData chooses a helper for the loaded map.
            _layoutHelper = new VerticalLayoutHelper();

            Focusable = true;
            AllowDrop = true;
            MouseLeftButtonDown += MindMap_MouseLeftButtonDown;
            MouseLeftButtonUp += MindMap_MouseLeftButtonUp;
            MouseRightButtonDown += MindMap_MouseRightButtonDown;
            MouseRightButtonUp += MindMap_MouseRightButtonUp;
            MouseMove += MindMap_MouseMove;
            DragToNodeEvent += MindMap_DragToNodeEvent;
            Loaded += MindMap_Loaded;
            // Listens for formula-association picks, focus requests and refreshed image addresses
            // published through the event aggregator.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AssociateSelectedEvent>().Subscribe(OnAssociateSelected);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Subscribe(OnSetFocus);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<NodeImageURIUpdated>().Subscribe(OnNodeImageURIUpdated);
        }

        /// <summary>
        /// 设置页选完颜色、关闭下拉框后：正在编辑节点时把键盘焦点交回导图
        /// </summary>
        private void OnSetFocus(bool focus)
        {
            if (focus && CurrentEditNode != null)
                SetFocus();
        }

        /// <summary>
        /// 重新取得了图片地址的节点（可能在后台线程发布）：显示中的导图里对应的图片节点重新加载图片
        /// </summary>
        private void OnNodeImageURIUpdated(List<NodeModel> nodeModels)
        {
            // Switches to the UI thread before touching visuals; a model with no matching node, or
            // whose node is not an image node, is skipped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (NodeModel nodeModel in nodeModels)
                {
                    (RootNode?.GetNodeByModelIdentifier(nodeModel.Identifier) as MindImageNode)?.LoadImageAsync(true);
                }
            }));
        }

        private void UndoMG_StateChanged()
        {
            // 撤销步骤也可能在后台线程登记，按钮在界面线程刷新
            Dispatcher.BeginInvoke(new Action(() => RefreshUndoBtnState?.Invoke()));
        }

        /// <summary>
        /// 公式联想列表选定一项：在编辑中的节点里用它替换输入的关键字
        /// </summary>
        private void OnAssociateSelected(Associate item)
        {
            // Does nothing when no node is being edited.
            CurrentEditNode?.InsertLatex(item.latex, item.movefor, new Range(item.TextRange.Location, item.TextRange.Length), true);
        }

        private void MindMap_Loaded(object sender, RoutedEventArgs e)
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                // M11 and M22 are the device-pixel factors; e.g. 1.5 on a 144-DPI screen, where 96
                // DPI gives 1.
                m_scaleX = source.CompositionTarget.TransformToDevice.M11;
                m_scaleY = source.CompositionTarget.TransformToDevice.M22;
            }
        }

        #region 可视元素
        protected override int VisualChildrenCount => visuals.Count;

        /// <summary>
        /// WPF renders and hit-tests the children through these two overrides, in collection order
        /// from bottom to top.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }

        /// <summary>
        /// 加到最上层。checkExist 为 true 时已有的元素保持原位；为 false 时已有的元素移到最上层
        /// </summary>
        public void AddVisual(Visual visual, bool checkExist = true)
        {
            if (visual == null)
                return;
            if (visuals.Contains(visual))
            {
                if (checkExist)
                    return;
                // A visual can appear in the collection only once, so it is removed before being
                // added again at the top.
                visuals.Remove(visual);
            }
            visuals.Add(visual);
        }

        public void RemoveVisual(Visual visual)
        {
            if (visual != null && visuals.Contains(visual))
            {
                visuals.Remove(visual);
            }
        }

        public bool ContainVisual(Visual visual)
        {
            return visual != null && visuals.Contains(visual);
        }

        /// <summary>
        /// 连线放在背景之上、文字层和节点之下
        /// </summary>
        public void AddLine(MindVisual line, bool checkExist = true)
        {
            if (line == null)
                return;
            if (!visuals.Contains(line))
            {
                // Index 1 is just above the background, so each new line goes below the lines
                // inserted before it and below LineTextLayer.
                visuals.Insert(1, line);
            }
            else if (!checkExist)
            {
                visuals.Remove(line);
                visuals.Insert(1, line);
            }
            if (line is FlowChartLine flowLine && !string.IsNullOrEmpty(flowLine.LineText.Text))
            {
                flowLine.AddLineText();
            }
        }

        public void RemoveLine(MindVisual line)
        {
            if (line == null)
                return;
            if (line is MindLine mindLine)
            {
                // Drops the line from the selection and hover references, so later clicks and
                // hovers do not act on a removed line.
                mindLine.Remove();
                CurrentSelectedLines.Remove(mindLine);
                if (CurrentSelectedLine == mindLine)
                    CurrentSelectedLine = null;
                if (CurrentHoveredLine == mindLine)
                    CurrentHoveredLine = null;
            }
            if (line is FlowChartLine flowLine)
            {
                flowLine.RemoveLineText();
            }
            RemoveVisual(line);
        }

        /// <summary>
        /// 显示节点：节点本身、它的按钮和与父节点的连线
        /// </summary>
        public void AddNode(MindBaseNode node, bool checkExist = true)
        {
            if (node == null)
                return;
            // Map is set here as well as in BuildNode, so nodes built by other paths also point to
            // this map.
            node.Map = this;
            AddVisual(node, checkExist);
            // 按钮放在节点之上
            AddVisual(node.FoldedBtn, false);
            AddVisual(node.SubmapBtn, false);
            AddVisual(node.GotoMainMapBtn, false);
            AddVisual(node.FormulaBtn, false);
            // Connection lines are set up before AttachLine is read; checkExist true leaves lines
            // that are already present in their current order.
            node.configConnectLine();
            if (node.AttachLine != null)
            {
                foreach (MindLine line in node.AttachLine)
                {
                    AddLine(line, true);
                }
            }
            // A selected image node gets its adorner back when it is shown again.
            if (node is MindImageNode imageNode && node.Selected)
            {
                imageNode.ShowAdorner();
            }
        }

        /// <summary>
        /// 隐藏节点及其按钮、连线
        /// </summary>
        public void RemoveNode(MindBaseNode node)
        {
            if (node == null)
                return;
            RemoveVisual(node);
            RemoveVisual(node.FoldedBtn);
            RemoveVisual(node.SubmapBtn);
            RemoveVisual(node.GotoMainMapBtn);
            RemoveVisual(node.FormulaBtn);
            if (node.AttachLine != null)
            {
                foreach (MindLine line in node.AttachLine)
                {
                    RemoveLine(line);
                }
            }
            if (node is MindImageNode imageNode)
            {
                imageNode.HideAdorner();
            }
            // The new-node buttons sit under the hovered node, so they are hidden along with it.
            if (CurrentHoveredNode == node)
            {
                CurrentHoveredNode = null;
                HideNewBtn();
            }
        }

        /// <summary>
        /// 只留下背景和文字层
        /// </summary>
        private void ResetVisuals()
        {
            // Rebuilds the two base layers in the same order as the constructor, and drops the old
            // map's line texts from LineTextLayer.
            visuals.Clear();
            visuals.Add(backgroundVisual);
            LineTextLayer.Children.Clear();
            visuals.Add(LineTextLayer);
        }
        #endregion

        #region 数据加载
        private BaseLayoutHelper CreateLayoutHelper()
        {
            // Checks run in this order: no map gives vertical; a flow chart gives the flow-chart
            // helper even though m_isFreeLayout is also true for it; then free layout; then the
            // map's LayoutType, with vertical as the fallback.
            if (MapModel == null)
                return new VerticalLayoutHelper();
            if (MapModel.ItemType == MMItemType.FlowChart)
                return new FlowChartLayoutHelper();
            if (m_isFreeLayout)
                return new FreeLayoutHelper();
            switch (MapModel.LayoutType)
            {
                case PageLayoutType.Classical:
                    return new ClassicalLayoutHelper();
                case PageLayoutType.Horizontal:
                    return new HorizentalLayoutHelper();
                default:
                    return new VerticalLayoutHelper();
            }
        }

        /// <summary>
        /// 由数据建立节点及其子孙（不加入画布）
        /// </summary>
        /// <param name="loadChildren">同时建立子孙节点</param>
        /// <param name="show">建立后加入画布（展开的子孙一起）</param>
        public Task<MindBaseNode> LoadNodeData(NodeModel nodeModel, bool loadChildren = true, bool show = false)
        {
            // Builds synchronously and returns an already completed task; the result is null when
            // nodeModel or MapModel is null.
            MindBaseNode node = BuildNode(nodeModel, loadChildren);
            if (node != null)
            {
                if (show)
                {
                    AddNode(node);
                    // Descendants are shown only when the node is unfolded.
                    if (!node.Folded)
                        node.ShowAllChildren();
                }
            }
            return Task.FromResult(node);
        }

        private MindBaseNode BuildNode(NodeModel nodeModel, bool loadChildren)
        {
            if (nodeModel == null || MapModel == null)
                return null;
            // A model loaded without a map gets the current one.
            if (nodeModel.MapModel == null)
                nodeModel.MapModel = MapModel;
            MindBaseNode node;
            if (nodeModel.NodeType == MMNodeType.ImageNode)
            {
                // Image nodes start with a loading bitmap; loadNodeImage later requests the images
                // near the visible area.
                node = MindBaseNode.createImageNodeFromModel(MapModel, nodeModel, Skin, ImageLoader.GetInstance().GetImageLoadingBitmap(), true);
            }
            else
            {
                node = MindBaseNode.createNodeFromModel(MapModel, nodeModel, Skin, true);
            }
            node.Map = this;
            // Saved relative positions are used only in free layout.
            if (m_isFreeLayout && nodeModel.RelativeLocation.HasValue)
            {
                node.RelativePostion = nodeModel.RelativeLocation;
            }
            if (loadChildren)
            {
                // Iterates over a copy of the model list, so the loop is unaffected if adding a
                // child changes SubNodeModels.
                foreach (NodeModel subModel in nodeModel.SubNodeModels.ToList())
                {
                    MindBaseNode child = BuildNode(subModel, true);
                    if (child != null)
                    {
                        node.AddChildNode(child, null, false);
                    }
                }
                // Runs only after every child has been attached.
                node.ValidateSubNodes();
                node.SetDefaultLastDragNode();
            }
            return node;
        }

        /// <summary>
        /// 加载并显示一张导图
        /// </summary>
        /// <param name="keepScrollPosition">记录并恢复滚动位置（预览等临时显示不需要）</param>
        public async Task LoadData(MapModel mapModel, SkinInfo skin, DatabaseType databaseType, bool keepScrollPosition = true)
        {
            // Editing ends before Clear drops the references to the node and line text being
            // edited.
            EndEditNode(false);
            EndEditLineText(false);
            // Only when switching to a different map: the old map's scroll position is saved
            // before Clear sets MapModel to null.
            if (MapModel != null && MapModel != mapModel && keepScrollPosition && ScrollView != null && DatabaseType == DatabaseType.SQLite)
            {
                RecordScrollLocation();
            }
            Clear();
            if (mapModel == null)
                return;

            MapModel = mapModel;
            // 登记了一步、撤销或重做后刷新撤销、重做按钮
            mapModel.UndoMG.StateChanged -= UndoMG_StateChanged;
            mapModel.UndoMG.StateChanged += UndoMG_StateChanged;
            // A null skin keeps the current one.
            Skin = skin ?? Skin;
            DatabaseType = databaseType;
            // A flow chart is always loaded in free layout; the static FreeLayoutEnable is shared
            // by every instance, and both flags must be set before CreateLayoutHelper runs.
            m_isFreeLayout = mapModel.isFreelayout || mapModel.ItemType == MMItemType.FlowChart;
            FreeLayoutHelper.FreeLayoutEnable = m_isFreeLayout;
            _layoutHelper = CreateLayoutHelper();
            UpdateBackBrush();

            RootNode = await LoadNodeData(mapModel.RootNodeModel, true, true);
            if (RootNode == null)
                return;
            // After loading, the root is shown unfolded.
            if (RootNode.Folded)
            {
                RootNode.UnfoldSelf(false, false);
            }

            MapChanged?.Invoke(mapModel);
            // The preview is shown for every database type other than SQLite.
            if (DatabaseType == DatabaseType.SQLite)
                HidePreview?.Invoke();
            else
                ShowPreview?.Invoke();

            NodeModel focusModel = FocusNodeModel;
            // FocusNodeModel applies to a single load, so it is cleared before use.
            FocusNodeModel = null;
            MindBaseNode focusNode = focusModel == null ? null : RootNode.GetNodeByModel(focusModel);
            // Initial view priority: the focus node, then a saved scroll position, then the root
            // in free layout, otherwise the root centred.
            Point? savedScroll = keepScrollPosition ? ConfigHelper.GetPageScrollPos(mapModel.Identifier) : null;
            if (focusNode != null)
            {
                Render();
                SelectNode(focusNode);
                ScrollNodeToVisibleRect(focusNode, true);
            }
            else if (savedScroll.HasValue)
            {
                RenderWithInitPoint(savedScroll.Value);
            }
            else if (m_isFreeLayout)
            {
                RenderWithFocusNode(RootNode);
                ScrollNodeToVisibleRect(RootNode, true);
            }
            else
            {
                RenderWithRootNodeInCenter();
            }
            RefreshUndoBtnState?.Invoke();
            // Runs after rendering, since loadNodeImage does nothing while isRendered is false.
            loadNodeImage();
        }

        /// <summary>
        /// 打开新建的导图，并开始编辑根节点
        /// </summary>
        public async void LoadNewData(MapModel mapModel, SkinInfo skin)
        {
            // Opens the map as SQLite data and, unless it is a flow chart, selects the root and
            // starts editing it.
            await LoadData(mapModel, skin, DatabaseType.SQLite);
            if (RootNode is MindNormalNode root && !IsFlowChart())
            {
                SelectNode(root);
                EditNode(root);
            }
        }

        /// <summary>
        /// 清空画布
        /// </summary>
        public void Clear()
        {
            // Pending image loads are cancelled before any node reference is dropped.
            ImageLoader.GetInstance().CancelAllTasks();
            CurrentEditNode = null;
            CurrentEditLineTextBox = null;
            CurrentSelectedNode = null;
            // Selection, hover, drag and edit references are all reset, so no handler acts on
            // nodes of the previous map.
            CurrentSelectedNodes = new List<MindBaseNode>();
            CurrentSelectedLine = null;
            CurrentSelectedLines = new List<MindLine>();
            CurrentSelectedLineText = null;
            CurrentHoveredNode = null;
            CurrentHoveredLine = null;
            CurrentHoverLineText = null;
            DraggingLineText = null;
            DraggingNodes = new List<MindBaseNode>();
            m_dragMoveNodes = new List<MindBaseNode>();
            _currentRightClickNode = null;
            isDragging = false;
            isResizing = false;
            _becomeChildTipHasShown = false;
            tipShownNode = null;
            FlowChartManager.CurrentNode = null;
            RootNode = null;
            MapModel = null;
            isRendered = false;
            ResetVisuals();
            // Opening and closing a render context without drawing anything empties the background
            // drawing.
            using (backgroundVisual.RenderOpen())
            {
            }
            // Listeners are told that the selection is now empty.
            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }

        /// <summary>
        /// 切换自由布局
        /// </summary>
        public void UpdateFreeLayoutMode(bool enable)
        {
            // Flow charts stay in free layout, and nothing happens before a map is loaded.
            if (MapModel == null || RootNode == null || MapModel.ItemType == MMItemType.FlowChart)
                return;
            // This is a no-op only when both the model flag and the local flag already match the
            // request.
            if (MapModel.isFreelayout == enable && m_isFreeLayout == enable)
                return;
            EndEditNode(false);
            // 第一次进入自由布局时把当前位置记为自由位置；以后沿用保存的位置
            bool firstChange = enable && !RootNode.NodeModel.RelativeLocation.HasValue;
            MapModel.isFreelayout = enable;
            m_isFreeLayout = enable;
            FreeLayoutHelper.FreeLayoutEnable = enable;
            // Node locations are converted and saved inside one data transaction.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                RootNode.UpdateLocationWithFreeLayoutStyleRecursive(firstChange);
                SaveData();
                ChangeMapModifyTime(ModifyPriority.Middle);
            }, null, false);
            // Recreated after the flags change, because CreateLayoutHelper reads m_isFreeLayout.
            _layoutHelper = CreateLayoutHelper();
            FreeLayoutStateChangedEvent?.Invoke(enable);
            MapChanged?.Invoke(MapModel);
            // Re-renders around the selected node, or around the root when nothing is selected.
            RenderWithFocusNode(CurrentSelectedNode ?? RootNode);
        }

        public void ShowLoadingHud(bool show)
        {
            if (show)
                ShowLoading?.Invoke();
            else
                HideLoading?.Invoke();
        }

        /// <summary>
        /// 加载可视区域附近的图片节点
        /// </summary>
        public void loadNodeImage()
        {
            if (RootNode == null || !isRendered)
                return;
            Rect viewRect = GetViewRect();
            // Grows the view by half its size on each side: an 800 by 600 view at (100, 100)
            // becomes 1600 by 1200 at (-300, -200).
            viewRect.Inflate(viewRect.Width / 2, viewRect.Height / 2);
            RootNode.LoadNodeImage(viewRect);
        }

        /// <summary>
        /// 暂停或恢复重绘：撤销事务开始时暂停，结束时恢复并重绘一次
        /// </summary>
        public void renderMap(bool render)
        {
            // Suspensions nest: two false calls need two true calls, and only the call that brings
            // the count back to 0 renders.
            if (!render)
            {
                m_renderSuspendCount++;
                return;
            }
            // A true call with nothing suspended keeps the count at 0 and renders right away.
            if (m_renderSuspendCount > 0)
                m_renderSuspendCount--;
            if (m_renderSuspendCount == 0 && RootNode != null)
            {
                RenderWithFocusNode(CurrentSelectedNode ?? RootNode);
            }
        }
        #endregion

        #region 视图
        /// <summary>
        /// 可视区域（导图坐标）
        /// </summary>
        public Rect GetViewRect()
        {
            // Without a scroll viewer the whole control is the view.
            if (ScrollView == null)
                return new Rect(0, 0, ActualWidth, ActualHeight);
            // Scroll offsets are in scaled pixels, and dividing by Scale gives map units; e.g. an
            // offset of 400 at Scale 2 is x = 200.
            return new Rect(ScrollView.HorizontalOffset / Scale, ScrollView.VerticalOffset / Scale, ScrollView.ViewportWidth / Scale, ScrollView.ViewportHeight / Scale);
        }

        public void ScrollToPoint(Point point)
        {
            if (ScrollView == null)
                return;
            // Negative targets are clamped to 0.
            ScrollView.ScrollToHorizontalOffset(Math.Max(0, point.X));
            ScrollView.ScrollToVerticalOffset(Math.Max(0, point.Y));
        }

        private void initScroll(Point point)
        {
            // Updating the layout first gives the scroll viewer its current extent before it
            // scrolls.
            ScrollView?.UpdateLayout();
            ScrollToPoint(point);
        }

        public void OpenFormulaKeyboard()
        {
            OpenFormulaKeyboardEvent?.Invoke();
        }

        public void CloseFormulaKeyboard()
        {
            CloseFormulaKeyboardEvent?.Invoke();
        }

        /// <summary>
        /// 悬停节点下方“新建子节点”和“更多选项”两个按钮的大小
        /// </summary>
        public Size GetNewBtnSize()
        {
            return new Size(16, 16);
        }

        /// <summary>
        /// 可编辑的导图中，在悬停的节点下方显示新建按钮
        /// </summary>
        private void configNewBtnState()
        {
            MindBaseNode node = CurrentHoveredNode;
            // The buttons appear only for a hovered, visible, non-label node in an editable map
            // that is not a flow chart, while nothing is being dragged and the node is not being
            // edited.
            bool show = node != null && RootNode != null && IsEditEnable() && !IsFlowChart() && !isDragging
                && node.NodeModel.NodeType != MMNodeType.Label && !(node is MindNormalNode normal && normal.IsEditing)
                && ContainVisual(node);
            if (!show)
            {
                HideNewBtn();
                return;
            }
            Rect rect = node.GetHoverRect();
            Size size = GetNewBtnSize();
            // Both buttons sit under the right end of the hover rectangle, 2 apart: with Right at
            // 200 and size 16, the new-node button starts at 166 and the other at 184.
            newNodeVisualBtn.Location = new Point(rect.Right - size.Width * 2 - 2, rect.Bottom);
            newNodeVisualBtn.Size = size;
            newLabelVisualBtn.Location = new Point(rect.Right - size.Width, rect.Bottom);
            newLabelVisualBtn.Size = size;
            newNodeVisualBtn.Render();
            newLabelVisualBtn.Render();
            // checkExist true leaves buttons that are already shown where they are in the stacking
            // order.
            AddVisual(newNodeVisualBtn, true);
            AddVisual(newLabelVisualBtn, true);
        }

        public void HideNewBtn()
        {
            RemoveVisual(newNodeVisualBtn);
            RemoveVisual(newLabelVisualBtn);
        }

        private void ShowTipBtn()
        {
            AddVisual(toolTipBtn, false);
        }

        private void HideTipBtn()
        {
            RemoveVisual(toolTipBtn);
            if (hideTimer != null)
            {
                hideTimer.Dispose();
                hideTimer = null;
            }
        }

        /// <summary>
        /// 与几何区域相交的可见节点
        /// </summary>
        public List<MindBaseNode> getNodes(RectangleGeometry geometry)
        {
            List<MindBaseNode> nodes = new List<MindBaseNode>();
            if (RootNode != null && geometry != null)
            {
                // Nodes are listed in pre-order from the root.
                CollectNodes(RootNode, geometry.Rect, nodes);
            }
            return nodes;
        }

        private void CollectNodes(MindBaseNode node, Rect rect, List<MindBaseNode> nodes)
        {
            // A flow chart's root is never collected; a node's children are visited when
            // ShouldConsiderChild allows it, and the root's children are always visited.
            bool invisibleRoot = node.ParentNode == null && IsFlowChart();
            if (!invisibleRoot && rect.IntersectsWith(node.ContentRect))
            {
                nodes.Add(node);
            }
            if (BaseLayoutHelper.ShouldConsiderChild(node) || node.ParentNode == null)
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    CollectNodes(child, rect, nodes);
                }
            }
        }
        #endregion

        #region 连线设置
        /// <summary>
        /// 修改导图的线型，自定义了线型的节点恢复跟随导图
        /// </summary>
        public void LineTypeChange(MMLineType lineType)
        {
            if (RootNode == null || MapModel == null)
                return;
            // The old type is captured for the undo action.
            MMLineType oldType = MapModel.LineType;
            if (oldType == lineType)
                return;
            // The map-level change and the reset of each customised node are registered inside one
            // RunUndoTransection call; redo and undo both save the data and raise MapChanged.
            RunUndoTransection(() =>
            {
                MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    MapModel.LineType = lineType;
                    SaveData();
                    MapChanged?.Invoke(MapModel);
                }, () =>
                {
                    MapModel.LineType = oldType;
                    SaveData();
                    MapChanged?.Invoke(MapModel);
                });
                List<MindBaseNode> nodes = new List<MindBaseNode>();
                CollectCustomLineTypeNodes(RootNode, nodes);
                foreach (MindBaseNode node in nodes)
                {
                    node.SetLineTypeUndo(MMLineType.Default);
                }
                ChangeMapModifyTime(ModifyPriority.Comman);
            }, true, true);
        }

        /// <summary>
        /// Pre-order walk that includes the root and ignores folding, so hidden nodes are reset
        /// too.
        /// </summary>
        private static void CollectCustomLineTypeNodes(MindBaseNode node, List<MindBaseNode> nodes)
        {
            if (node.NodeModel.LineType != MMLineType.Default)
                nodes.Add(node);
            foreach (MindBaseNode child in node.ChildNodes)
            {
                CollectCustomLineTypeNodes(child, nodes);
            }
        }

        /// <summary>
        /// 修改导图的连线颜色（根节点），自定义了连线颜色的节点恢复跟随
        /// </summary>
        public void LineColorChanged(string lineColor)
        {
            if (RootNode == null)
                return;
            // The map's line colour is the root node's LineColor.
            string oldColor = RootNode.NodeModel.LineColor;
            if (oldColor == lineColor)
                return;
            RunUndoTransection(() =>
            {
                MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    RootNode.SetLineColor(null, lineColor, true, false);
                    MapChanged?.Invoke(MapModel);
                }, () =>
                {
                    RootNode.SetLineColor(null, oldColor, true, false);
                    MapChanged?.Invoke(MapModel);
                });
                List<MindBaseNode> nodes = new List<MindBaseNode>();
                // Collects the nodes with a custom line colour, which are then reset to follow the
                // root.
                RootNode.AllChildHasCustomType("LineColor", nodes);
                foreach (MindBaseNode node in nodes)
                {
                    node.SetLineColorUndo(null, null, true);
                }
            }, true, true);
        }
        #endregion

        #region 选择
        /// <summary>
        /// 点击节点后调整选择；返回选择是否改变
        /// </summary>
        private bool justfyNodeSelected(MindBaseNode node)
        {
            if (node == null)
                return false;
            // 流程图的根节点不可选中
            if (IsFlowChart() && node.ParentNode == null)
                return false;
            // With Ctrl held, a click toggles the node into or out of the selection and always
            // counts as a change.
            if (isMultiSelecting)
            {
                if (CurrentSelectedNodes.Contains(node))
                {
                    CurrentSelectedNodes.Remove(node);
                    node.UnSelect();
                }
                else
                {
                    CurrentSelectedNodes.Add(node);
                    node.Select();
                }
                return true;
            }
            // Clicking the only selected node changes nothing.
            if (CurrentSelectedNodes.Count == 1 && CurrentSelectedNodes[0] == node)
            {
                return false;
            }
            // Otherwise the whole selection, lines included, is replaced by this node; e.g. with A
            // and B selected, clicking A unselects both, reselects A and returns true.
            foreach (MindBaseNode item in CurrentSelectedNodes)
            {
                item.UnSelect();
            }
            CurrentSelectedNodes = new List<MindBaseNode> { node };
            node.Select();
            UnselectAllLines();
            return true;
        }

        private void SelectNodesInSquare(Rect rect)
        {
            List<MindBaseNode> nodes = getNodes(new RectangleGeometry(rect));
            // An empty rectangle keeps the previous selection.
            if (nodes.Count == 0)
                return;
            foreach (MindBaseNode item in CurrentSelectedNodes)
            {
                item.UnSelect();
            }
            foreach (MindBaseNode node in nodes)
            {
                node.Select();
            }
            CurrentSelectedNodes = nodes;
            // The first node collected, in walk order from the root, becomes the node that leads
            // later drags.
            CurrentSelectedNode = nodes[0];
            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }
        #endregion

        #region 鼠标
        private void MindMap_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Takes keyboard focus first so key handling goes to the map.
            SetFocus();
            Point pt = e.GetPosition(this);
            clickPoint = pt;
            mouseMovePoint = pt;
            LastMousePoint = pt;
            // Raised even when no map is loaded.
            MapMouseDownEvent?.Invoke();
            if (RootNode == null)
                return;
            isMultiSelecting = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            HideTipBtn();
            // 按住 Ctrl 单击节点文字中的链接：访问链接
            if (isMultiSelecting && m_tempLinkInfo != null)
            {
                OpenLink(m_tempLinkInfo);
                return;
            }

            // A double click goes only to the double-click hit test, with no capture or drag
            // setup.
            if (e.ClickCount >= 2)
            {
                RunHitTest(doubleClickCallback, pt);
                return;
            }

            m_isEditNodeHit = false;
            m_isEditingLineText = false;
            // The single-click hit test must run before the checks below, which read the flags it
            // can set.
            RunHitTest(singleClickCallback, pt);
            // 点在正在编辑的节点上时，鼠标交给编辑器处理
            if (m_isEditNodeHit)
                return;
            // 点在别的元素上（按钮除外，例如编辑中节点的公式按钮）结束编辑
            if (CurrentEditNode != null && isLeftMouseCap)
            {
                EndEditNode(false);
            }
            // Line-text editing ends unless the text box being edited is the selected line text.
            if (CurrentEditLineTextBox != null && CurrentEditLineTextBox != CurrentSelectedLineText)
            {
                EndEditLineText(false);
            }
            m_dragStartPoint = pt;
            // Capture keeps move and release events arriving even when the pointer leaves the
            // control.
            CaptureMouse();
        }

        /// <summary>
        /// 节点链接（LinkPath 为“文件名/节点文字”，LinkUri 为目标节点标识）跳到目标节点；网址链接用系统浏览器打开，打不开时标记为失效
        /// </summary>
        private void OpenLink(LinkInfo link)
        {
            if (!string.IsNullOrEmpty(link.LinkPath))
            {
                GotoLinkNode(link.LinkUri);
                return;
            }
            // Any exception from Process.Start marks the link as lost, and a successful start
            // clears that mark.
            try
            {
                System.Diagnostics.Process.Start(link.LinkUri);
                IsLostCurrentLink(false);
            }
            catch (Exception)
            {
                IsLostCurrentLink(true);
            }
        }

        private void MindMap_MouseMove(object sender, MouseEventArgs e)
        {
            Point pt = e.GetPosition(this);
            if (RootNode == null)
            {
                // Without a map, only the pointer position is tracked.
                mouseMovePoint = pt;
                return;
            }
            // && binds tighter than ||, so left-button moves are handled when the press was
            // captured or a rubber-band drag is running.
            if (e.LeftButton == MouseButtonState.Pressed && isLeftMouseCap || _leftMouseDragWithoutNode && e.LeftButton == MouseButtonState.Pressed)
            {
                LeftMouseMove(pt);
            }
            else if (e.RightButton == MouseButtonState.Pressed && _rightMouseDown)
            {
                RightMouseMove(e);
            }
            mouseMovePoint = pt;
            // Hover tracking pauses during resizing and during line or line-text drags, so the
            // hover state stays fixed mid-gesture.
            if (!isResizing && DraggingLineText == null && (m_dragLine == null || !m_dragLine.IsDargging))
            {
                RunHitTest(mouseEnterOrLeaveCallback, pt);
            }
        }

        private void LeftMouseMove(Point pt)
        {
            // Checks run in priority order: resize, flow-chart button, line end, line text, rubber
            // band, then node drag; the first that applies handles the move.
            if (isResizing)
            {
                if (resizeNode != null)
                    resizeNode.OnResize(pt);
                else if (currentResizeAdnorer?.Tag is MindImageNode imageNode)
                    imageNode.OnResize(pt);
                return;
            }
            if (FlowChartButton != null)
            {
                // A press on a flow-chart button turns into a drag only past the threshold.
                if ((pt - m_dragStartPoint).Length > DragThreshold)
                    ClickAtFlowChartButtonDraging(pt);
                return;
            }
            if (m_dragLine != null && m_dragLine.IsDargging)
            {
                m_dragLine.DragMove(pt);
                return;
            }
            if (DraggingLineText != null)
            {
                LineTextDraging(pt);
                return;
            }
            if (_leftMouseDragWithoutNode)
            {
                DrawSelectionSquare(pt);
                return;
            }
            // A node drag starts only once the pointer has moved past the threshold from the press
            // point.
            if (!isDragging && CurrentSelectedNode != null && (pt - m_dragStartPoint).Length > DragThreshold)
            {
                StartDragging(false);
            }
            if (isDragging)
            {
                DragNodesTo(pt);
            }
        }

        private void RightMouseMove(MouseEventArgs e)
        {
            // Right-button dragging needs a ScrollView.
            if (ScrollView == null)
                return;
            Point pt = e.GetPosition(this);
            Point viewPoint = e.GetPosition(ScrollView);
            // Nothing happens until the pointer leaves the threshold around the right-click point;
            // the drag then moves nodes in free layout if it started on a node, and pans
            // otherwise.
            if (!_rightMouseDrag)
            {
                if ((pt - rightClickPoint).Length <= DragThreshold)
                    return;
                _rightMouseDrag = true;
                _rightDragLastPoint = viewPoint;
                // Offsets of a right-button node drag are measured from the right-click point.
                m_dragStartPoint = rightClickPoint;
                if (_rightMouseDragWithNode && m_isFreeLayout && CurrentSelectedNode != null)
                {
                    StartDragging(true);
                }
                else
                {
                    Cursor = Cursors.ScrollAll;
                }
            }
            if (isDragging)
            {
                DragNodesTo(pt);
                return;
            }
            // 右键拖动画布
            Vector delta = viewPoint - _rightDragLastPoint;
            _rightDragLastPoint = viewPoint;
            ScrollView.ScrollToHorizontalOffset(ScrollView.HorizontalOffset - delta.X);
            ScrollView.ScrollToVerticalOffset(ScrollView.VerticalOffset - delta.Y);
        }

        private void MindMap_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point pt = e.GetPosition(this);
            try
            {
                // Returning early still runs the finally block, so the gesture state is reset
                // either way.
                if (RootNode == null || m_isEditNodeHit)
                    return;
                if (isResizing)
                {
                    if (resizeNode != null)
                        resizeNode.EndResize();
                    else if (currentResizeAdnorer?.Tag is MindImageNode imageNode)
                        imageNode.EndResize();
                }
                else if (FlowChartButton != null)
                {
                    // The pressed button is cleared before its handler runs.
                    ChartVisualButton button = FlowChartButton;
                    FlowChartButton = null;
                    ClickAtFlowChartButtonUp(button);
                }
                else if (m_dragLine != null && m_dragLine.IsDargging)
                {
                    m_dragLine.DragEnd(pt);
                }
                else if (DraggingLineText != null)
                {
                    // 只是点击（没有拖动）不保存位置；再次点击已选中的文字框进入编辑
                    if ((pt - m_dragStartPoint).Length > DragThreshold)
                        LineTextDragEnd(pt);
                    else
                        DraggingLineText = null;
                    if (m_isEditingLineText && CurrentSelectedLineText != null)
                        EnterTextEditor(CurrentSelectedLineText);
                }
                else if (isDragging)
                {
                    StopDragging();
                }
                else if (_leftMouseDragWithoutNode)
                {
                    // A rubber band shorter than the threshold is ignored, so a plain click on
                    // empty space does not change the selection here.
                    if (selectionSquare != null && (pt - selectionSquareTopLeft).Length > DragThreshold)
                    {
                        SelectNodesInSquare(new Rect(selectionSquareTopLeft, pt));
                    }
                }
                else
                {
                    // 自由布局中点了多选中的一个节点而没有拖动：只留下这一个
                    if (m_isFreeLayout && m_currentInitSelect && !isMultiSelecting && CurrentSelectedNode != null && CurrentSelectedNodes.Count > 1)
                    {
                        isMultiSelecting = false;
                        MindBaseNode node = CurrentSelectedNode;
                        // Removing the clicked node first and then rebuilding the list leaves it
                        // selected while every other node is unselected.
                        CurrentSelectedNodes.Remove(node);
                        foreach (MindBaseNode item in CurrentSelectedNodes)
                        {
                            item.UnSelect();
                        }
                        CurrentSelectedNodes = new List<MindBaseNode> { node };
                        NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
                    }
                    // Plain clicks are resolved by hit testing at the release point.
                    RunHitTest(MouseUpCallBack, pt);
                }
            }
            finally
            {
                // The gesture state below is reset whatever path ran or threw.
                ClearMouseMoveState();
                isResizing = false;
                resizeNode = null;
                currentResizeAdnorer = null;
                m_dragLine = null;
                FlowChartButton = null;
                isLeftMouseCap = false;
                m_currentInitSelect = false;
                // When the press landed on the node being edited, capture is left to the editor.
                if (!m_isEditNodeHit)
                    ReleaseMouseCapture();
            }
        }

        private void DrawSelectionSquare(Point pt)
        {
            if (selectionSquare == null)
                return;
            // Rect puts the two corners in order, so dragging up or to the left also draws a
            // proper rectangle.
            Rect rect = new Rect(selectionSquareTopLeft, pt);
            using (DrawingContext dc = selectionSquare.RenderOpen())
            {
                Brush fill = new SolidColorBrush(Color.FromArgb(40, 24, 144, 255));
                fill.Freeze();
                dc.DrawRectangle(fill, new Pen(new SolidColorBrush(Color.FromArgb(160, 24, 144, 255)), 1), rect);
            }
        }

        /// <summary>
        /// 开始拖动线：记下正在拖动端点的线
        /// </summary>
        private void LineStartDrag(MindLine line, Point pt)
        {
            if (line == null)
                return;
            if (!line.IsDargging)
            {
                Vector offset = new Vector();
                line.DragStart(pt, ref offset);
            }
            // Capture is taken only when DragStart actually put the line into the dragging state.
            if (line.IsDargging)
            {
                m_dragLine = line;
                CaptureMouse();
            }
        }

        /// <summary>
        /// 清除拖动过程中的临时显示（选择框、提示、对齐线）
        /// </summary>
        private void ClearMouseMoveState()
        {
            if (selectionSquare != null)
            {
                RemoveVisual(selectionSquare);
                selectionSquare = null;
            }
            _leftMouseDragWithoutNode = false;
            if (_becomeChildTipHasShown)
            {
                HideBecomeChildTop();
            }
            m_freeGuideHelper?.RemoveVisuallines();
            // Restores the cursor after right-button panning set it to ScrollAll.
            Cursor = Cursors.Arrow;
        }
        #endregion

        #region 拖动节点
        /// <summary>
        /// 开始拖动选中的节点。自由布局中移动选中的各分支；树形布局中节点跟随鼠标，放下时调整位置或父节点
        /// </summary>
        private void StartDragging(bool rightButton)
        {
            // Dragging needs an editable map, a selected node and no node being edited.
            if (!IsEditEnable() || CurrentSelectedNode == null || CurrentEditNode != null)
                return;
            // In tree layouts the root cannot move, and in flow charts the root is never dragged.
            if (!m_isFreeLayout && CurrentSelectedNode.ParentNode == null)
                return;
            if (IsFlowChart() && CurrentSelectedNode.ParentNode == null)
                return;

            // Free layout drags the selected nodes passed through GetTopNodes, leaving out a flow
            // chart's root; tree layouts drag only the pressed node.
            List<MindBaseNode> topNodes = m_isFreeLayout ? GetTopNodes(CurrentSelectedNodes.Where(n => n.ParentNode != null || !IsFlowChart()).ToList()) : new List<MindBaseNode> { CurrentSelectedNode };
            // 按下的节点排在最前，对齐参考以它为准
            if (topNodes.Remove(CurrentSelectedNode) || !m_isFreeLayout || topNodes.Count == 0)
            {
                topNodes.Insert(0, CurrentSelectedNode);
            }

            isDragging = true;
            HideNewBtn();
            FlowChartManager?.ConfigChartButtons(null);
            DraggingNodes = topNodes;
            // The first node's start location anchors all later offsets.
            m_dragStartLocation = topNodes[0].Location;
            m_dragMoveNodes = new List<MindBaseNode>();
            if (m_isFreeLayout)
            {
                foreach (MindBaseNode node in topNodes)
                {
                    // Branches are collected without duplicates, so a node inside two dragged
                    // branches is moved once.
                    CollectVisibleBranch(node, m_dragMoveNodes);
                }
                // Alignment and spacing guides are used only in free layout.
                m_freeGuideHelper = new FreeLayoutHelper();
                m_freeGuideHelper.updateMindMap(this);
            }
            CaptureMouse();
        }

        private static void CollectVisibleBranch(MindBaseNode node, List<MindBaseNode> nodes)
        {
            if (!nodes.Contains(node))
                nodes.Add(node);
            if (BaseLayoutHelper.ShouldConsiderChild(node))
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    CollectVisibleBranch(child, nodes);
                }
            }
        }

        private void DragNodesTo(Point pt)
        {
            if (DraggingNodes.Count == 0)
                return;
            MindBaseNode first = DraggingNodes[0];
            // Target = start location + mouse movement; e.g. start (100, 50), press (300, 200) and
            // pointer (320, 190) give (120, 40).
            Point newLocation = m_dragStartLocation + (pt - m_dragStartPoint);
            if (m_isFreeLayout)
            {
                // 对齐参考线和等距箭头，会把位置吸附到参考位置
                if (m_freeGuideHelper != null && !IsFlowChart())
                {
                    m_freeGuideHelper.RemoveVisuallines();
                    var directionInfos = m_freeGuideHelper.FindFreeLayoutNode(newLocation);
                    var guideLines = m_freeGuideHelper.GetLayoutGuideLines(directionInfos, newLocation);
                    m_freeGuideHelper.LocateNodebyGuidlines(guideLines, ref newLocation);
                    var arrows = m_freeGuideHelper.AnalyzebyGuidelines(guideLines, directionInfos);
                    m_freeGuideHelper.LocateNodebyNodeGaps(arrows, ref newLocation);
                }
                // The offset is taken from the first node's current location, so each move applies
                // only the change since the last one; with the node at (115, 45), the step above
                // moves everything by (5, -5).
                Point offset = new Point(newLocation.X - first.Location.X, newLocation.Y - first.Location.Y);
                if (offset.X == 0 && offset.Y == 0)
                    return;
                foreach (MindBaseNode node in m_dragMoveNodes)
                {
                    // Nodes without a relative position are not moved.
                    if (node.RelativePostion.HasValue)
                    {
                        node.UpdateRelativePositionWithOffset(offset, false, 0);
                        node.Render(false);
                    }
                }
                // Connection paths are redrawn once per move, after all nodes have moved.
                RedrawConnectPath();
            }
            else
            {
                // Tree layouts only shift how the nodes look, at 0.6 opacity; their positions
                // change on drop.
                Vector offset = pt - m_dragStartPoint;
                foreach (MindBaseNode node in DraggingNodes)
                {
                    node.Transform = new TranslateTransform(offset.X, offset.Y);
                    node.Opacity = 0.6;
                }
            }
        }

        /// <summary>
        /// 结束拖动：放到“成为子节点”提示的节点下，或保存新位置、调整顺序
        /// </summary>
        private void StopDragging()
        {
            if (!isDragging)
                return;
            isDragging = false;
            List<MindBaseNode> draggingNodes = DraggingNodes;
            // The tip target is read before the tip is hidden below.
            MindBaseNode targetParent = tipShownNode;
            DraggingNodes = new List<MindBaseNode>();
            m_freeGuideHelper?.RemoveVisuallines();
            m_freeGuideHelper = null;
            if (_becomeChildTipHasShown)
            {
                HideBecomeChildTop();
            }
            if (draggingNodes.Count == 0)
                return;
            MindBaseNode first = draggingNodes[0];

            if (m_isFreeLayout)
            {
                // Total movement since the drag began; the nodes are already at their new places.
                Point offset = new Point(first.Location.X - m_dragStartLocation.X, first.Location.Y - m_dragStartLocation.Y);
                // Dropping on a tip target reparents instead of recording a move, and in flow
                // charts a drop never reparents.
                if (targetParent != null && !IsFlowChart())
                {
                    ChangeParentWithUndo(draggingNodes, targetParent);
                }
                else if (offset.X != 0 || offset.Y != 0)
                {
                    RecordUndoActionForNodeMove(offset, m_dragMoveNodes, false);
                }
                m_dragMoveNodes = new List<MindBaseNode>();
                RenderWithFocusNode(first);
                return;
            }

            // The last pointer position seen during the drag serves as the drop point.
            Point dropPoint = mouseMovePoint;
            foreach (MindBaseNode node in draggingNodes)
            {
                // The drag preview is undone before the layout changes.
                node.Transform = null;
                node.Opacity = 1;
            }
            if (targetParent != null)
            {
                ChangeParentWithUndo(draggingNodes, targetParent);
            }
            else if (first.ParentNode != null)
            {
                NodeIndex oldIndex = first.GetNodeIndex();
                NodeIndex newIndex = _layoutHelper.GetNodeInsertIndexWithMousePosition(first, dropPoint, m_dragStartPoint);
                // Reorders only when the layout helper returned a different index.
                if (newIndex != null && !SameIndex(oldIndex, newIndex))
                {
                    MindBaseNode parent = first.ParentNode;
                    RunUndoTransection(() =>
                    {
                        // The parent and both indexes are captured here, so redo and undo reuse
                        // them later.
                        MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                        {
                            first.MoveToParentNode(parent, newIndex);
                        }, () =>
                        {
                            first.MoveToParentNode(parent, oldIndex);
                        });
                        ChangeMapModifyTime(ModifyPriority.Middle);
                    }, true, true);
                }
            }
            RenderWithFocusNode(first);
        }

        private static bool SameIndex(NodeIndex a, NodeIndex b)
        {
            // A null index on either side counts as different.
            return a != null && b != null && a.LeftIndex == b.LeftIndex && a.RightIndex == b.RightIndex && a.TotalIndex == b.TotalIndex;
        }

        /// <summary>
        /// 把节点移到新的父节点下（末尾），可撤销
        /// </summary>
        private void ChangeParentWithUndo(List<MindBaseNode> nodes, MindBaseNode newParent)
        {
            // Skips roots, the target itself, nodes for which NodeTreeContainNode(newParent) is
            // true, and nodes already under the target.
            List<MindBaseNode> movable = nodes.Where(n => n.ParentNode != null && n != newParent && !n.NodeTreeContainNode(newParent) && n.ParentNode != newParent).ToList();
            // A label cannot become the new parent.
            if (movable.Count == 0 || newParent.NodeModel.NodeType == MMNodeType.Label)
                return;
            RunUndoTransection(() =>
            {
                foreach (MindBaseNode node in movable)
                {
                    NodeModel oldParentModel = node.ParentNode.NodeModel;
                    // The old parent and index are captured per node, so undo puts each node back
                    // where it was.
                    NodeIndex oldIndex = node.GetNodeIndex();
                    NodeModel newParentModel = newParent.NodeModel;
                    MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        node.ChangeParent(newParentModel, null);
                    }, () =>
                    {
                        node.ChangeParent(oldParentModel, oldIndex);
                    });
                }
                ChangeMapModifyTime(ModifyPriority.Middle);
            }, true, true);
        }
        #endregion
    }
}

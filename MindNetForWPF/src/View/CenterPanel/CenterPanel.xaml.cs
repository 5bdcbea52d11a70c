/*
 * Hosts the central mind-map editing surface: it wires the map control's events to dialogs,
 * message boxes, the formula panel, the formula suggestion window and the loading and preview
 * overlays, and passes fold, file-navigation, free-layout and hotkey requests to its owner through
 * its own events. Zooming goes through ViewArea. The zoom buttons build a target rectangle in map
 * units with GetViewByScale, the ViewArea setter turns it into a clamped scale for the scale
 * transform and the map, and Scroll_ScrollChanged writes the visible rectangle back into the
 * viewArea field so the next zoom starts from the current view. Flow-chart shapes are dragged from
 * a picker: mouse-down records the shape under the pointer, mouse-move starts a drag that carries
 * its Uid and shows a faded adorner, and the map's Drop handler turns that string into a new node.
 * Formula mode lives in FormulaConfiger and is kept in step with the switch and label through a
 * published event that this panel also subscribes to.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.JsonData;
using Business.Model;
using DAL;
using FormulaCommons;
using FormulaTextEditor.Data;
using FormulaTextEditor.Visuals;
using Infrastucture;
using LatexAssociation;
using MindMath.Controls;
using MindMath.Data;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.Data;
using MindNetForWPF.LatexHelp;
using MindNetForWPF.View.Control;
using MindNetForWPF.View.Formula;
using MindNetForWPF.View.Other;
using MindNetForWPF.View.Print;
using MindNetForWPF.View.TipWindow;
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using WPFMindControls.Data;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace MindNetForWPF.View.CenterPanel
{
    public partial class CenterPanel : Grid, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for LeftFoldPath; the setter also pushes the image into the leftFoldIcon
        /// element directly.
        /// </summary>
        private BitmapImage _leftFoldIcon;
        /// <summary>
        /// Raised with the new folded state after the left fold button toggles LeftViewFolded;
        /// setting the property from code does not raise it.
        /// </summary>
        public  event FoldedDeleWork FoldLeftView;
        private BitmapImage _rightFoldIcon;

        public event FoldedDeleWork FoldRightView;
        public event DeleWork PreFileEvent;
        public event DeleWork NextFileEvent;
        public event DeleWork MapChanged;
        public event DeleWork RegHotkeyEvent;

        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for bindings; the constructor sets DataContext to this panel, so
        /// XAML bindings resolve against these properties.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The setter assigns the image to the named leftFoldIcon element and also raises
        /// PropertyChanged, so the icon updates both directly and through any binding.
        /// </summary>
        public BitmapImage LeftFoldPath
        {
            get => _leftFoldIcon;
            set
            {
                _leftFoldIcon = value;
                leftFoldIcon.Source = _leftFoldIcon;
                OnPropertyChanged(nameof(LeftFoldPath));
            }
        }

        /// <summary>
        /// Same pattern as LeftFoldPath, for the right fold icon.
        /// </summary>
        public BitmapImage RightFoldPath
        {
            get => _rightFoldIcon;
            set
            {
                _rightFoldIcon = value;
                rightFoldIcon.Source = _rightFoldIcon;
                OnPropertyChanged(nameof(RightFoldPath));
            }
        }

        /// <summary>
        /// InitializeComponent must run first because every later statement uses named XAML
        /// elements such as mindMap, scroll and the fold icons.
        /// </summary>
        public CenterPanel()
        {
            InitializeComponent();
            PreviewMouseDown += CenterPanel_PreviewMouseDown;
            PreviewMouseMove += CenterPanel_PreviewMouseMove;
            QueryContinueDrag += CenterPanel_QueryContinueDrag;
            PreviewMouseUp += CenterPanel_PreviewMouseUp;

            // Set before any other use of IsStudentVersion, because UpdateFreeLayoutBorderVisiable
            // and the suggestion window read it to decide what to show.
            mindMap.IsStudentVersion = MindNetUtil.CurrentAppType() == MindNetUtil.AppType.Student;
            loadingCircle.Visibility = Visibility.Hidden;
            DataContext = this;
            // Gives the map the scroll viewer that Scroll_ScrollChanged and the zoom code also
            // drive, so both sides see the same offsets.
            mindMap.ScrollView = scroll;
            mindMap.RenderFinished += MindMap_RenderFinished;
            mindMap.NodeDoubleClick += MindMap_NodeDoubleClick;
            mindMap.NodeFormulaInsert += MindMap_NodeFormulaInsert;
            mindMap.NodeTableInsert += MindMap_NodeTableInsert;
            mindMap.NodeLinkInsert += MindMap_NodeLinkInsert;
            mindMap.NodeLinkEdit += MindMap_NodeLinkEdit;
            mindMap.OpenFormulaKeyboardEvent += MindMap_OpenFormulaKeyboard;
            mindMap.CloseFormulaKeyboardEvent += MindMap_CloseFormulaKeyboard;
            mindMap.SizeChanged += MindMap_SizeChanged;
            mindMap.MapLeftMouseDown += MindMap_MapLeftMouseDown;
            mindMap.MapRightMouseDown += MindMap_MapRightMouseDown;
            mindMap.NodeFoldMouseUp += MindMap_NodeFoldMouseUp;
            mindMap.NodeUnFoldMouseUp += MindMap_NodeUnFoldMouseUp;
            mindMap.NodeSelectedChanged += MindMap_NodeSelectedChanged;

            mindMap.CreatedNewNode += MindMap_CreatedNewNode;
            mindMap.DeleTipShow += MindMap_DeleTipShow;
            mindMap.WarningInfoShow += MindMap_WarningInfoShow;
            mindMap.ErrorInfoShow += MindMap_ErrorInfoShow;
            mindMap.NoticeInfoShow += MindMap_NoticeInfoShow;
            mindMap.NoticeInfoShow_New += MindMap_NoticeInfoShow_New;
            mindMap.ShowLoading += MindMap_ShowLoading;
            mindMap.HideLoading += MindMap_HideLoading;
            mindMap.ShowPreview += EnterPreviewModel;
            mindMap.HidePreview += LeavePreviewModel;
            mindMap.PrintNodeEvent += MindMap_PrintNodeEvent;
            mindMap.ProgressAssociateTextEvent += MindMap_ProgressAssociateTextEvent;
            mindMap.SendEventToAssociateFormEvent += MindMap_SendEventToAssociateFormEvent;

            mindMap.Drop += MindMap_Drop;
            mindMap.MapChanged += MindMap_MapChanged;
            // Callbacks from the formula panel: close it, insert LaTeX into the node being edited,
            // or return keyboard focus to the map.
            FormulaPanelView.CloseFormulaPanelInvoker += OnCloseFormulaPanelInvoked;
            FormulaPanelView.LatexOutputInvoker += OnLatexOutputInvoked;
            FormulaPanelView.ActiveNodeFocusInvoker += NodeFocusInvoked;

            // Formula mode changes are published with payload true; the subscription passes that
            // value as showMessage, so every published change updates the label and shows the
            // timed message.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Subscribe(UpdateFormulaModeSign);

            scroll.ScrollChanged += Scroll_ScrollChanged;
            // Starts hidden through the same path as any other close, so a panel marked Fixed is
            // not collapsed.
            ShowFormulaPanelView(false);

            // The four fold icons are loaded once here; the LeftViewFolded and RightViewFolded
            // setters only swap between these instances.
            leftFoldedImage = new BitmapImage(new Uri("/MindNetForWPF;component/Resource/Img/left_show@2x.png", UriKind.Relative));
            leftUnFoldImage = new BitmapImage(new Uri("/MindNetForWPF;component/Resource/Img/left_hide@2x.png", UriKind.Relative));
            rightUnFoldImage = new BitmapImage(new Uri("/MindNetForWPF;component/Resource/Img/right_hide@2x.png", UriKind.Relative));
            rightFoldedImage = new BitmapImage(new Uri("/MindNetForWPF;component/Resource/Img/right_show@2x.png", UriKind.Relative));
            // Both sides start with the unfolded icons, which matches _leftFolded and _rightFolded
            // starting false.
            LeftFoldPath = leftUnFoldImage;
            RightFoldPath = rightUnFoldImage;
            // Syncs the formula-mode label and switch with the stored mode; showMessage is false,
            // so no message appears at startup.
            UpdateFormulaModeSign();
            
        }

        /// <summary>
        /// Flow-chart shape under the pointer at the last mouse-down, or null. A non-null value
        /// with the left button held makes the next mouse-move start a drag; mouse-up and any move
        /// without the button pressed clear it.
        /// </summary>
        private UIElement CurrentDragItem = null;



        /// <summary>
        /// The shape picker is shown only when the map is stored in SQLite and the loaded map is a
        /// flow chart; any other map collapses it.
        /// </summary>
        private void MindMap_MapChanged(MapModel mapModel)
        {
            if (mindMap.DatabaseType == DatabaseType.SQLite && mapModel.ItemType == MMItemType.FlowChart)
            {
                FlowChartShapePicker.Visibility = Visibility.Visible;
            }
            else
            {
                FlowChartShapePicker.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Non-null only while a shape drag is in progress; QueryContinueDrag uses it to refresh
        /// the adorner, and mouse-up or the end of DoDragDrop sets it back to null.
        /// </summary>
        private AdornerLayer mAdornerLayer = null;
        private Other.DragDropAdorner m_adorner = null;

        /// <summary>
        /// Cleans up if a drag adorner is still attached, then clears the pending drag item so a
        /// later move without a new press cannot start a drag.
        /// </summary>
        private void CenterPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (m_adorner != null && mAdornerLayer != null)
            {
                mAdornerLayer.Remove(m_adorner);
                mAdornerLayer = null;
            }
            CurrentDragItem = null;
        }

        /// <summary>
        /// Raised repeatedly while DoDragDrop runs; updating the adorner layer re-renders the faded
        /// copy so it follows the pointer.
        /// </summary>
        private void CenterPanel_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (mAdornerLayer != null)
            {
                mAdornerLayer.Update();
            }
        }

        /// <summary>
        /// Starts a shape drag only when the left button is held and mouse-down recorded a shape;
        /// otherwise the pending item is cleared or the move is ignored.
        /// </summary>
        private void CenterPanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                CurrentDragItem = null;
                return;
            }
            UIElement item = CurrentDragItem;
            if (item == null)
            {
                return;
            }

            String uidStr = item.Uid;
            // Faded copy of the shape at 30% opacity, placed on the adorner layer of centerGrid so
            // it draws above the map while dragging.
            m_adorner = new Other.DragDropAdorner(item);
            m_adorner.Opacity = 0.3;
            mAdornerLayer = AdornerLayer.GetAdornerLayer(centerGrid);
            mAdornerLayer.Add(m_adorner);

            // The drag payload is the shape's Uid string; MindMap_Drop reads it back as a String
            // and matches it against the four shape names.
            DataObject dragData = new DataObject(item.Uid);
            // DragDrop.DoDragDrop blocks until the drop completes or is cancelled, so the adorner
            // is removed right after it returns.
            DragDrop.DoDragDrop(this, dragData, DragDropEffects.Copy);

            mAdornerLayer.Remove(m_adorner);
            mAdornerLayer = null;
        }

        /// <summary>
        /// Turns a dropped shape name into a flow-chart node border type. For example,
        /// "chart_diamond" gives MMBorderType.Diamend and creates a node at the drop point. Any
        /// other non-empty string returns without creating a node, and an empty or missing string
        /// is ignored.
        /// </summary>
        private void MindMap_Drop(object sender, DragEventArgs e)
        {

            String s_textType = e.Data.GetData(typeof(System.String)) as String;

            if (!string.IsNullOrEmpty(s_textType))
            {
                // Default also covers "chart_rect", so the first branch only confirms that name is
                // accepted.
                MMBorderType borderType = MMBorderType.Default;
                if (s_textType.Equals(("chart_rect")))
                {
                    borderType = MMBorderType.Default;
                }
                else if (s_textType.Equals(("chart_capsule")))
                {
                    borderType = MMBorderType.Rounded;
                }
                else if (s_textType.Equals(("chart_diamond")))
                {
                    borderType = MMBorderType.Diamend;
                }
                else if (s_textType.Equals(("chart_doc")))
                {
                    borderType = MMBorderType.Document;
                }
                else
                {
                    return;
                }
                // The drop point is taken relative to mindMap, so the new node appears under the
                // pointer in map coordinates.
                Point mousePoint = e.GetPosition(mindMap);
                mindMap.NewFlowChartNode(mousePoint, borderType);
            }
        }

        /// <summary>
        /// Clears any pending drag first, then records only the first shape whose IsMouseOver is
        /// true, checked in the order rect, capsule, diamond, document; a press anywhere else
        /// leaves nothing to drag.
        /// </summary>
        private void CenterPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            CurrentDragItem = null;
            if (chart_rect.IsMouseOver)
            {
                CurrentDragItem = chart_rect;
            }
            else if (chart_capsule.IsMouseOver)
            {
                CurrentDragItem = chart_capsule;
            }
            else if (chart_diamond.IsMouseOver)
            {
                CurrentDragItem = chart_diamond;
            }
            else if (chart_doc.IsMouseOver)
            {
                CurrentDragItem = chart_doc;
            }
        }

        private void EnableAlign(bool IsEnabled)
        {
            AlignPickBtn.IsEnabled = IsEnabled;
        }
        /// <summary>
        /// Only stores the flag; the two equal-spacing menu items read it when
        /// AlignPickBtn_PreviewMouseLeftButtonUp builds a new menu, so a change shows the next time
        /// the menu opens.
        /// </summary>
        private void EnableEqual(bool IsEnabled)
        {
            _equalSpaceEnable = IsEnabled;
        }
        /// <summary>
        /// After every selection change the map is asked again whether alignment and equal spacing
        /// apply to the selection, and the button and stored flag are updated.
        /// </summary>
        private void MindMap_NodeSelectedChanged(List<MindBaseNode> selectedNodes)
        {
            bool AlignEnable = mindMap.IsNodesPosAlignEnable();
            EnableAlign(AlignEnable);
            bool EqualEnable = mindMap.IsNodesSpaceSameEnable();
            EnableEqual(EqualEnable);
        }

        /// <summary>
        /// Opens the modal print window for the requested node; a null node is ignored.
        /// </summary>
        private void MindMap_PrintNodeEvent(MindBaseNode node)
        {
            if (node != null)
            {
                PrintWindow printWin = new PrintWindow(mindMap, node);
                printWin.ShowDialog();
            }
        }

        /// <summary>
        /// Only the message argument is shown; info is not used.
        /// </summary>
        private void MindMap_NoticeInfoShow(string info, string message)
        {
            MMMessageBox.Show(message);
        }

        /// <summary>
        /// Lets the formula suggestion window take keys before the map does, returning true when a
        /// key was consumed. The keyboard state is read directly instead of e.Key: Ctrl with 1 to 9
        /// gives flags 1 to 9, PageUp gives 10 and PageDown gives 11, and each is passed to
        /// OnResponseHotkey; Escape hides the window. Ctrl with any other key, or any unlisted key,
        /// leaves keyFlag at 0 and returns false. When the window is not active, nothing is
        /// consumed.
        /// </summary>
        private bool MindMap_SendEventToAssociateFormEvent(KeyEventArgs e)
        {
            if (FormulaAssociateWindow.GetInstance().IsActived())
            {
                int keyFlag = 0;
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (Keyboard.IsKeyDown(Key.D1))
                    {
                        keyFlag = 1;
                    }
                    else if (Keyboard.IsKeyDown(Key.D2))
                    {
                        keyFlag = 2;
                    }
                    else if (Keyboard.IsKeyDown(Key.D3))
                    {
                        keyFlag = 3;
                    }
                    else if (Keyboard.IsKeyDown(Key.D4))
                    {
                        keyFlag = 4;
                    }
                    else if (Keyboard.IsKeyDown(Key.D5))
                    {
                        keyFlag = 5;
                    }
                    else if (Keyboard.IsKeyDown(Key.D6))
                    {
                        keyFlag = 6;
                    }
                    else if (Keyboard.IsKeyDown(Key.D7))
                    {
                        keyFlag = 7;
                    }
                    else if (Keyboard.IsKeyDown(Key.D8))
                    {
                        keyFlag = 8;
                    }
                    else if (Keyboard.IsKeyDown(Key.D9))
                    {
                        keyFlag = 9;
                    }
                }
                else if (Keyboard.IsKeyDown(Key.Prior))
                {
                    // Key.Prior and Key.Next are the PageUp and PageDown keys. Only these two mark
                    // the event handled; the Ctrl+digit path returns true without setting Handled.
                    keyFlag = 10;
                    e.Handled = true;
                }
                else if (Keyboard.IsKeyDown(Key.Next))
                {
                    keyFlag = 11;
                    e.Handled = true;
                }
                else if (Keyboard.IsKeyDown(Key.Escape))
                {
                    FormulaAssociateWindow.GetInstance().HideForm();
                    return true;
                }
                if (keyFlag > 0)
                {
                    FormulaAssociateWindow.GetInstance().OnResponseHotkey(keyFlag);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether the suggestion window is active, using the same check as the key
        /// handler.
        /// </summary>
        private bool MindMap_IsAssociateFormulaActived()
        {
            return FormulaAssociateWindow.GetInstance().IsActived();
        }

        /// <summary>
        /// Map callback that passes the typed text to ProgressAssociateText and returns its result:
        /// either a LaTeX replacement to apply at once, or null when suggestions were shown or
        /// hidden.
        /// </summary>
        private LatexInfo MindMap_ProgressAssociateTextEvent(MindNormalNode node, AssociateTextInfo text, string structLatex)
        {
            return ProgressAssociateText(node, text,structLatex);
        }

        private void MindMap_CloseFormulaKeyboard()
        {
            ShowFormulaPanelView(false);
        }

        private void MindMap_OpenFormulaKeyboard()
        {
            ShowFormulaPanelView(true);
        }

        /// <summary>
        /// Preview mode shows its overlay, hides the formula mode bar and disables the free-layout
        /// controls; LeavePreviewModel reverses all three.
        /// </summary>
        private void EnterPreviewModel()
        {
            borderPreviewModel.Visibility = Visibility.Visible;
            FormulaModeBar.Visibility = Visibility.Hidden;  //放大的时候让编辑模式值不可见
            FreeLayoutBorder.IsEnabled = false;
        }

        private void LeavePreviewModel()
        {
            borderPreviewModel.Visibility = Visibility.Hidden;
            FormulaModeBar.Visibility = Visibility.Visible;
            FreeLayoutBorder.IsEnabled = true;
        }

        private void MindMap_HideLoading()
        {
            loadingCircle.Visibility = Visibility.Hidden;
        }

        private void MindMap_ShowLoading()
        {
            loadingCircle.Visibility = Visibility.Visible;
        }

        private void MindMap_WarningInfoShow(string info, string message)
        {
            MindMessageBox.ShowQuestion(info, message, "确定");
        }

        private void MindMap_ErrorInfoShow(string info, string message)
        {
            MindMessageBox.ShowError(info, message, "确定");
        }

        /// <summary>
        /// Shows a notice window and centers it horizontally over this panel, just above its top
        /// edge. For example, with the panel 800 wide at screen point (100,200) and a 300x60
        /// notice, point is (500,230), so Left is 350 and Top is 230-30-5 = 195. The window is
        /// returned so the map can close it.
        /// </summary>
        private System.Windows.Window MindMap_NoticeInfoShow_New(string info, string message)
        {
            var temp = MindMessageNotice.ShowInfo(info, message);
            Point point = PointToScreen(new Point(ActualWidth / 2, temp.Height / 2));
            temp.Left = point.X - temp.Width / 2;//window的left与右移量相抵消即可居中
            temp.Top = point.Y - temp.Height / 2 - 5;//window的top与上移量相抵消后稍微再往上挪一点远视人体工学
            return temp;
        }

        /// <summary>
        /// The user's answer goes back to the map, which decides whether to delete.
        /// </summary>
        private MessageBoxResult MindMap_DeleTipShow()
        {
            return MessageBoxUtil.ShowQuestion("确定要删除所选中的节点吗？", "删除后可撤销恢复");
        }

        /// <summary>
        /// Opens the formula panel on request from a formula view.
        /// </summary>
        private void FormulaView_PopFormulaPanel()
        {
            ShowFormulaPanelView(true);
        }

        /// <summary>
        /// Passes a hotkey registration request to the owner through RegHotkeyEvent.
        /// </summary>
        private void FormulaView_RegHotkeyEvent()
        {
            RegHotkeyEvent?.Invoke();
        }

        /// <summary>
        /// The getter reads only ScaleX; the setter keeps ScaleX and ScaleY equal and tells the map
        /// the same scale, so layout and rendering agree.
        /// </summary>
        public double Scale
        {
            get => scaleTransform.ScaleX;
            set
            {
                scaleTransform.ScaleX = value;
                scaleTransform.ScaleY = value;
                mindMap.Scale = value;
            }
        }
        /// <summary>
        /// Sets the scale straight to 1 without the ViewArea setter, so the clamping and
        /// zoom-button enable states computed there are not applied.
        /// </summary>
        public void UnZoom()
        {
            Scale = 1;
        }




        /// <summary>
        /// Whether the selection supports equal spacing; set from MindMap_NodeSelectedChanged and
        /// read when the alignment menu is built.
        /// </summary>
        private bool _equalSpaceEnable = false;

        private Point? lastCenterPositionOnTarget;
        private Point? lastMousePositionOnTarget;
        private Point? lastDragPoint;
        /// <summary>
        /// Visible part of the map in unscaled map units. Scroll_ScrollChanged keeps it current;
        /// the ViewArea setter writes it only when it returns early.
        /// </summary>
        private Rect viewArea;

        /// <summary>
        /// The setter treats the value as the region of the map to show and turns it into a scale.
        /// Each axis scale is viewport size divided by requested size, at least the fit-whole-map
        /// scale and at most 4, and the smaller axis scale wins so the whole region fits. For
        /// example, with a 1000x500 viewport, a 2000x1000 grid and a 500x500 request: minScale is
        /// 0.5, widthScale is 2 and heightScale is 1, so the new scale is 1. Scroll offsets are
        /// then multiplied by the ratio of new to old scale.
        /// </summary>
        public Rect ViewArea
        {
            get => viewArea;
            set
            {
                var oldScrollWidth = scroll.ViewportWidth;

                var oldScrollHeight = scroll.ViewportHeight;
                var oldScrollRatio = oldScrollWidth / oldScrollHeight;
                // Before layout the viewport reports zero width, so the scroll viewer's actual
                // size is used in its place.
                if (oldScrollWidth.Equals(0))
                {
                    oldScrollWidth = scroll.ActualWidth;
                    oldScrollHeight = scroll.ActualHeight;
                }

                var oldCenterPositionOnTargetWidth = mindMap.Width;
                var oldImageWidth = grid.ActualWidth;
                var oldImageHeight = grid.ActualHeight;
                var oldImageRatio = oldImageWidth / oldImageHeight;
                Rect rect = (Rect)value;
                // A zero-width request, grid or viewport leaves the scale as it is and only stores
                // the rectangle, which also avoids dividing by zero below.
                if (rect.Width.Equals(0) || oldImageWidth.Equals(0) || oldScrollWidth.Equals(0))
                {
                    viewArea = rect;
                    return;
                }

                const double exLess = 1;
                // Scale at which the whole grid fits in the viewport, capped at 1 by exLess, so
                // zooming out never goes below fit-to-view and a small map is never enlarged by
                // this limit.
                var minScale = Math.Min(oldScrollWidth / oldImageWidth, oldScrollHeight / oldImageHeight);

                const double ext = 4;
                minScale = Math.Min(minScale, exLess);//最小缩小比例不大于原图
                var widthScale = Math.Max(oldScrollWidth / rect.Width, minScale);
                var heightScale = Math.Max(oldScrollHeight / rect.Height, minScale);
                widthScale = Math.Min(widthScale, ext);//最大放大比例不大于规定值  
                heightScale = Math.Min(heightScale, ext);
                // Zoom-out is disabled once both axis scales are pinned at the minimum, and
                // zoom-in once both are pinned at 4; any other combination leaves the button
                // enabled.
                if ((widthScale == heightScale) && (heightScale == minScale))
                {
                    ZoomOutBtn.IsEnabled = false;
                }
                else
                {
                    ZoomOutBtn.IsEnabled = true;
                }

                if ((widthScale == heightScale) && (heightScale == ext))
                {
                    ZoomInBtn.IsEnabled = false;
                }
                else
                {
                    ZoomInBtn.IsEnabled = true;
                }

                double newScale;
                // The rectangle is widened on the looser axis around its own center so its aspect
                // ratio matches the viewport. The adjusted rect stays local; viewArea is refreshed
                // by Scroll_ScrollChanged once the offsets change.
                if (widthScale > heightScale)
                {
                    newScale = heightScale;
                    var tmpWidth = rect.Width;
                    rect.Width = oldScrollWidth / newScale;
                    rect.X -= (rect.Width - tmpWidth) / 2;
                }
                else
                {
                    newScale = widthScale;
                    var tmpHeight = rect.Height;
                    rect.Height = oldScrollHeight / newScale;
                    rect.Y -= (rect.Height - tmpHeight) / 2;
                }

                // The ratio must be taken before Scale is overwritten. Multiplying the old offsets
                // by it keeps the map point at the viewport's left and top edges roughly in place
                // as content grows or shrinks.
                var delta = newScale / Scale;
                Scale = newScale;

                scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset * delta);
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset * delta);
            }
        }

        /// <summary>
        /// Requests a view starting at the origin, sized by this panel's Width and Height.
        /// </summary>
        private void ZoomInFull()
        {
            ViewArea = new Rect(0, 0, Width, Height);
        }

        public void ZoomIn()
        {
            SetZoomState(true);
        }

        public void ZoomOut()
        {
            SetZoomState(false);
        }

        /// <summary>
        /// Zooming in asks for a view 1.2 times smaller and zooming out for one 1.2 times larger;
        /// the ViewArea setter turns that into a scale 1.2 times larger or smaller, within its
        /// clamps. The mouse position is recorded before the view is computed.
        /// </summary>
        private void SetZoomState(bool zoomIn)
        {
            double newScale = 1;
            if (zoomIn)
            {
                newScale /= 1.2;
            }
            else
            {
                newScale *= 1.2;
            }

            lastMousePositionOnTarget = Mouse.GetPosition(grid);
            Rect tmp = GetViewByScale(newScale);
            ViewArea = tmp;

        }

        /// <summary>
        /// Scales the current view rectangle by the given factor while keeping the center of the
        /// map's visible rect at the same relative place, then clamps the origin to non-negative
        /// values. For example, with viewArea X=200 and Width=1000, a visible rect with the same X
        /// and Width, and scale 1/1.2, the new width is 833.3, and the shift is -83.3+83.3, so X
        /// stays 200.
        /// </summary>
        private Rect GetViewByScale(double scale)
        {
            //获取可视区域 使缩放可以按可视中心缩放
            Rect rctMapAndWin = mindMap.GetViewRect();
            Point centerPosition = new Point(rctMapAndWin.X + rctMapAndWin.Width / 2, rctMapAndWin.Y + rctMapAndWin.Height / 2);

            Rect viewArea = ViewArea;
            //缩放后view大小 
            double newWidth = viewArea.Width * scale;
            double newHeight = viewArea.Height * scale;

            double lastScale = (centerPosition.X - viewArea.X) / viewArea.Width; //原来X中心占比
            viewArea.X -= (newWidth - viewArea.Width) * lastScale + rctMapAndWin.Width * (1 - scale) * 0.5;//原来区域X加上放大X的区域的余下量
            lastScale = (centerPosition.Y - viewArea.Y) / viewArea.Height;
            viewArea.Y -= (newHeight - viewArea.Height) * lastScale + rctMapAndWin.Height * (1 - scale) * 0.5;
            viewArea.Y = Math.Max(0, viewArea.Y);
            viewArea.X = Math.Max(0, viewArea.X);
            viewArea.Width = newWidth;
            viewArea.Height = newHeight;
            return viewArea;
        }

        private static int replaceInt = 11034;
        private static char replaceChar = (char)replaceInt;

        /// <summary>
        /// Placeholder that suggestion LaTeX may contain; ProgressAssociateText replaces it with
        /// the origin text wrapped in the missing braces and marks the suggestion as a structure.
        /// </summary>
        private static string m_structHolder = "$$StructBox$$";

        /// <summary>
        /// Copies the stored formula mode into the label and the switch. Setting IsChecked fires
        /// the switch's Checked or Unchecked handler, but those publish only when the stored mode
        /// differs from the new state, so this sync does not publish again. When showMessage is
        /// true, a message shows for 1000 ms.
        /// </summary>
        private void UpdateFormulaModeSign(bool showMessage = false)
        {
            bool mode = FormulaConfiger.GetInstance().FormulaMode;
            if (mode)
            {
                FormulaModeStateLabel.Text = " - 已开启";
                FormulaSwitchButton.IsChecked = true;
                if (showMessage)
                {
                    MMMessageBox.Show($"", 1000);
                }
            }
            else
            {
                FormulaModeStateLabel.Text = " - 已关闭";
                FormulaSwitchButton.IsChecked = false;
                if (showMessage)
                {
                    MMMessageBox.Show($"", 1000);
                }
            }
        }



        /// <summary>
        /// Converts scroll offsets and viewport size from scaled pixels into map units by dividing
        /// by Scale, then shifts the origin by half the gap between the viewport and the map size.
        /// For example, at Scale 2 with offset 400, viewport 1200 and map width 500: X=200 and
        /// Width=600, then X becomes 200-50=150. A zero Scale skips the update, but
        /// mindMap.loadNodeImage still runs on every scroll change.
        /// </summary>
        private void Scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {


            var oldCenterPositionOnTargetWidth = Scale;
            if (oldCenterPositionOnTargetWidth != 0)
            {
                viewArea.X = scroll.HorizontalOffset / oldCenterPositionOnTargetWidth;
                viewArea.Y = scroll.VerticalOffset / oldCenterPositionOnTargetWidth;

                viewArea.Width = scroll.ViewportWidth / oldCenterPositionOnTargetWidth;
                viewArea.Height = scroll.ViewportHeight / oldCenterPositionOnTargetWidth;

                var width = mindMap.ActualWidth;
                var height = mindMap.ActualHeight;
                viewArea.X = viewArea.X - (viewArea.Width - width) / 2;
                viewArea.Y = viewArea.Y - (viewArea.Height - height) / 2;
            }
            mindMap.loadNodeImage();
        }

        /// <summary>
        /// Puts a node into text editing and hides the map's new-node button; a null node is
        /// ignored.
        /// </summary>
        public void EnterEditingState(WPFMindControls.Node.MindNormalNode node, Point location)
        {
            if (node != null)
            {
                node.StartEdting();
                mindMap.HideNewBtn();
            }
        }

        /// <summary>
        /// Disables and re-enables the scroll viewer for formula views.
        /// </summary>
        private void FormulaView_StopScroll()
        {
            scroll.IsEnabled = false;
        }

        private void FormulaView_StartScroll()
        {
            scroll.IsEnabled = true;
        }

        /// <summary>
        /// Clears Fixed before hiding, because ShowFormulaPanelView(false) leaves a fixed panel
        /// visible.
        /// </summary>
        private void OnCloseFormulaPanelInvoked()
        {
            FormulaPanelView.Fixed = false;
            ShowFormulaPanelView(false);
        }

        /// <summary>
        /// Inserts LaTeX from the formula panel into the node being edited, with an empty range;
        /// movefor is passed through unchanged. Nothing happens when no node is being edited.
        /// </summary>
        private void OnLatexOutputInvoked(string latex, int movefor)
        {
            if (mindMap.CurrentEditNode != null)
            {
                mindMap.CurrentEditNode.InsertLatex(latex, movefor, new FormulaCommons.Range());
            }
        }

        /// <summary>
        /// Returns focus to the map only while a node is being edited, so typing goes back to that
        /// node after a panel click.
        /// </summary>
        private void NodeFocusInvoked()
        {
            if (mindMap.CurrentEditNode != null)
            {
                mindMap.SetFocus();
            }
        }

        /// <summary>
        /// Builds formula suggestions for the text being typed in a node. With no text, or text
        /// ending in a space outside replace mode, the list stays empty and the suggestion window
        /// is hidden. Normal mode asks AssociateManager about the last space-separated word;
        /// replace mode builds the entries from textInfo. When the first entry is for a fraction,
        /// its LaTeX is returned for immediate insertion and the window is left as it is. Otherwise
        /// the window shows the entries and the method returns null.
        /// </summary>
        public LatexInfo ProgressAssociateText(MindNormalNode node, AssociateTextInfo textInfo,string structLatex)
        {
            LatexInfo latexInfo = null;
            string text = "";
          
            bool isFraction = false;

            if (textInfo != null)
            {
                text = textInfo.AssociateText;
                isFraction = textInfo.isFraction;
            }
            List<Associate> list = new List<Associate>();
            if (!string.IsNullOrEmpty(text))
            {
                // textInfo is non-null on this path because text is only non-empty when textInfo
                // supplied it.
                if (text[text.Length - 1] != ' ' && !textInfo.isReplace)
                {
                    // String.Split always returns at least one element, so the last word is always
                    // taken. For example, "a b sq" gives "sq".
                    string[] texts = text.Split(' ');
                    if (texts.Length != 0)
                    {
                        text = texts[texts.Length - 1];
                    }
                    NodeModel nodeModel = node.NodeModel;
                    var parentNodeModel = nodeModel?.ParentNodeModel;
                    bool value = false;
                    // Walks every ancestor until one has a NodeString containing the fixed
                    // keyword; the result is passed to AssociaText as its second argument.
                    while (parentNodeModel != null && !value)
                    {
                        string parentContent = parentNodeModel.NodeString;
                        if (!string.IsNullOrEmpty(parentContent) && parentContent.Contains(@"向量"))
                        {
                            value = true;
                        }
                        parentNodeModel = parentNodeModel.ParentNodeModel;
                    }
                    //处理自动联想  只关联最后一个字符，其他字符必须输入完整才会触发
                    if (FormulaAssociateWindow.GetInstance().IsAssociateOpened)
                    {
                        // The lookup runs only while the window's association mode is open. Any
                        // exception is logged and leaves the list empty, so the window is then
                        // hidden.
                        string textCopy = string.Copy(text);
                        try
                        {
                            AssociateManager manager = AssociateManager.ShareInstance();
                            list = manager.AssociaText(textCopy,value);
                        }
                        catch (Exception e)
                        {
                            Logger.LogException("ProgressAssociateText", e);
                        }
                    }
                }
                else if (textInfo.isReplace)
                {

                    // In replace mode, each ReplaceLatexs entry becomes one suggestion covering
                    // the whole origin text with no cursor move; without that list, AssociateText
                    // itself is the single suggestion.
                    if (textInfo.ReplaceLatexs != null)
                    {
                        foreach (string content in textInfo.ReplaceLatexs)
                        {
                            Associate item = Associate.NewAssociate();
                            item.keyword = textInfo.OriginText;
                            item.latex = content;
                            item.TextRange = new Business.Model.Range(0, textInfo.OriginText.Length);
                            item.movefor = 0;

                            list.Add(item);
                        }
                    }
                    else
                    {
                        Associate associateItem = Associate.NewAssociate();
                        associateItem.keyword = textInfo.OriginText;
                        associateItem.latex = textInfo.AssociateText;
                        associateItem.TextRange = new Business.Model.Range(0, textInfo.OriginText.Length);
                        associateItem.movefor = 0;

                        list.Add(associateItem);
                    }
                }
            }
            if (list.Count > 0)
            {
                string orignLatex = "";
                string suffix = "";
                // The structLatex parameter is overwritten: the origin text is wrapped in as many
                // '{' and '}' as its lost group counts. For example, origin "ab" with one left and
                // two right losses gives "{ab}}".
                for (int i = 0; i < textInfo.LeftGroupLossCount; ++i)
                {
                    orignLatex += '{';
                }
                for (int i = 0; i < textInfo.RightGroupLossCount; ++i)
                {
                    suffix += '}';
                }
                List<Associate> tempList = new List<Associate>();
                structLatex = orignLatex+ textInfo.OriginText +suffix;
                int structIndex = 0;
                // Entries with empty LaTeX are dropped, but structIndex still advances for them,
                // so the fraction shortcut applies only when the very first entry has LaTeX.
                foreach (Associate item in list)
                {
                    item.isStruct = false;
                    if (!string.IsNullOrEmpty(item.latex))
                    {
                        if (item.latex.Contains(m_structHolder))
                        {
                            // Fills the placeholder with the wrapped origin text, flags the entry
                            // as a structure, and recomputes the replace length from the origin
                            // text length, the typed word length and the placeholder length,
                            // keeping the start location.
                            string tlatex = item.latex.Replace(m_structHolder, structLatex);
                            item.latex = tlatex;
                            item.isStruct = true;

                            int s_location = item.TextRange.Location;
                            
                            item.TextRange = new Business.Model.Range(s_location, textInfo.OriginText.Length + text.Length - m_structHolder.Length - s_location);

                        }
                        // Fraction input skips the window: the first entry is cleaned by
                        // ClearReplaceChar and returned as a LatexInfo with its replace range and
                        // cursor move.
                        if (structIndex == 0 && isFraction)
                        {
                            item.ClearReplaceChar();
                            latexInfo = new LatexInfo();
                            latexInfo.Latex = item.latex;
                            latexInfo.ReplaceRange = new FormulaCommons.Range(item.TextRange.Location, item.TextRange.Length);
                            latexInfo.MoveFor = item.movefor;
                            return latexInfo;
                        }
                        tempList.Add(item);
                    }
                    ++structIndex;
                }
                // A list whose entries all had empty LaTeX hides the window instead of showing it
                // empty.
                if (tempList.Count > 0)
                {
                    FormulaAssociateWindow.GetInstance().ShowForm(node, tempList, mindMap.IsStudentVersion);
                }
                else
                {
                    FormulaAssociateWindow.GetInstance().HideForm();
                }
            }
            else
            {
                FormulaAssociateWindow.GetInstance().HideForm();
            }
            return latexInfo;
        }

        /// <summary>
        /// Visibility changes run inside the map's KeepNodePositionAction for the node being
        /// edited. Showing always makes the panel visible; hiding collapses it only when it is not
        /// Fixed.
        /// </summary>
        public void ShowFormulaPanelView(bool show)
        {
            mindMap.KeepNodePositionAction(() =>
            {
                if (show)
                {
                    FormulaPanelView.Visibility = Visibility.Visible;
                }
                else
                {
                    if (!FormulaPanelView.Fixed)
                    {
                        FormulaPanelView.Visibility = Visibility.Collapsed;
                    }
                }
            }, mindMap.CurrentEditNode);
        }

        /// <summary>
        /// New normal nodes go straight into editing, with a flag saying whether the node already
        /// has tables; a null TableInfos gives false because a lifted comparison with null is
        /// false. Other node kinds are ignored.
        /// </summary>
        private void MindMap_CreatedNewNode(MindBaseNode node)
        {
            if (node is MindNormalNode normalNode)
            {
                Point location = node.Location;
                var relative_pos = normalNode as MindNormalNode;
                var tHasTable = relative_pos.NodeModel.TableInfos?.Count > 0;
                node.Map.EditNode(relative_pos, tHasTable);
            }
        }

        /// <summary>
        /// Left or right clicks on the map and clicks on fold or unfold buttons all end node
        /// editing and hide the formula panel unless it is Fixed.
        /// </summary>
        private void MindMap_MapLeftMouseDown()
        {
            mindMap.EndEditNode();
            ShowFormulaPanelView(false);
        }

        private void MindMap_MapRightMouseDown()
        {
            mindMap.EndEditNode();
            ShowFormulaPanelView(false);
        }

        private void MindMap_NodeUnFoldMouseUp()
        {
            mindMap.EndEditNode();
            ShowFormulaPanelView(false);
        }

        private void MindMap_NodeFoldMouseUp()
        {
            mindMap.EndEditNode();
            ShowFormulaPanelView(false);
        }

        /// <summary>
        /// The background page follows the map's Width and Height properties rather than its actual
        /// rendered size.
        /// </summary>
        private void MindMap_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            bgPage.Width = mindMap.Width;
            bgPage.Height = mindMap.Height;
        }

        /// <summary>
        /// Double-clicking a normal node opens it for editing; an image node with a loaded image
        /// opens in a modal image browser; any other node kind is ignored.
        /// </summary>
        private void MindMap_NodeDoubleClick(MindBaseNode node)
        {
            if (node is MindNormalNode relative_pos)
            {
                Point location = node.Location;
                mindMap.HideNewBtn();
                mindMap.EditNode(relative_pos, false, true);
            }
            else if (node is MindImageNode image_node)
            {
                BitmapSource bitmap = image_node.ContentImage;
                if (bitmap != null)
                {
                    MindNetForWPF.View.Control.ImageBrowser browser = new MindNetForWPF.View.Control.ImageBrowser(bitmap);
                    browser.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Enters editing, clears the editor's selection state, then inserts an empty formula
        /// through the undoable insert, so the formula goes at the caret rather than over a
        /// selection.
        /// </summary>
        private void MindMap_NodeFormulaInsert(MindBaseNode node)
        {
            if (node is MindNormalNode relative_pos)
            {
                Point location = node.Location;
                mindMap.HideNewBtn();
                mindMap.EditNode(relative_pos);
                relative_pos.TextEditor.ClearSelectionState();
                VisualTextEditor textEditor = relative_pos.TextEditor;
                LatexInfo latexInfo = new LatexInfo();
                textEditor.InsertFormulaWithUndo(latexInfo);
            }
        }

        /// <summary>
        /// Same order as formula insert: enter editing, clear selection state, then insert a table
        /// in a way that can be reverted.
        /// </summary>
        private void MindMap_NodeTableInsert(MindBaseNode node)
        {
            if (node is MindNormalNode relative_pos)
            {
                Point location = node.Location;
                mindMap.HideNewBtn();
                mindMap.EditNode(relative_pos);

                relative_pos.TextEditor.ClearSelectionState();
                VisualTextEditor textEditor = relative_pos.TextEditor;
                textEditor.InsertTableWithRevert();
            }
        }

        private void MindMap_NodeLinkInsert(MindBaseNode node)
        {
            if (node is MindNormalNode relative_pos)
            {
                mindMap.HideNewBtn();
                LinkNodeAssociateWindow.GetInstance().ShowWithNode(relative_pos);
            }
        }

        /// <summary>
        /// Edits exactly one link. When the active visual is a table, the active cell's editor is
        /// used; links in the selection are tried first, then the link at the insertion point. Zero
        /// or several links show a message, and a failure while converting or opening the link
        /// window shows the exception text.
        /// </summary>
        private void MindMap_NodeLinkEdit(MindBaseNode node)
        {
            if (node is MindNormalNode relative_pos)
            {
                VisualTextEditor editor = relative_pos.TextEditor;
                VisualTable table;
                if ((table = editor.ActiveVisual as VisualTable) != null)
                {
                    editor = table.ActiveCell.Editor;
                }
                IList<LinkInfo> link = editor.GetSelectionLink();
                if (link == null || link.Count <= 0)
                {
                    link = editor.GetInsertLink();
                }

                if (link != null && link.Count == 1)
                {
                    try
                    {
                        LinkInfo info = link[0];
                        LinkModel linkModel = Convertor.ConvertLinkInfoToLinkModel(info);
                        LinkNodeAssociateWindow.GetInstance().ShowWithNode(relative_pos, linkModel);
                    }
                    catch (Exception e)
                    {
                        HandyControl.Controls.MessageBox.Show($"目标无法被编辑: {e}");
                    }
                }
                else
                {
                    HandyControl.Controls.MessageBox.Show($"目标无法被编辑");
                }
            }
        }

        private void MindMap_RenderFinished()
        {
        }

        /// <summary>
        /// Raised only from the free-layout checkbox handlers with the new state; setting
        /// FreeLayoutEnable from code does not raise it.
        /// </summary>
        public event AppearanceAttributeChange FreeLayoutChanged;
        public delegate void AppearanceAttributeChange(bool bEnable);
        /// <summary>
        /// The setter only stores the state and swaps the icon; the owner is told through
        /// FoldLeftView only when the fold button is clicked.
        /// </summary>
        public bool LeftViewFolded
        {
            get => _leftFolded;
            set
            {
                _leftFolded = value;
                if (_leftFolded)
                {
                    LeftFoldPath = leftFoldedImage;
                }
                else
                {
                    LeftFoldPath = leftUnFoldImage;
                }
            }
        }

        public bool RightViewFolded
        {
            get => _rightFolded;
            set
            {
                _rightFolded = value;
                if (_rightFolded)
                {
                    RightFoldPath = rightFoldedImage;
                }
                else
                {
                    RightFoldPath = rightUnFoldImage;
                }
            }
        }

        private bool _leftFolded = false;
        private bool _rightFolded = false;
        

        private BitmapImage leftFoldedImage;
        private BitmapImage leftUnFoldImage;
        private BitmapImage rightFoldedImage;
        private BitmapImage rightUnFoldImage;


        /// <summary>
        /// Toggles the fold state first, so the owner receives the new value.
        /// </summary>
        private void fileListFoldBtn_Click(object sender, RoutedEventArgs e)
        {
            LeftViewFolded = !LeftViewFolded;
            FoldLeftView?.Invoke(LeftViewFolded);
        }

        private void rightViewFoldBtn_Click(object sender, RoutedEventArgs e)
        {
            RightViewFolded = !RightViewFolded;
            FoldRightView?.Invoke(RightViewFolded);
        }
        public delegate void DeleWork();
        public delegate void FoldedDeleWork(bool folded);

        private void PreFileBtn_Click(object sender, RoutedEventArgs e)
        {
            PreFileEvent?.Invoke();
        }
        private void NextFileBtn_Click(object sender, RoutedEventArgs e)
        {
            NextFileEvent?.Invoke();
        }

        private void ZoomOutBtn_Click(object sender, RoutedEventArgs e)
        {
            ZoomOut();
        }

        private void ZoomInBtn_Click(object sender, RoutedEventArgs e)
        {
            ZoomIn();
        }

        /// <summary>
        /// Returns to scale 1: the view, which is the viewport divided by Scale, is multiplied by
        /// Scale, so it has the viewport's size and the ViewArea setter computes viewport/viewport
        /// = 1, subject to its clamps. For example, at Scale 2 a 500-wide view becomes 1000 wide in
        /// a 1000-wide viewport. At Scale 1 a message is shown instead.
        /// </summary>
        private void OrignalSizeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!Scale.Equals(0))
            {

                if (Scale == 1) //原始大小后不再继续放大
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MMMessageBox.Show("当前已是原始比例!");
                    });
                    return;
                }


                Rect tmp = GetViewByScale(Scale);
                ViewArea = tmp;
            }

        }
        
        /// <summary>
        /// Flips the stored mode and publishes true, so UpdateFormulaModeSign syncs the switch and
        /// label and shows the mode message.
        /// </summary>
        private void FormulaModeBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            
            FormulaConfiger.GetInstance().FormulaMode = !FormulaConfiger.GetInstance().FormulaMode;
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Publish(true);
        }

        /// <summary>
        /// Publishes only when the stored mode is off, so a check made by UpdateFormulaModeSign,
        /// where the mode is already on, does not publish again.
        /// </summary>
        private void FormulaSwitchButton_Checked(object sender, RoutedEventArgs e) 
        {
            if (FormulaConfiger.GetInstance().FormulaMode == false)
            {
                FormulaConfiger.GetInstance().FormulaMode = true;
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Publish(true);
            }
        }

        /// <summary>
        /// Mirror of the Checked handler: publishes only when the stored mode is still on.
        /// </summary>
        private void FormulaSwitchButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (FormulaConfiger.GetInstance().FormulaMode == true)
            {
                FormulaConfiger.GetInstance().FormulaMode = false;
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Publish(true);
            }
        }

        private void FormulaHelpBtn_Click(object sender, RoutedEventArgs e)
        {
            LatexHelpWindow.ShowLatexHelp();
        }

        /// <summary>
        /// The comparison is against the checkbox, so a value equal to its state does nothing. The
        /// field is updated before IsChecked, so the Checked and Unchecked handlers see no change
        /// and return early; FreeLayoutChanged is not raised for changes made here.
        /// </summary>
        public bool FreeLayoutEnable
        {
            protected get => _freeLayoutEnable;
            set
            {
                if (freeLayoutCB.IsChecked == value)
                {
                    return;
                }
                _freeLayoutEnable = value;
                UpdateFreeLayoutBorderVisiable();
                freeLayoutCB.IsChecked = value;
            }
        }

        protected bool _freeLayoutEnable = false;

        /// <summary>
        /// Flow charts always show the alignment controls and hide the free-layout controls. The
        /// student version shows the free-layout controls and shows alignment only while free
        /// layout is on. Every other case hides all four.
        /// </summary>
        public void UpdateFreeLayoutBorderVisiable()
        {
            if (mindMap.IsFlowChart())
            {
                FreeLayoutBorder.Visibility = Visibility.Collapsed;
                FreeLayoutRect.Visibility = Visibility.Collapsed;
                freeLayoutAlignPanel.Visibility = Visibility.Visible;
                AlignPickBtn.Visibility = Visibility.Visible;
            }
            else if (mindMap.IsStudentVersion)
            {
                FreeLayoutBorder.Visibility = Visibility.Visible;
                FreeLayoutRect.Visibility = Visibility.Visible;
                if (_freeLayoutEnable)
                {
                    freeLayoutAlignPanel.Visibility = Visibility.Visible;
                    AlignPickBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    freeLayoutAlignPanel.Visibility = Visibility.Collapsed;
                    AlignPickBtn.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                FreeLayoutBorder.Visibility = Visibility.Collapsed;
                FreeLayoutRect.Visibility = Visibility.Collapsed;
                freeLayoutAlignPanel.Visibility = Visibility.Collapsed;
                AlignPickBtn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The guard skips checkbox changes already reflected in the field, such as those set by
        /// FreeLayoutEnable; a real user change updates the controls and then notifies the owner.
        /// </summary>
        private void FreeLayoutCB_Checked(object sender, RoutedEventArgs e)
        {
            if (_freeLayoutEnable)
            {
                return;
            }
            _freeLayoutEnable = true;
            UpdateFreeLayoutBorderVisiable();
            FreeLayoutChanged?.Invoke(_freeLayoutEnable);
        }

        private void FreeLayoutCB_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_freeLayoutEnable)
            {
                return;
            }
            _freeLayoutEnable = false;
            UpdateFreeLayoutBorderVisiable();
            FreeLayoutChanged?.Invoke(_freeLayoutEnable);
        }

        /// <summary>
        /// Each alignment and spacing button passes one fixed enum value to the map, which applies
        /// it to the current selection.
        /// </summary>
        private void alignBottomBT_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesPosAlignment(NodesPosAlign.H_Bottom);
        }

        private void alignLeftBT_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesPosAlignment(NodesPosAlign.V_Left);
        }

        private void alignHCBT_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesPosAlignment(NodesPosAlign.V_Middle);
        }

        private void alignRightBT_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesPosAlignment(NodesPosAlign.V_Right);
        }

        private void alignTopBT_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesPosAlignment(NodesPosAlign.H_Top);
        }

        private void alignVCBT_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesPosAlignment(NodesPosAlign.H_Middle);
        }

        private void equalSpaceV_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesSpaceSame(NodesSpace.V_Same);
        }

        private void equalSpaceH_Click(object sender, RoutedEventArgs e)
        {
            mindMap.NodesSpaceSame(NodesSpace.H_Same);
        }

        /// <summary>
        /// Toggles the checkbox from a mouse press; the change runs through the Checked and
        /// Unchecked handlers. An indeterminate state becomes checked.
        /// </summary>
        private void FreeLayoutCB_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (freeLayoutCB.IsChecked == true)
            {
                freeLayoutCB.IsChecked = false;
            }
            else
            {
                freeLayoutCB.IsChecked = true;
            }
        }

        private void AlignPickBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The sender's Tag is unboxed as an int and cast to the enum, so it relies on the numbers
        /// given when the menu is built matching NodesPosAlign values.
        /// </summary>
        private void Item_NodesPosAlign_Click(object sender, EventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            int alignTag = (int)menuItem.Tag;
            mindMap.NodesPosAlignment((NodesPosAlign)alignTag);
        }

        /// <summary>
        /// Same as the alignment handler: the Tag becomes a NodesSpace value, 1 for vertical and 0
        /// for horizontal spacing.
        /// </summary>
        private void Item_NodesSpaceSame_Click(object sender, EventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            int spaceTag = (int)menuItem.Tag;
            mindMap.NodesSpaceSame((NodesSpace)spaceTag);
        }

        private void AlignPickBtn_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void AlignPickBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Builds a new context menu on every left-button release while the button is enabled: six
        /// alignment items numbered 0 to 5, a separator, and the two spacing items, enabled from
        /// _equalSpaceEnable. The menu is set as the button's ContextMenu and opened directly below
        /// it.
        /// </summary>
        private void AlignPickBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!AlignPickBtn.IsEnabled)
            {
                return;
            }
            ContextMenu menu = new ContextMenu();
            menu.Style = null;
            menu.Items.Add(WPFUtil.CreateMenuItem("左对齐", Item_NodesPosAlign_Click, 0, "icon_layoutAlign_Left"));
            menu.Items.Add(WPFUtil.CreateMenuItem("水平居中对齐", Item_NodesPosAlign_Click, 1, "icon_layoutAlign_HC"));
            menu.Items.Add(WPFUtil.CreateMenuItem("右对齐", Item_NodesPosAlign_Click, 2, "icon_layoutAlign_Right"));
            menu.Items.Add(WPFUtil.CreateMenuItem("顶部对齐", Item_NodesPosAlign_Click, 3, "icon_layoutAlign_Top"));
            menu.Items.Add(WPFUtil.CreateMenuItem("垂直居中对齐", Item_NodesPosAlign_Click, 4, "icon_layoutAlign_VC"));
            menu.Items.Add(WPFUtil.CreateMenuItem("底部对齐", Item_NodesPosAlign_Click, 5, "icon_layoutAlign_Bottom"));
            menu.Items.Add(new Separator());
            
            var itemVS=WPFUtil.CreateMenuItem("垂直等距", Item_NodesSpaceSame_Click, 1, "icon_layoutAlign_equalSpaceV");
            itemVS.IsEnabled = _equalSpaceEnable;
            menu.Items.Add(itemVS);
            var itemHS = WPFUtil.CreateMenuItem("水平等距", Item_NodesSpaceSame_Click, 0, "icon_layoutAlign_equalSpaceH");
            itemHS.IsEnabled = _equalSpaceEnable;
            menu.Items.Add(itemHS);

            menu.PlacementTarget = AlignPickBtn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
           
            menu.HorizontalOffset = 0;
            AlignPickBtn.ContextMenu = menu;
            AlignPickBtn.ContextMenu.Style = null;
            menu.IsOpen = true;
        }
        
    }
}

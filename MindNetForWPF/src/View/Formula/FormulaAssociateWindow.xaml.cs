/*
 * Shows formula suggestions in a single borderless, transparent window placed just above the node
 * being edited. ShowForm loads the suggestions into AssociateView, which reports later size
 * changes through UpdateSize. It then positions the window and shows it without activating it, so
 * keystrokes keep going to the node editor. HideForm and SetAssociateState(false) hide the window
 * and clear its items. A hotkey is forwarded to the view and pauses suggestions for 500 ms through
 * CanAssociate.
 */
using Business;
using Business.JsonData;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.View.UserModule;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MindNetForWPF.LatexHelp;
using WPFMindControls.Node;
using WPFMindControls.Map;
using WPFMindControls;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace MindNetForWPF.View.Formula
{
    /// <summary>
    /// Interaction logic for FormulaAssociateWindow.xaml
    /// </summary>
    public partial class FormulaAssociateWindow : Window
    {
        #region 窗口焦点相关

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr window, int index, int value);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr window, int index);

        public const int GWL_EXSTYLE = (-20);
        public const int WS_EX_NOACTIVATE = 0x08000000;

        //设置窗口无焦点，直接点击窗口元素，焦点仍在编辑器内
        private static void SetWindowNoFocus(IntPtr hwnd)
        {
            // This adds the Win32 no-activate extended style to the existing styles, so clicking a
            // suggestion does not take focus from the editor.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }
        #endregion

        #region 公开的成员

        public delegate void UpdateAssociateState(bool state);
        public UpdateAssociateState UpdateAssociate;

        public delegate void DelRegHotKey();
        public DelRegHotKey RegHotKey;

        /// <summary>
        /// Turning suggestions on only sets the flag and does not show the window; turning them off
        /// also hides it and drops its items.
        /// </summary>
        public void SetAssociateState(bool state)
        {
            if (state)
            {
                IsAssociateOpened = true;
                return;
            }

            //如果是关闭联想的操作才执行下面代码
            HideForm();
            IsAssociateOpened = false;
        }

        //提供给公式编辑器检测的联想开关状态
        public bool IsAssociateOpened { get; set; } = true;
        public bool CanAssociate { get; set; } = true;

        #endregion

        #region 构造函数

        public FormulaAssociateWindow()
        {
            InitializeComponent();
            // The view reports its content size here, and the window adds the same 20-pixel margin
            // that ShowForm uses.
            AssociateView.UpdateSize += UpdateFormSize;
            ShowInTaskbar = false;
            AllowsTransparency = true;
            Width = 0;
            Height = 0;
            Background = Brushes.Transparent;
            // The window stays hidden at zero size until the first ShowForm call. The stored state
            // read next overrides the default of true.
            Hide();

            //上次联想保存的状态，默认是开启联想的
            IsAssociateOpened = ConfigHelper.GetAssociateState();
        }
        #endregion

        #region 单例模式实现
        private static FormulaAssociateWindow _instance;

        /// <summary>
        /// The first call creates the single window, and every later call returns that same window.
        /// </summary>
        public static FormulaAssociateWindow GetInstance()
        {
            if (null == _instance)
            {
                _instance = new FormulaAssociateWindow();
            }

            return _instance;
        }

        #endregion

        private MindNormalNode ActiveNode;

        /// <summary>
        /// Reports active only when the window is visible and has at least one suggestion loaded.
        /// </summary>
        public Boolean IsActived()
        {
            if (this.Visibility == Visibility.Visible && AssociateView.latexItems.Count > 0)
            {
                return true;
            }

            return false;
        }

        private Point lastLocation;

        public void UpdateFormSize(Int32 width, Int32 height)
        {
            this.Width = width + 20;
            this.Height = height + 20;
        }

        /// <summary>
        /// 显示联想窗口
        /// </summary>
        /// <param name="node"></param>
        public void ShowForm(MindNormalNode node, List<Associate> datas, bool isStudentVersion)
        {
            if (null == node)
            {
                return;
            }

            int width = 0;
            int height = 0;

            // The view fills width and height with the pixel size its content needs, and the size
            // drives the placement below.
            AssociateView.LoadData(datas, ref width, ref height, isStudentVersion);

            //保存当前输入的节点
            this.ActiveNode = node;

            // If the node has no map, the data stays loaded and the node stays remembered, but the
            // window is not moved or shown.
            if (null == node.Map)
            {
                return;
            }

            //获取节点编辑范围位置
            MindMap map = node.Map;
            Point mapLocation = map.ConvertMapPointToScreen(ActiveNode.GetEditArea().Location);

            lastLocation = new Point(mapLocation.X, mapLocation.Y);
            // The window bottom sits 8 px above the edit area. For example, an edit area at screen
            // (300, 400) with height 120 gives Top 272 and Left 290.
            double newY = mapLocation.Y - height - 8; ;
            double newX = mapLocation.X - 10;
            Point newLocation = new Point((int)newX, (int)newY);

            //如果联想窗口的宽度超过窗口工作区，位置置右
            if (newLocation.X + width > SystemParameters.WorkArea.Width)
            {
                // The window is pulled back so that its right edge ends 5 px inside the work area,
                // keeping the whole list on screen.
                Left = SystemParameters.WorkArea.Width - width - 5;
            }
            else
            {
                Left = newLocation.X;
            }

            //窗口顶部贴着节点底端显示
            Top = newLocation.Y;

            if (this.Width != width + 20)
            {
                this.Width = width + 20;
            }

            if (this.Height != height + 20)
            {
                this.Height = height + 20;
            }

            Topmost = true;
            // Together with SetWindowNoFocus after Show, this keeps keyboard focus in the formula
            // editor.
            this.ShowActivated = false;
            Visibility visibility = this.Visibility;
            Show();
            SetWindowNoFocus(new WindowInteropHelper(this).Handle);
        }

        /// <summary>
        /// 隐藏联想窗口
        /// </summary>
        public void HideForm()
        {
            Hide();
            // Items are replaced with an empty list, so IsActived returns false until the next
            // ShowForm.
            AssociateView.latexItems = new List<Associate>();
        }
        
        /// <summary>
        /// 暂时停止联想500毫秒
        /// </summary>
        public void BreakAssociate()
        {
            // CanAssociate is false for about 500 ms on a pool thread, and then set back to true.
            System.Threading.Tasks.Task.Run(() =>
            {
                CanAssociate = false;
                System.Threading.Thread.Sleep(500);
                CanAssociate = true;
            });
        }
        
        /// <summary>
        /// 处理公式输入的热键
        /// </summary>
        /// <param name="hotkey"></param>
        public void OnResponseHotkey(Int32 hotkey)
        {
            //调用公式联想视图热键响应方法
            AssociateView.ResponseHotkey(hotkey);
            // After a hotkey is handled, suggestions pause briefly so that the resulting input
            // does not reopen them at once.
            BreakAssociate();
        }
    }
}

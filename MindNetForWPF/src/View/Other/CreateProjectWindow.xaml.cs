/*
 * Lets the user pick a map layout and a skin for a new project, or wait for the embedded user
 * panel to finish syncing. Clicking a layout button reloads the skin list from the shared
 * SkinManager for that layout. Picking a skin maps the layout to a page layout and line type,
 * passes them with the skin index to the callback given to ShowWithComplete, and closes the
 * window. CurrentMapLayoutIndex carries the chosen layout between those two steps. A completed
 * sync instead runs the sync callback and closes the window.
 */
using MindNetForWPF.Data;
using MindNetForWPF.Enum;
using MindNetForWPF.View.Control;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WPFMindControls.Data;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// CreateProjectWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CreateProjectWindow : Window
    {
        /// <summary>
        /// Receives the chosen page layout, the connector line type and the list index of the
        /// picked skin.
        /// </summary>
        public delegate void ProjectStyleSelected(Business.Enum.PageLayoutType layoutType, Business.Enum.MMLineType lineType, int skinIndex);

        /// <summary>
        /// ShowWithComplete stores both callbacks and replaces any earlier ones. If the window is
        /// shown any other way they stay null, and the ?.Invoke calls skip them.
        /// </summary>
        private event ProjectStyleSelected ProjectStyleSelectedEvent;
        private event HomeUserPanel.DataSyncComplete DataSyncCompleteEvent;
        /// <summary>
        /// Holds a MapLayoutType as an int. MListBox_SelectionChanged casts it back to the enum, so
        /// it must only ever be set from a MapLayoutType value.
        /// </summary>
        public int CurrentMapLayoutIndex = 0;
        private List<SkinInfo> _currentSkinList = null;
        public CreateProjectWindow()
        {
            InitializeComponent();

            CurrentTabIndex = 0;
            // Starts on the Vertical1 layout, which also loads its skins and description. That
            // call overwrites CurrentTabIndex with the same layout value.
            SetCurrentSkinLayout(MapLayoutType.Vertical1);

            // The panel's events drive the rest of the window: a finished sync closes it, and the
            // panel's enabled state gates the style controls.
            homeUserPanel.DataSyncCompleteEvent += HomeUserPanel_DataSyncCompleteEvent;
            homeUserPanel.ControlStateChangedEvent += HomeUserPanel_ControlStateChangedEvent;

            this.MouseLeftButtonDown += CreateProjectWindow_MouseLeftButtonDown;
        }

        private void CreateProjectWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user move the window by pressing and dragging on any area that does not
            // handle the press itself.
            this.DragMove();
        }

        private void HomeUserPanel_ControlStateChangedEvent(bool enabled)
        {
            // While the panel reports false, the skin list and the segment grid are disabled so no
            // style can be picked; true re-enables them.
            this.mListBox.IsEnabled = enabled;
            this.segmentGrid.IsEnabled = enabled;
        }

        private void HomeUserPanel_DataSyncCompleteEvent()
        {
            // The sync callback runs first, on whichever thread raised the event. Close is then
            // marshalled onto the UI thread with Dispatcher.Invoke, which waits until the window
            // has closed.
            DataSyncCompleteEvent?.Invoke();
            Application.Current.Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        /// <summary>
        /// Assigns rather than adds the callbacks, so each call replaces the previous pair. It then
        /// shows the window without blocking the caller.
        /// </summary>
        public void ShowWithComplete(ProjectStyleSelected projectStyleSelectedEvent, HomeUserPanel.DataSyncComplete dataSyncComplete)
        {
            ProjectStyleSelectedEvent = projectStyleSelectedEvent;
            DataSyncCompleteEvent = dataSyncComplete;
            Show();
        }

        /// <summary>
        /// Never returns null: a null field is replaced by a new empty list on read. This includes
        /// a null SkinInfos result stored by SetCurrentSkinLayout.
        /// </summary>
        public List<SkinInfo> CurrentSkinList
        {
            get
            {
                if (_currentSkinList == null)
                {
                    _currentSkinList = new List<SkinInfo>();
                }
                return _currentSkinList;
            }
            set
            {
                _currentSkinList = value;
            }
        }
        public int CurrentTabIndex
        {
            get;private set;
        }
        /// <summary>
        /// Switches the skin list to a layout without touching the layout buttons. The layout is
        /// configured on the shared SkinManager before SkinInfos is read, so the bound list is the
        /// one obtained under the new layout. The selection is then cleared so no skin is
        /// preselected.
        /// </summary>
        public void SetCurrentSkinLayout(MapLayoutType layoutType)
        {
            var skinManager = SkinManager.GetInstance();
            skinManager.ConfigProjectLayoutType(layoutType);
            CurrentMapLayoutIndex = (int)layoutType;
            CurrentTabIndex = (int)layoutType;
            this._currentSkinList = skinManager.SkinInfos;
            mListBox.ItemsSource = _currentSkinList;
            mListBox.UnselectAll();
            // Shows a short description of the layout. A value outside the four listed cases
            // leaves the previous text in place.
            switch (layoutType)
            {
                case MapLayoutType.Vertical1:
                    this.layoutDescriptionText.Text = "幂宝图：用于归纳整理学习笔记，建立知识结构和连接";
                    break;
                case MapLayoutType.Vertical2:
                    this.layoutDescriptionText.Text = "组织架构图：用于描述组织架构形式";
                    break;
                case MapLayoutType.Classical:
                    this.layoutDescriptionText.Text = "经典思维导图：用于头脑风暴，发散思维";
                    break;
                case MapLayoutType.Horizental:
                    this.layoutDescriptionText.Text = "横向幂宝图：用于归纳、演绎知识";
                    break;
            }
            this.mListBox.SelectedIndex = -1;
        }
        private void setLayoutType(MapLayoutType layoutType)
        {
            // Checks only the button that matches layoutType, unchecks the other three and updates
            // the description. Any other value changes nothing.
            switch (layoutType)
            {
                case MapLayoutType.Vertical1:
                    Vertial1SkinBtn.IsChecked = true;
                    Vertial2SkinBtn.IsChecked = false;
                    HorizentalSkinBtn.IsChecked = false;
                    MindSkinBtn.IsChecked = false;
                    this.layoutDescriptionText.Text = "幂宝图：用于归纳整理学习笔记，建立知识结构和连接";
                    break;
                case MapLayoutType.Vertical2:
                    Vertial1SkinBtn.IsChecked = false;
                    Vertial2SkinBtn.IsChecked = true;
                    HorizentalSkinBtn.IsChecked = false;
                    MindSkinBtn.IsChecked = false;
                    this.layoutDescriptionText.Text = "组织架构图：用于描述组织架构形式";
                    break;
                case MapLayoutType.Classical:
                    Vertial1SkinBtn.IsChecked = false;
                    Vertial2SkinBtn.IsChecked = false;
                    HorizentalSkinBtn.IsChecked = false;
                    MindSkinBtn.IsChecked = true;
                    this.layoutDescriptionText.Text = "经典思维导图：用于头脑风暴，发散思维";
                    break;
                case MapLayoutType.Horizental:
                    Vertial1SkinBtn.IsChecked = false;
                    Vertial2SkinBtn.IsChecked = false;
                    HorizentalSkinBtn.IsChecked = true;
                    MindSkinBtn.IsChecked = false;
                    this.layoutDescriptionText.Text = "横向幂宝图：用于归纳、演绎知识";
                    break;
            }
        }
        /// <summary>
        /// Unlike the one-argument overload, this one also syncs the layout buttons and preselects
        /// a skin. After UnselectAll the index is -1, so a non-negative skinIndex changes the
        /// selection and raises the list's SelectionChanged event.
        /// </summary>
        public void SetCurrentSkinLayout(MapLayoutType layoutType,int skinIndex)
        {
            CurrentMapLayoutIndex = (int)layoutType;
            setLayoutType(layoutType);
            var skinManager = SkinManager.GetInstance();
            skinManager.ConfigProjectLayoutType(layoutType);
            CurrentTabIndex = (int)layoutType;
            this._currentSkinList = skinManager.SkinInfos;
            mListBox.ItemsSource = _currentSkinList;
            mListBox.UnselectAll();

            mListBox.SelectedIndex = skinIndex;
        }

        public void SetCurrentSelectedIndex(int index)
        {
            mListBox.SelectedIndex = index;
        }

        private void Vertial1SkinBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetCurrentSkinLayout(MapLayoutType.Vertical1);
        }

        private void Vertial2SkinBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetCurrentSkinLayout(MapLayoutType.Vertical2);
        }

        private void MindSkinBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetCurrentSkinLayout(MapLayoutType.Classical);
        }

        private void HorizentalSkinBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetCurrentSkinLayout(MapLayoutType.Horizental);
        }

        private void MListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Turns the remembered layout into the business enums before reporting. For example,
            // Classical gives LT_Curve with PageLayoutType.Classical, and Vertical2 gives
            // LT_Direct with Vertical. An unlisted layout keeps the LT_Indirect and Vertical
            // defaults. The skin index is passed on as the list reports it, and then the window
            // closes.
            int skinIndex = mListBox.SelectedIndex;
            MapLayoutType currentLayoutType = (MapLayoutType)CurrentMapLayoutIndex;
            Business.Enum.MMLineType lineType = Business.Enum.MMLineType.LT_Indirect;
            Business.Enum.PageLayoutType layoutType = Business.Enum.PageLayoutType.Vertical;
            switch (currentLayoutType)
            {
                case MapLayoutType.Vertical1:
                    lineType = Business.Enum.MMLineType.LT_Indirect;
                    layoutType= Business.Enum.PageLayoutType.Vertical;
                    break;
                case MapLayoutType.Vertical2:
                    lineType = Business.Enum.MMLineType.LT_Direct;
                    layoutType = Business.Enum.PageLayoutType.Vertical;
                    break;
                case MapLayoutType.Classical:
                    lineType = Business.Enum.MMLineType.LT_Curve;
                    layoutType = Business.Enum.PageLayoutType.Classical;
                    break;
                case MapLayoutType.Horizental:
                    lineType = Business.Enum.MMLineType.LT_Curve;
                    layoutType = Business.Enum.PageLayoutType.Horizontal;
                    break;
            }
            ProjectStyleSelectedEvent?.Invoke(layoutType,lineType, skinIndex);
            Close();
        }

        private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }
    }
}

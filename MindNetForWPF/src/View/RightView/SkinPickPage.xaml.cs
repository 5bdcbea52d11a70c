/*
 * Lets the user pick a map skin on one tab per map layout. Switching tabs asks the SkinManager
 * singleton for that layout's skins, and reselects the map's skin when the tab matches the map's
 * layout. A list selection change raises SkinChanged with a mode that depends on bSaveSkinData.
 * Programmatic selections made with the flag off only update the map, while user picks are saved,
 * with a keep-or-clear prompt when nodes carry custom styles. LatMapSkinIndex records the selected
 * indices so that a cancelled change can restore the previous skin.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WPFMindControls.Map;
using WPFMindControls.Data;
using MindNetForWPF.Data;
using MindNetForWPF.View.TipWindow;
using MindNetForWPF.Enum;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// SkinPickPage.xaml 的交互逻辑
    /// </summary>
    public partial class SkinPickPage : Grid
    {
        public delegate void SkinChangeFun(SkinPickPage skinPage, SkinChangeMode skinChange);
        public event SkinChangeFun SkinChanged;

        /// <summary>
        /// History of selected skin indices, cleared on each layout switch; -1 is pushed when a tab
        /// has no selection. SkinChangeCancel pops the latest entry and reselects the one below it.
        /// </summary>
        protected Stack<int> LatMapSkinIndex = new Stack<int>();
        
        protected MindMap mindMap;
        /// <summary>
        /// The skin index and layout (as an int) that the map is taken to use; these are compared
        /// with _currentTabIndex to decide what to select.
        /// </summary>
        public int CurrentMapSkinIndex;
        public int CurrentMapLayoutIndex;


        /// <summary>
        /// When false, the next selection change only updates the map skin. SetCurrentSelectedIndex
        /// sets it, and every SelectionChanged resets it to true at the end, except when the
        /// prompt's unexpected-answer path returns early.
        /// </summary>
        bool bSaveSkinData=false;
        /// <summary>
        /// The index handled by the last SelectionChanged, used to skip repeated events for the
        /// same skin.
        /// </summary>
        int _currentSelectedIndex;
        int _currentTabIndex;
        List<SkinInfo> _currentSkinList;
        public List<SkinInfo> CurrentSkinList
        {
            set
            {
                _currentSkinList = value;
            }
            get
            {
                // Created lazily so the getter never returns null.
                if (_currentSkinList == null)
                    _currentSkinList = new List<SkinInfo>();
           
                return _currentSkinList;
            }

        }

        public int CurrentTabIndex
        {
            get
            {
                return _currentTabIndex;
            }
        }


        public SkinPickPage()
        {
            this.InitializeComponent();
            _currentTabIndex = 0;
            // No map is attached yet, so the initial selection depends only on the default values
            // of CurrentMapLayoutIndex and CurrentMapSkinIndex.
            SetCurrentSkinLayout(MapLayoutType.Vertical1, false);

        }

        void SetCurrentSkinLayout(MapLayoutType layoutType, bool bSaveSkinData)
        {
            LatMapSkinIndex.Clear();
            SkinManager manager = SkinManager.GetInstance();
            // The singleton is switched to this layout before SkinInfos is read, so the list shows
            // that layout's skins.
            manager.ConfigLayoutType(layoutType);

            this._currentTabIndex = (int)layoutType;
            _currentSkinList = manager.SkinInfos;
            SkinsListBox.ItemsSource = _currentSkinList;
            // Clearing the selection first ensures that setting SelectedIndex to 0 or above below
            // raises SelectionChanged.
            SkinsListBox.UnselectAll();
            if (this.mindMap != null)
            {
                MapLayoutType type = SkinManager.GetInstance().GetMapLayoutType(this.mindMap.MapModel);
                // When the map actually uses this layout, its current skin index is read again
                // from the map.
                if (type == layoutType)
                {
                    this.CurrentMapLayoutIndex = this._currentTabIndex;
                    this.CurrentMapSkinIndex = this.mindMap.Skin.ListIndex;
                }
            }
            // A tab for another layout shows no selection (-1), which pushes -1 and leaves
            // bSaveSkinData unchanged.
            if (this.CurrentMapLayoutIndex == this._currentTabIndex)
                this.SetCurrentSelectedIndex(this.CurrentMapSkinIndex, bSaveSkinData);
            else
                this.SetCurrentSelectedIndex(-1, bSaveSkinData);
        }

        void setLayoutType(MapLayoutType layoutType)
        {
            // Checks only the button for the given layout; any other value leaves the buttons
            // untouched.
            switch (layoutType)
            {
                case MapLayoutType.Vertical1:
                    this.Vertial1SkinBtn.IsChecked = true;
                    this.Vertial2SkinBtn.IsChecked = false;
                    this.HorizentalSkinBtn.IsChecked = false;
                    this.MindSkinBtn.IsChecked = false;
                    break;
                case MapLayoutType.Vertical2:
                    this.Vertial1SkinBtn.IsChecked = false;
                    this.Vertial2SkinBtn.IsChecked = true;
                    this.HorizentalSkinBtn.IsChecked = false;
                    this.MindSkinBtn.IsChecked = false;
                    break;
                case MapLayoutType.Classical:
                    this.Vertial1SkinBtn.IsChecked = false;
                    this.Vertial2SkinBtn.IsChecked = false;
                    this.HorizentalSkinBtn.IsChecked = false;
                    this.MindSkinBtn.IsChecked = true;
                    break;
                case MapLayoutType.Horizental:
                    this.Vertial1SkinBtn.IsChecked = false;
                    this.Vertial2SkinBtn.IsChecked = false;
                    this.HorizentalSkinBtn.IsChecked = true;
                    this.MindSkinBtn.IsChecked = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Called from outside to show a map's layout and skin; the indices come from the
        /// arguments, not from the map. Pass false for bSaveSkinData to make the resulting
        /// selection change only update the map skin.
        /// </summary>
        public void SetCurrentSkinLayout(MindMap minMap, MapLayoutType layoutType, int skinIndex, bool bSaveSkinData)
        {
            LatMapSkinIndex.Clear();
            this.mindMap = minMap;
            this.CurrentMapLayoutIndex = (int)layoutType;
            this.CurrentMapSkinIndex = skinIndex;
            setLayoutType(layoutType);

            SkinManager manager = SkinManager.GetInstance();
            manager.ConfigLayoutType(layoutType);

            this._currentTabIndex=(int)layoutType;
            _currentSkinList = manager.SkinInfos;
            SkinsListBox.ItemsSource = _currentSkinList;
            SkinsListBox.UnselectAll();
            this.SetCurrentSelectedIndex(skinIndex, bSaveSkinData);         
        }

        public void SetCurrentSelectedIndex(int index, bool bSaveSkinData)
        {
            // -1 means no selection, so the flag is left as it is; the index is pushed in either
            // case.
            if(index!=-1)
                this.bSaveSkinData = bSaveSkinData;
            LatMapSkinIndex.Push(index);
            // Setting a different index raises SelectionChanged, and that handler is where
            // SkinChanged is raised.
            SkinsListBox.SelectedIndex = index;
        }

        private void Vertial1SkinBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SetCurrentSkinLayout(MapLayoutType.Vertical1, false);
        }

        private void Vertial2SkinBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SetCurrentSkinLayout(MapLayoutType.Vertical2, false);
        }

        private void MindSkinBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SetCurrentSkinLayout(MapLayoutType.Classical,false);
        }

        private void HorizentalSkinBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SetCurrentSkinLayout(MapLayoutType.Horizental,false);
        }

        /// <summary>
        /// Completion callback for a skin change: true rolls the selection back; otherwise
        /// SkinChanged is raised with the given mode.
        /// </summary>
        private void SkinChangeViewBack(bool bCancel,SkinChangeMode skinChange)
        {
            if(bCancel)
            {
                this.SkinChangeCancel();
                return;
            }
            if(this.SkinChanged!=null)
                this.SkinChanged(this,skinChange);
        }

        private void SkinChangeCancel()
        {
            // Drops the index just pushed and reselects the previous one; if the stack is then
            // empty, the list keeps its selection. For example, the stack [2, 5] becomes [2] and
            // skin 2 is selected again.
            LatMapSkinIndex.Pop();
            if (LatMapSkinIndex.Count > 0)
            {
                // _currentSelectedIndex is updated before SelectedIndex. When this is called from
                // the selection handler, the SelectionChanged it causes therefore sees no change
                // and raises nothing more.
                this._currentSelectedIndex = LatMapSkinIndex.Peek();
                this.CurrentMapSkinIndex = this._currentSelectedIndex;
                SkinsListBox.SelectedIndex = this._currentSelectedIndex;
            }
        }

        private void SkinsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A deselection (index -1) raises no SkinChanged but still resets the flag below.
            if (SkinsListBox.SelectedIndex >= 0)
            {
                // Picking the same index again is ignored unless the tab shows a different layout
                // from the map's. With the map on Vertical1 skin 3, choosing index 3 on the
                // Horizental tab still applies.
                if (SkinsListBox.SelectedIndex != _currentSelectedIndex || this._currentTabIndex != this.CurrentMapLayoutIndex)
                {
                    this._currentSelectedIndex = SkinsListBox.SelectedIndex;
                    this.CurrentMapSkinIndex = this._currentSelectedIndex;
                    this.CurrentMapLayoutIndex = this._currentTabIndex;
                    if (this.bSaveSkinData)
                    {
                        // Pushed so that SkinChangeCancel can restore the previous skin.
                        LatMapSkinIndex.Push(this.CurrentMapSkinIndex);
                        if (this.mindMap != null)
                        {
                            SkinInfo info = SkinManager.GetSkinInfo(this.mindMap.MapModel);
                            // Flow charts, and maps where no child carries custom skin info, are
                            // saved with all styles without asking.
                            if (this.mindMap.MapModel.ItemType == Business.Enum.MMItemType.FlowChart || !this.mindMap.ChildHasCustomSkinInfo(info))
                            {
                                if(this.SkinChanged!=null)
                                    this.SkinChanged(this,SkinChangeMode.SaveToAllWithAllStyle);
                            }
                            else
                            {
                                // Asks whether to keep the nodes' custom styles: OK saves with all
                                // styles, Func1 saves with the skin style only, and Cancel or
                                // Func2 rolls the selection back.
                                MindMessageResult result=MindMessageBox.ShowQuestion("更改主题风格", "您之前自定义设置过节点外观样式，更改主题风格后，是否保留自定义外观样式？", "保留", "清除自定义样式", "取消");
                                switch (result)
                                {
                                    case MindMessageResult.OK:
                                        if(this.SkinChanged!=null)
                                            this.SkinChanged(this,SkinChangeMode.SaveToAllWithAllStyle);
                                        break;
                                    case MindMessageResult.Func1:
                                        if(this.SkinChanged!=null)
                                            this.SkinChanged(this,SkinChangeMode.SaveToAllWithSkinStyle);
                                        break;
                                    case MindMessageResult.Cancel:
                                    case MindMessageResult.Func2:
                                        this.SkinChangeCancel();
                                        break;
                                    default:
                                        // Any other answer rolls back and returns before the flag
                                        // reset, so bSaveSkinData keeps its current value.
                                        this.SkinChangeCancel();
                                        return;
                                }
                            }
                        }
                        else
                        {
                            if(this.SkinChanged!=null)
                                this.SkinChanged(this,SkinChangeMode.SaveToAllWithAllStyle);

                        }
                    }
                    else
                    {
                        // The flag is false in this branch, so the mode raised is
                        // UpdateMapSkinOnly and nothing is pushed.
                        if (SkinChanged != null)
                            SkinChanged(this,bSaveSkinData?SkinChangeMode.SaveToAllWithSkinStyle: SkinChangeMode.UpdateMapSkinOnly);
                    }

                }
            }
            // Reset so that the next change, normally a user click, goes through the save path.
            this.bSaveSkinData = true;
        }
    }
}

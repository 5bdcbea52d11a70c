/*
 * Drives four toggle buttons that choose which right-side panel is shown: font, skin, search or
 * cloud. Each click flips that button's flag. Turning a flag on selects its panel, and turning the
 * active one off selects None. SetDisplayType records the type, raises DisplayTypeChanged and then
 * rewrites the flags so that at most one is set. configBtnState copies the flags onto the buttons,
 * so any caller of SetDisplayType must call configBtnState afterwards to update what the buttons
 * show.
 */
using System.Windows;
using System.Windows.Controls;
using MindNetForWPF.Enum;
using MindNetForWPF.Data;

using MindNetForWPF.View.Control;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// RightTabBar.xaml 的交互逻辑
    /// </summary>
    public partial class RightTabBar : Grid
    {
        public delegate void DisplayTypeChange(RightContentPageDisplayType type);
        /// <summary>
        /// Raised by every SetDisplayType call, including repeated calls with the same type.
        /// </summary>
        public event DisplayTypeChange DisplayTypeChanged;

        public RightContentPageDisplayType currentDisplayType;

        /// <summary>
        /// Shadow check states; configBtnState overwrites the buttons' own IsChecked values from
        /// these flags.
        /// </summary>
        private bool fontBtnChecked, skinBtnChecked, searchBtnChecked, cloudBtnChecked;

        public RightTabBar()
        {
            this.InitializeComponent();
            // The cloud button is shown only for the External app type, and the search button gets
            // rounded right corners only when the cloud button is hidden.
            if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
            {
                cloudBtn.Visibility = Visibility.Visible;
                searchBtn.CornerRadius = new CornerRadius(0);
            }
            else
            {
                cloudBtn.Visibility = Visibility.Collapsed;
                searchBtn.CornerRadius = new CornerRadius(0,3,3,0);
            }
            // Starts with the font panel open; no handler can be attached this early, so nobody
            // hears this first event.
            SetDisplayType(RightContentPageDisplayType.Font);
            configBtnState();
            
        }

        public void configBtnState()
        {
            this.fontBtn.IsChecked = this.fontBtnChecked;
            this.skinBtn.IsChecked = this.skinBtnChecked;
            this.searchBtn.IsChecked = this.searchBtnChecked;
            this.cloudBtn.IsChecked = this.cloudBtnChecked;
        }

        private void fontBtn_Click(object sender, RoutedEventArgs e)
        {
            // Flip, then choose. If another panel was open, this flag was false, so it becomes
            // true and its panel opens, which clears the other flag. Clicking the button of the
            // open panel turns its flag false and selects None, which clears every flag.
            this.fontBtnChecked = !this.fontBtnChecked;
            if (this.fontBtnChecked)
            {
                SetDisplayType(RightContentPageDisplayType.Font);
            }
            else{
                SetDisplayType(RightContentPageDisplayType.None);
            }
            // Pushes the flags to the buttons, which overrides whatever check state the click
            // itself left on them.
            configBtnState();
        }

        private void skinBtn_Click(object sender, RoutedEventArgs e)
        {
             this.skinBtnChecked = !this.skinBtnChecked;
             if (this.skinBtnChecked)
             {
                 SetDisplayType(RightContentPageDisplayType.Skin);
             }
             else
             {
                 SetDisplayType(RightContentPageDisplayType.None);
             }
            configBtnState();
        }

        private void searchBtn_Click(object sender, RoutedEventArgs e)
        {
             this.searchBtnChecked = !this.searchBtnChecked;
             if (this.searchBtnChecked)
             {
                 SetDisplayType(RightContentPageDisplayType.Search);
             }
             else
             {
                  SetDisplayType(RightContentPageDisplayType.None);
             }
            configBtnState();
        }

        private void cloudBtn_Click(object sender, RoutedEventArgs e)
        {
             this.cloudBtnChecked = !this.cloudBtnChecked;
             if (this.cloudBtnChecked)
             {
                 SetDisplayType(RightContentPageDisplayType.Cloud);
             }
             else
             {
                  SetDisplayType(RightContentPageDisplayType.None);
             }
            configBtnState();
        }

        public void SetDisplayType(RightContentPageDisplayType displayType)
        {
            // The event fires before the switch below updates the flags, so during the event the
            // flags still hold the previous selection.
            this.currentDisplayType = displayType;
            if (DisplayTypeChanged != null)
            {
                DisplayTypeChanged(this.currentDisplayType);
            }

            // Panel types leave exactly one flag set and None leaves none; any other value keeps
            // the flags unchanged.
            switch (displayType)
            {
                case RightContentPageDisplayType.None:
                    this.fontBtnChecked = false;
                    this.skinBtnChecked = false;
                    this.searchBtnChecked = false;
                    this.cloudBtnChecked = false;
                    break;
                case RightContentPageDisplayType.Font:
                    this.fontBtnChecked = true;
                    this.skinBtnChecked = false;
                    this.searchBtnChecked = false;
                    this.cloudBtnChecked = false;
                    break;
                case RightContentPageDisplayType.Skin:
                    this.fontBtnChecked = false;
                    this.skinBtnChecked = true;
                    this.searchBtnChecked = false;
                    this.cloudBtnChecked = false;
                    break;
                case RightContentPageDisplayType.Search:
                    this.fontBtnChecked = false;
                    this.skinBtnChecked = false;
                    this.searchBtnChecked = true;
                    this.cloudBtnChecked = false;
                    break;
                case RightContentPageDisplayType.Cloud:
                    this.fontBtnChecked = false;
                    this.skinBtnChecked = false;
                    this.searchBtnChecked = false;
                    this.cloudBtnChecked = true;
                    break;
                default:
                    break;
            }
        }

    }
}

/*
 * Hosts four right-side pages (font style, skin, search and cloud) and shows exactly one of them
 * according to DisplayType. A cover border and IsEnabled block the font and skin pages while
 * events are disabled. DisplyContentView re-applies the layout whenever the CLR DisplayType setter
 * runs or SetEventEnable changes the flag.
 */
#define USE_FILL_POP

using System;
using System.Windows;
using System.Windows.Controls;
using MindNetForWPF.Enum;
using Microsoft.Win32;
using MindNetCommon;
using WPFMindControls.Other.CustomizeControl;
using MindNetForWPF.Data;
using System.Windows.Threading;
using Infrastucture;

using Microsoft.Practices.Prism.Events;
using FormulaCommons;
using WPFMindControls.Other;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// RightContentView.xaml 的交互逻辑
    /// </summary>
    public partial class RightContentView : Grid
    {
        /// <summary>
        /// Registered without a property-changed callback, so the page layout refreshes only
        /// through the CLR setter.
        /// </summary>
        public static readonly DependencyProperty DisplayTypeProperty =
            DependencyProperty.Register("DisplayType", typeof(RightContentPageDisplayType), typeof(RightContentView));
        private bool eventEnable;

        public RightContentView()
        {
            InitializeComponent();

            // The setter already lays out the pages once, with eventEnable still at its default of
            // false.
            this.DisplayType = RightContentPageDisplayType.Font;

            eventEnable = false;

            this.DisplyContentView();

           
        }

        /// <summary>
        /// The layout is re-applied at once, so the cover appears or disappears without changing
        /// DisplayType.
        /// </summary>
        public void SetEventEnable(Boolean enable)
        {
            this.eventEnable = enable;
            this.DisplyContentView();
            
        }

        public Boolean EvenEnable()
        {
            return this.eventEnable;
        }

        
       
        /// <summary>
        /// These flags are computed from DisplayType and raise no change notification of their own.
        /// </summary>
        public Boolean ShouldDisplaySkinPage
        {
            get { return this.DisplayType == RightContentPageDisplayType.Skin; }
        }
        public Boolean ShouldDisplayFontPage
        {
            get { return this.DisplayType == RightContentPageDisplayType.Font; }
        }
        public Boolean ShouldDisplaySearchPage
        {
            get { return this.DisplayType == RightContentPageDisplayType.Search; }
        }
        public Boolean ShouldDisplayCloudPage
        {
            get { return this.DisplayType == RightContentPageDisplayType.Cloud; }
        }
        public RightContentPageDisplayType DisplayType
        {
            get { return (RightContentPageDisplayType)GetValue(DisplayTypeProperty); }
            set
            {
                SetValue(DisplayTypeProperty, value);
                DisplyContentView();

            }
        }
        public void ActiveSearchView()
        {
            // Switching first makes the search page visible, since an element with Hidden
            // visibility cannot take keyboard focus.
            DisplayType = RightContentPageDisplayType.Search;
            this.SearchContentPage.SearchBar.Focus();
        }

        void DisplyContentView()
        {
            // Each case sets the visibility of all four pages, and Hidden keeps their layout
            // space. The font and skin cases also set the page's IsEnabled and the cover from
            // eventEnable; search and cloud always hide the cover.
            switch (DisplayType)
            {
                case RightContentPageDisplayType.Font:
                    FontStylePage.Visibility = Visibility.Visible;
                    SkinPickPage.Visibility = Visibility.Hidden;
                    SearchContentPage.Visibility = Visibility.Hidden;
                    CloudSplitView.Visibility = Visibility.Hidden;
                    if (eventEnable)
                    {
                        FontStylePage.IsEnabled = true;
                        coverBorder.Visibility = Visibility.Hidden;
                    }else
                    {
                        FontStylePage.IsEnabled = false;
                        coverBorder.Visibility = Visibility.Visible;
                    }
                    break;
                case RightContentPageDisplayType.Skin:
                    FontStylePage.Visibility = Visibility.Hidden;
                    SkinPickPage.Visibility = Visibility.Visible;
                    SearchContentPage.Visibility = Visibility.Hidden;
                    CloudSplitView.Visibility = Visibility.Hidden;
                    if (eventEnable)
                    {
                        SkinPickPage.IsEnabled = true;
                        coverBorder.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        SkinPickPage.IsEnabled = false;
                        coverBorder.Visibility = Visibility.Visible;
                    }
                    break;
                case RightContentPageDisplayType.Search:
                    FontStylePage.Visibility = Visibility.Hidden;
                    SkinPickPage.Visibility = Visibility.Hidden;
                    SearchContentPage.Visibility = Visibility.Visible;
                    CloudSplitView.Visibility = Visibility.Hidden;
                    coverBorder.Visibility = Visibility.Hidden;
                    break;
                case RightContentPageDisplayType.Cloud:
                    FontStylePage.Visibility = Visibility.Hidden;
                    SkinPickPage.Visibility = Visibility.Hidden;
                    SearchContentPage.Visibility = Visibility.Hidden;
                    CloudSplitView.Visibility = Visibility.Visible;
                    coverBorder.Visibility = Visibility.Hidden;
                    break;
                // Any other value leaves the current visibilities unchanged.
                default:
                    break;
            }
        }


        


    }
}

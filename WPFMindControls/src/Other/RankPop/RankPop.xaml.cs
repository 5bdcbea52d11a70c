/*
 * A popup for choosing a rank of 1 to 3 or clearing it to 0. Only one instance is tracked at a
 * time. ShowInPosition closes any open popup, builds a fresh one and highlights the current rank.
 * It then offsets the point and opens the popup with StaysOpen false, so a click outside also
 * closes it. Whatever way it closes, the Closed event runs CloseHandle, which reports Rank through
 * RateChanged. Callers therefore receive the chosen value when the popup closes, not at the moment
 * of the click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WPFMindControls.Map;

namespace WPFMindControls.Other.RankPop
{

    public partial class RankPop : Popup
    {
        public delegate void RateChangedEventHandler(double rate);
        public event RateChangedEventHandler RateChanged;
        /// <summary>
        /// The popup most recently created by ShowInPosition; the static Close acts on it.
        /// </summary>
        private static RankPop sharedInstance = null;

        private MindMap Map = null;
        public double Rank
        {
            get;
            set;
        }

        public RankPop()
        {
            InitializeComponent();
            // Hooking Closed makes closing, not clicking, the moment the rank is delivered.
            this.Closed += RankPop_Closed;
        }

        private void Rate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void RankPop_Closed(object sender, EventArgs e)
        {
            CloseHandle();
        }

        /// <summary>
        /// 在指定位置弹出菜单
        /// </summary>
        /// <param name="map"></param>
        /// <param name="position"></param>
        /// <param name="rate"></param>
        /// <param name="rateChangedEventHandler"></param>
        public static void ShowInPosition(MindMap map, Point position, double rate, RateChangedEventHandler rateChangedEventHandler)
        {
            // Closing the old popup raises its Closed event, so its own handler receives its rank
            // before the instance is replaced.
            if (sharedInstance != null && sharedInstance.IsOpen)
            {
                RankPop.Close();
            }

            sharedInstance = new RankPop();
            sharedInstance.Rank = rate;

            // Must follow setting Rank, because the highlight is chosen from it.
            sharedInstance.ConfigRankBorderSelectState();
            
            // Moves the anchor up and to the left, e.g. (100, 200) becomes (83, 126).
            position = new Point(position.X - 17, position.Y - 74);

            sharedInstance.PlacementRectangle = new System.Windows.Rect(position, new System.Windows.Size());

            sharedInstance.Map = map;
            sharedInstance.IsOpen = true;
            // The handler is set on a fresh instance, so replacing with = discards nothing from a
            // previous popup.
            sharedInstance.RateChanged = rateChangedEventHandler;
            // Lets a click outside the popup close it, which in turn reports the current Rank.
            sharedInstance.StaysOpen = false;
        }

        /// <summary>
        /// 发送选择结果
        /// </summary>
        public void SendRate()
        {
            // With no handler attached, the rank is simply not reported.
            if (RateChanged != null)
            {
                RateChanged.Invoke(Rank);
            }
        }

        /// <summary>
        /// 关闭菜单
        /// </summary>
        /// <returns></returns>
        public static bool Close()
        {
            if (sharedInstance != null)
            {
                // Returns whether the popup was open, e.g. false when it had already closed, and
                // true only when this call closed it.
                bool isOpen = sharedInstance.IsOpen;
                sharedInstance.IsOpen = false;
                return isOpen;             
            }
            return false;              
        }

        public void CloseHandle()
        {
            SendRate();
            // Resets light dismiss after closing; ShowInPosition sets it back to false on the next
            // show.
            this.StaysOpen = true;
        }


        private void deleteBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void deleteBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            // A rank of 0 means no rank; closing then reports 0 to the handler.
            Rank = 0;
            Close();
            
        }

        private void ConfigRankBorderSelectState()
        {
            // Rank is a double, so only exactly 1, 2 or 3 match; values such as 0 or 2.5 leave
            // every border unchanged. The mapping is reversed: Rank 3 highlights Rank_bd_1 and
            // Rank 1 highlights Rank_bd_3.
            switch (Rank)
            {
                case 3:
                    Rank_bd_1.BorderBrush = Brushes.LightSkyBlue;
                    Rank_bd_1.BorderThickness = new Thickness(1);
                    Rank_bd_2.BorderThickness = new Thickness(0);
                    Rank_bd_3.BorderThickness = new Thickness(0);
                    break;
                case 2:
                    Rank_bd_2.BorderBrush = Brushes.LightSkyBlue;
                    Rank_bd_1.BorderThickness = new Thickness(0);
                    Rank_bd_2.BorderThickness = new Thickness(1);
                    Rank_bd_3.BorderThickness = new Thickness(0);
                    break;
                case 1:
                    Rank_bd_3.BorderBrush = Brushes.LightSkyBlue;
                    Rank_bd_1.BorderThickness = new Thickness(0);
                    Rank_bd_2.BorderThickness = new Thickness(0);
                    Rank_bd_3.BorderThickness = new Thickness(1);
                    break;
                default:
                    break;
            }
        }

        private void ConfigRankBorderHoverState(Border border, bool isHovered)
        {
            if (isHovered)
            {
                // A light grey fill marks the hovered option.
                border.Background = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
            }
            else
            {
                border.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// 配置点击效果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RankBtn_Click(object sender, RoutedEventArgs e)
        {
            // Buttons map to ranks in reverse order: RankBtn_1 sets 3 and RankBtn_3 sets 1. Any
            // other sender leaves Rank unchanged.
            if (sender == RankBtn_1)
            {
                Rank = 3;
            }
            else if (sender == RankBtn_2)
            {
                Rank = 2;
            }
            else if (sender == RankBtn_3)
            {
                Rank = 1;
            }

            ConfigRankBorderSelectState();
            // Closing raises Closed, whose handler then sends the new Rank.
            Close();

        }

        /// <summary>
        /// Shared by the three rank buttons and the delete button; each sender lights up its own
        /// border.
        /// </summary>
        private void RankBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender == RankBtn_1)
            {
                ConfigRankBorderHoverState(Rank_bd_1, true);
            }
            else if (sender == RankBtn_2)
            {
                ConfigRankBorderHoverState(Rank_bd_2, true);
            }
            else if (sender == RankBtn_3)
            {
                ConfigRankBorderHoverState(Rank_bd_3, true);
            }
            else if (sender == deleteBtn)
            {
                ConfigRankBorderHoverState(Delete_bd, true);
            }
        }

        private void RankBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            // Mirrors the MouseEnter handler, clearing the same border to transparent.
            if (sender == RankBtn_1)
            {
                ConfigRankBorderHoverState(Rank_bd_1, false);
            }
            else if (sender == RankBtn_2)
            {
                ConfigRankBorderHoverState(Rank_bd_2, false);
            }
            else if (sender == RankBtn_3)
            {
                ConfigRankBorderHoverState(Rank_bd_3, false);
            }
            else if (sender == deleteBtn)
            {
                ConfigRankBorderHoverState(Delete_bd, false);
            }

        }
    }
}

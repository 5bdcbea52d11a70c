/*
 * A popup offering four shape buttons; each click raises BtnClickEvent with the matching border
 * type. ShowInPosition and Close act on the static SharedInstance rather than on the object they
 * are called on, so callers work through SharedInstance. Opening stores the caller's handler,
 * places the popup at a point on the map and shows it.
 */
using Business.Enum;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WPFMindControls.Map;

namespace WPFMindControls.Other.FlowChartPopup
{
    /// <summary>
    /// FlowChartPopup.xaml 的交互逻辑
    /// </summary>
    public partial class FlowChartPopup : Popup
    {
        public delegate void BtnClickHandler(MMBorderType border);

        public FlowChartPopup()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A fixed footprint that swaps with orientation, e.g. 102 wide by 27 tall when horizontal
        /// and 27 by 102 when vertical.
        /// </summary>
        public Size Size => Orient == Orientation.Horizontal ? new Size(102, 27) : new Size(27, 102);

        public Orientation Orient => flowChartPopup.Orientation;

        public void ShowInPosition(MindMap map, Point position, BtnClickHandler eventHandler)
        {
            // Assigning rather than adding replaces any earlier handler, so only the latest caller
            // hears the button clicks.
            BtnClickEvent = eventHandler;
            SharedInstance.PlacementTarget = map;
            // A zero-size rectangle at the given point anchors the popup relative to the map
            // target.
            SharedInstance.PlacementRectangle = new Rect(position, new Size());
            SharedInstance.IsOpen = true;
        }


        public void Close()
        {
            SharedInstance.IsOpen = false;
        }

        public void SetPopOrient(Orientation orient)
        {
            flowChartPopup.Orientation = orient;
        }

        public event BtnClickHandler BtnClickEvent;

        private void BtnCapsule_Click(object sender, RoutedEventArgs e)
        {
            BtnClickEvent?.Invoke(MMBorderType.Rounded);

        }

        private void BtnRect_Click(object sender, RoutedEventArgs e)
        {
            BtnClickEvent?.Invoke(MMBorderType.Default);
        }

        private void BtnDiamond_Click(object sender, RoutedEventArgs e)
        {
            BtnClickEvent?.Invoke(MMBorderType.Diamend);
        }

        private void BtnDoc_Click(object sender, RoutedEventArgs e)
        {
            BtnClickEvent?.Invoke(MMBorderType.Document);
        }
        /// <summary>
        /// Created when the type is initialised. It is the instance that ShowInPosition and Close
        /// open and close, whichever instance they are called on.
        /// </summary>
        public static FlowChartPopup SharedInstance = new FlowChartPopup();
    }
}

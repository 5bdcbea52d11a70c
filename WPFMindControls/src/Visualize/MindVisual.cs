/*
 * A DrawingVisual subclass that adds no members or drawing of its own.
 */
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Node;

namespace WPFMindControls.Visualize
{
    public class MindVisual : DrawingVisual
    {
        public MindVisual() { }
    }
}

/*
 * Holds a connection point on a node as plain X and Y plus the node side it belongs to. It
 * converts to a WPF Point and gives the outward unit direction of that side.
 */
using Business.Enum;
using System.Windows;
namespace WPFMindControls.Line
{
    public struct ConnectPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public PointInNodeType Type { get; set; }
        public ConnectPoint(double x, double y, PointInNodeType type)
        {
            X = x;
            Y = y;
            Type = type;
        }
        public Point ToPoint() {
            Point point = new Point(X,Y);
            return point;
        }

        public Vector GetDirectionVector() {
            // Top gives (0,-1), because WPF's y axis points down. Bottom gives (0,1) and left
            // gives (-1,0). Right, eNone and any other value give (1,0).
            Vector vector = new Vector(1,0);
            switch (this.Type)
            {
                case PointInNodeType.eTop:
                    vector = new Vector(0,-1);
                    break;
                case PointInNodeType.eBottom:
                    vector = new Vector(0,1);
                    break;
                case PointInNodeType.eLeft:
                    vector = new Vector(-1,0);
                    break;
                case PointInNodeType.eRight:
                    vector = new Vector(1,0);
                    break;
                case PointInNodeType.eNone:
                default:
                    break;
            }
            return vector;
        }
    }
}

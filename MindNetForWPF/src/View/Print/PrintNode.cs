/*
 * Print choice between MapNode and SingleNode, with explicit values 0 and 1.
 */
namespace MindNetForWPF.View.Print
{
    public enum PrintNode
    {
        MapNode = 0,
        SingleNode = 1
    }
}

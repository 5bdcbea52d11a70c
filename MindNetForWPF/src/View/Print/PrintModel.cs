/*
 * Print output as Text or MindMap, with explicit values 0 and 1.
 */
namespace MindNetForWPF.View.Print
{
    public enum PrintModel
    {
        Text = 0,
        MindMap = 1
    }
}

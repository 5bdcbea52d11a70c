/*
 * Dialog results; Cancel is 0, and OK, Func1 and Func2 follow as 1 to 3.
 */
namespace MindNetForWPF.View.TipWindow
{
    public enum MindMessageResult
    {
        Cancel = 0,
        OK,
        Func1,
        Func2,
    }
}

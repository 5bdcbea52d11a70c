/*
 * Result codes for conflict handling, with explicit values zero to two.
 */
using Business.BusinessModel;
using Business.ICloud;
namespace MindNetForWPF.Data.Conflict
{
    public enum ConflictHandleResult
    {
        Success = 0,
        Cancel = 1, 
        Fail = 2,
    }
}

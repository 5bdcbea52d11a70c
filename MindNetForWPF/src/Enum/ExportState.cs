/*
 * Export states: None, then Exporting, ending in Done or Error.
 */
using System;

namespace MindNetForWPF.Enum
{
    public enum ExportState
    {
        None,
        Exporting,
        Done,
        Error
    }
}

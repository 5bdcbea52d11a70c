/*
 * Load states; Loading is zero and comes first, then Done or Error.
 */
using System;

namespace MindNetForWPF.Enum
{
    public enum LoadState
    {
        Loading,
        Done,
        Error
    }
}

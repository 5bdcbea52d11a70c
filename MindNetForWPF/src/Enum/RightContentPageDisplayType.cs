/*
 * Which panel the right content page shows, or None.
 */
using System;

namespace MindNetForWPF.Enum
{
    public enum RightContentPageDisplayType
    {
        None,
        Font,
        Skin,
        Search,
        Cloud
    }
}

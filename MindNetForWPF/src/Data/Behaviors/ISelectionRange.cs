/*
 * Highlight request for HighlightTextBlockBehavior: character bounds, skin flag, and optional
 * highlight and normal colours; cloneable.
 */
using System;
using System.Windows.Media;

namespace MindNetForWPF.Data.Behaviors
{
    /// <summary>
    /// 高亮范围
    /// </summary>
    public interface ISelectionRange : ICloneable
    {
        int Start { get; }

        int End { get; }

        bool DarkSkin { get; }

        Color SelectionBackground { get; }

        Color NormalBackground { get; }
    }
}

/*
 * Adds an extension that lists every descendant in a WPF logical tree depth first, yielding each
 * child before that child's own descendants.
 */
using System.Collections.Generic;
using System.Windows;

namespace MindNetForWPF
{
    public static class DependencyObjectExtension
    {
        /// <summary>
        /// Lazily recursive; non-DependencyObject children are skipped, and the start object itself
        /// is never yielded.
        /// </summary>
        public static IEnumerable<DependencyObject> AllLogicalChildren(this DependencyObject o)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(o))
            {
                if (child is DependencyObject)
                {
                    yield return ((DependencyObject)child);
                    if (child is DependencyObject)
                    {
                        foreach (DependencyObject subChild in ((DependencyObject)child).AllLogicalChildren())
                        {
                            yield return subChild;
                        }
                    }
                }
            }
        }
    }
}

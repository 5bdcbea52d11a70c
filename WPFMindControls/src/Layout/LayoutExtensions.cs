/*
 * Provides a key-based Distinct that yields each item whose key has not been seen, in source
 * order.
 */
using System;
using System.Collections.Generic;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 布局计算用的集合扩展
    /// </summary>
    public static class LayoutExtensions
    {
        /// <summary>
        /// 按 keySelector 去重，保留每个键第一次出现的元素
        /// </summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            HashSet<TKey> keys = new HashSet<TKey>();
            foreach (T item in source)
            {
                // HashSet.Add returns false for a repeated key, so [a, b, a] by key yields the
                // first two; the method is lazy, so keySelector runs only during enumeration.
                if (keys.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }
    }
}

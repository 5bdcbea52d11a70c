/*
 * Clears, reads and applies formatting over ranges of the editor's text. Each kind of formatting
 * (underline and strike-through marks, font attributes, foreground colour, background colour) is
 * kept as a list of entries, and each entry carries a Range. Clearing first resets every embedded
 * table whose Location falls inside the range. It then splits the entries that cross the range's
 * start or end, so only the part inside changes, and writes the result back into the same list
 * instance. Reading sums how much of the range the entries cover and collects their distinct
 * values. Updating applies a change to the covered tables and then to the editor's own lists.
 */
using FormulaCommons;
using FormulaTextEditor.Drawer;
using FormulaTextEditor.Drawer.TextLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Business.Enum;
using Infrastucture;

namespace FormulaTextEditor.Visuals
{
    /// <summary>
    /// 可视化文本 编辑器控件
    /// </summary>
    public partial class VisualTextEditor : EditorInnerVisual
    {
        #region 自定义下划线
        /// <summary>
        /// 清除选中范围内的下划线
        /// </summary>
        /// <param name="range">选中的范围</param>
        /// <param name="marklineType">下划线类型</param>
        private void clearUnderlineOrStrikeThroughInfos(Range range, MarklineType marklineType)
        {
            // An empty or negative-length range clears nothing, so neither the tables nor the mark
            // entries are touched.
            if (range.Length <= 0)
                return;

            // Everything below runs inside one try, so a failure in the table step or in the
            // splitting steps is logged and not passed to the caller.
            try
            {
                //清除表格内的下划线，删除线信息
                clearTablesMarklineInfoWithSelectedRange(range, marklineType);

                //非表格内的下划线，删除线信息
                if (MarkLineInfos == null || MarkLineInfos.Count == 0 || marklineType == MarklineType.Number)
                    return;

                // Reaching here means the type is UnderLine or StrikeThrough, since a Number
                // request only clears tables in this method. The list is sorted by start so each
                // FirstOrDefault below finds the earliest match, and it holds the same entry
                // objects as MarkLineInfos, so changing an entry's Range here changes the stored
                // entry too.
                List<MarkLineInfo> markLineInfos = MarkLineInfos.OrderBy(info => info.Range.Start).ToList();

                // Pieces split off below are kept apart until near the end, so the later pass over
                // entries lying wholly inside the range does not process them a second time.
                List<MarkLineInfo> newTextMarkLineInfos = new List<MarkLineInfo>();  //仅包含新分割的下划线，删除线信息
                // Finds the earliest entry that reaches past the range start. Example: entries A
                // (start 0, end 6) and B (start 6, end 12), clearing underline over start 4 end 9.
                // A is picked, a clone covering 4 to min(6, 9) = 6 loses its underline, and A
                // itself is cut back to 0 to 4.
                MarkLineInfo nearestFirstMarkLineInfo = markLineInfos.FirstOrDefault(info => info.Range.End > range.Start);
                if (nearestFirstMarkLineInfo != null)
                {
                    var firstMarkLineRange = nearestFirstMarkLineInfo.Range;       //待操作的第一个markLineInfo的range
                    var newDividedMarkLineInfo = nearestFirstMarkLineInfo.Clone() as MarkLineInfo;       //复制得到的新的mlw
                    var endLocation = Math.Min(firstMarkLineRange.End, range.End);
                    var newDividedRange = Range.NewRange(range.Start, endLocation);
                    newDividedMarkLineInfo.Range = newDividedRange;

                    switch (marklineType)          //markLine是要将markline对应的标记属性去掉
                    {
                        case MarklineType.UnderLine:
                            newDividedMarkLineInfo.UnderLineExist = false;
                            break;
                        case MarklineType.StrikeThrough:
                            newDividedMarkLineInfo.StrikeThroughExist = false;
                            break;
                    }
                    // A piece that IsValid rejects once its flag is removed is dropped instead of
                    // stored.
                    if (newDividedMarkLineInfo.IsValid())
                    {
                        newTextMarkLineInfos.Add(newDividedMarkLineInfo);
                    }
                    // The original entry keeps only its part before the range start. This runs
                    // before the next search, so the trimmed entry now ends at range.Start and
                    // cannot match the searches for entries that reach range.End.
                    var markLineRemained = Range.NewRange(firstMarkLineRange.Start, range.Start);
                    nearestFirstMarkLineInfo.Range = markLineRemained;
                }

                // Finds the entry that reaches at least to the range end. Continuing the example,
                // B (6 to 12) matches: a clone covering max(6, 4) = 6 to 9 loses its underline,
                // and B keeps 9 to 12.
                MarkLineInfo nearestSecondMarkLineInfo = markLineInfos.FirstOrDefault(info => info.Range.Start < range.End && info.Range.End >= range.End);
                if (nearestSecondMarkLineInfo != null)
                {
                    var secondMarkLineRange = nearestSecondMarkLineInfo.Range;
                    var newDividedMarkLineInfo = nearestSecondMarkLineInfo.Clone() as MarkLineInfo;
                    var newDividedRange = Range.NewRange(Math.Max(secondMarkLineRange.Start, range.Start), range.End);
                    newDividedMarkLineInfo.Range = newDividedRange;
                    switch (marklineType)
                    {
                        case MarklineType.UnderLine:
                            newDividedMarkLineInfo.UnderLineExist = false;
                            break;
                        case MarklineType.StrikeThrough:
                            newDividedMarkLineInfo.StrikeThroughExist = false;
                            break;
                    }
                    if (newDividedMarkLineInfo.IsValid())
                    {
                        newTextMarkLineInfos.Add(newDividedMarkLineInfo);
                    }
                    // Here new Range takes a start and a length, so this is the piece from
                    // range.End to the entry's old end: start 9, length 12 - 9 = 3 in the example.
                    var newMarkLineRange = new Range(range.End, secondMarkLineRange.End - range.End);
                    nearestSecondMarkLineInfo.Range = newMarkLineRange;
                }

                // Finds an entry that still encloses the whole range after the two trims above. It
                // is replaced by three clones: the parts before and after keep the original flags
                // and are added without an IsValid check, and the inner part has the flag cleared.
                MarkLineInfo middleMarkLineInfo = markLineInfos.FirstOrDefault(info => info.Range.Start <= range.Start && info.Range.End >= range.End);
                if (middleMarkLineInfo != null)
                {
                    var middleMarkLogInfoRange = middleMarkLineInfo.Range;
                    MarkLineInfo newDividedMarkLineInfoBefore = middleMarkLineInfo.Clone() as MarkLineInfo;
                    var rangeBefore = Range.NewRange(middleMarkLogInfoRange.Start, range.Start);
                    newDividedMarkLineInfoBefore.Range = rangeBefore;
                    newTextMarkLineInfos.Add(newDividedMarkLineInfoBefore);

                    MarkLineInfo newDividedMarkLineInfoAfter = middleMarkLineInfo.Clone() as MarkLineInfo;
                    var rangeAfter = Range.NewRange(range.End, middleMarkLogInfoRange.End);
                    newDividedMarkLineInfoAfter.Range = rangeAfter;
                    newTextMarkLineInfos.Add(newDividedMarkLineInfoAfter);

                    MarkLineInfo newDividedMarkLineInfoMiddle = middleMarkLineInfo.Clone() as MarkLineInfo;
                    var newDividedRange = Range.NewRange(range.Start, range.End);
                    newDividedMarkLineInfoMiddle.Range = newDividedRange;

                    switch (marklineType)
                    {
                        case MarklineType.UnderLine:
                            newDividedMarkLineInfoMiddle.UnderLineExist = false;
                            break;
                        case MarklineType.StrikeThrough:
                            newDividedMarkLineInfoMiddle.StrikeThroughExist = false;
                            break;
                    }
                    if (newDividedMarkLineInfoMiddle.IsValid())
                    {
                        newTextMarkLineInfos.Add(newDividedMarkLineInfoMiddle);
                    }
                    // Only the working list loses the enclosing entry; its clones take its place
                    // when newTextMarkLineInfos is added.
                    markLineInfos.Remove(middleMarkLineInfo);
                }

                // Entries lying wholly inside the range lose the flag in place, and any entry that
                // IsValid rejects afterwards is removed. Looping over the FindAll copy lets
                // entries be removed from markLineInfos during the loop.
                List<MarkLineInfo> overLappedattributeInfos = markLineInfos.FindAll(info => range.ContainRange(info.Range));
                foreach (var mlw in overLappedattributeInfos)
                {
                    switch (marklineType)
                    {
                        case MarklineType.UnderLine:
                            mlw.UnderLineExist = false;
                            break;
                        case MarklineType.StrikeThrough:
                            mlw.StrikeThroughExist = false;
                            break;
                    }
                    if (!mlw.IsValid())
                    {
                        markLineInfos.Remove(mlw);
                    }
                }

                // Split pieces join the surviving entries only now, after the pass over contained
                // entries.
                markLineInfos.AddRange(newTextMarkLineInfos);

                // The combined list goes through valiateCheckAndMergeMarkLineInfo before the final
                // sort.
                valiateCheckAndMergeMarkLineInfo(markLineInfos);

                // Re-sorted by start because the split pieces were appended at the end.
                markLineInfos = markLineInfos.OrderBy(info => info.Range.Start).ToList();

                // Refilling the existing list instead of assigning a new one keeps every holder of
                // the MarkLineInfos reference in step.
                MarkLineInfos.Clear();
                MarkLineInfos.AddRange(markLineInfos);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. Ranges and flags already edited by
                // earlier steps stay edited, because the working list shares its objects with
                // MarkLineInfos.
                Logger.LogException("清除指定范围内自定义下划线，删除线信息时出错！", e);
                return;
            }
        }

        /// <summary>
        /// 清除表格内指定范围内的下划线，删除线信息
        /// </summary>
        /// <param name="range"></param>
        /// <param name="marklineType"></param>
        private void clearTablesMarklineInfoWithSelectedRange(Range range, MarklineType marklineType)
        {
            // Tables are handled as whole units. A table whose Location lies inside the range has
            // the matching mark cleared in every cell; a table whose Location lies outside is not
            // touched.
            switch (marklineType)
            {
                // Number acts as the all-marks case and clears every kind of cell mark information
                // at once.
                case MarklineType.Number:
                    foreach (var t in Tables)
                    {
                        if (range.ContainLocation(t.Location))
                        {
                            t.Table.ClearAllCellMarkLineInfo();
                        }
                    }
                    break;
                case MarklineType.UnderLine:
                    foreach (var t in Tables)
                    {
                        if (range.ContainLocation(t.Location))
                        {
                            t.Table.ClearAllCellUnderline();
                        }
                    }
                    break;
                case MarklineType.StrikeThrough:
                    foreach (var t in Tables)
                    {
                        if (range.ContainLocation(t.Location))
                        {
                            t.Table.ClearAllCellStrikeline();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 清除选中range范围内的下划线，删除线信息
        /// </summary>
        /// <param name="range">选中的范围</param>
        public void clearMarklineInfoWithSelectedRange(Range range)
        {
            // Removes every kind of mark over the range, while the underline and strike-through
            // paths only switch one flag off.
            if (range.Length <= 0)
                return;

            try
            {
                //清除表格内的下划线，删除线信息
                clearTablesMarklineInfoWithSelectedRange(range, MarklineType.Number);


                if (MarkLineInfos == null || MarkLineInfos.Count == 0)
                    return;

                // The entries are copied into a base-typed list so the shared splitting routine
                // can work on them. That routine rewrites the copy in place, and the result is
                // then written into MarkLineInfos.
                var baseAttributeInfos = MarkLineInfos.Cast<BaseAttributeInfo>().ToList();
                clearAttributeInfoWithSelectedRange(baseAttributeInfos, range);

                // The cast back expects every item, including clones made by the splitter, to be a
                // MarkLineInfo.
                var markLineInfos = baseAttributeInfos.Cast<MarkLineInfo>().ToList();
                MarkLineInfos.Clear();
                MarkLineInfos.AddRange(markLineInfos);
            }
            catch (Exception e)
            {
                Logger.LogException("清除指定范围内自定义下划线，删除线信息时出错！", e);
                return;
            }
        }

        /// <summary>
        /// 清除下横线和删除线
        /// </summary>
        /// <param name="range"></param>
        /// <param name="marklineType"></param>
        private void clearMarklineInfoWithSelectedRange(Range range, MarklineType marklineType)
        {
            try
            {
                // Number means remove all marks, so it goes to the public overload; the
                // single-mark types go through the flag-clearing path.
                if (marklineType == MarklineType.Number)
                {
                    clearMarklineInfoWithSelectedRange(range);
                }
                else
                {
                    clearUnderlineOrStrikeThroughInfos(range, marklineType);
                }

            }
            catch (Exception e)
            {
                Logger.LogException("清除指定范围内自定义下划线，删除线信息时出错！", e);
                return;
            }
        }

        /// <summary>
        /// 清除下划线，删除线信息
        /// </summary>
        /// <param name="attributeInfos"></param>
        /// <param name="range"></param>
        private void clearAttributeInfoWithSelectedRange(List<BaseAttributeInfo> attributeInfos, Range range)
        {
            // Returns at once for a null or empty list, a negative start or a zero length. The
            // caller's list is the output, so on these returns it stays as it was passed.
            if (attributeInfos == null || attributeInfos.Count == 0 || range.Start < 0 || range.Length == 0)
                return;
            // Unlike the mark version, the parts inside the range are dropped outright, so the
            // steps below only keep the parts that lie outside.
            List<BaseAttributeInfo> sortedAttributeInfos = attributeInfos.OrderBy(info => info.Range.Start).ToList();

            #region 使用自定义range,对attributeInfos如下处理：
            // Trims the earliest entry that reaches past range.Start so that it ends at
            // range.Start. Example: A (0 to 5), B (5 to 10), range 3 to 7: A becomes 0 to 3.
            BaseAttributeInfo nearestFirstAttributeInfo = sortedAttributeInfos.FirstOrDefault(info => info.Range.End > range.Start);
            if (nearestFirstAttributeInfo != null)
            {
                Range newRange = Range.NewRange(nearestFirstAttributeInfo.Range.Start, range.Start);
                nearestFirstAttributeInfo.Range = newRange;
            }

            // B starts before 7 and reaches past it, so it becomes new Range(7, 10 - 7), the part
            // from 7 to 10. A, already trimmed to end at 3, cannot match here.
            BaseAttributeInfo nearestSecondAttributeInfo = sortedAttributeInfos.FirstOrDefault(info => info.Range.Start < range.End && info.Range.End >= range.End);
            if (nearestSecondAttributeInfo != null)
            {
                Range newRange = new Range(range.End, nearestSecondAttributeInfo.Range.End - range.End);
                nearestSecondAttributeInfo.Range = newRange;
            }

            // An entry that still encloses the whole range after both trims is replaced by two
            // clones, one ending at range.Start and one starting at range.End. The clones are
            // appended after the sorted entries, so the returned list may no longer be ordered by
            // start.
            BaseAttributeInfo middleAttributeInfo = sortedAttributeInfos.FirstOrDefault(info => info.Range.Start <= range.Start && info.Range.End >= range.End);
            if (middleAttributeInfo != null)
            {
                BaseAttributeInfo newAttributeInfoBefore = middleAttributeInfo.Clone();
                Range rangeBefore = Range.NewRange(middleAttributeInfo.Range.Start, range.Start);
                newAttributeInfoBefore.Range = rangeBefore;
                sortedAttributeInfos.Add(newAttributeInfoBefore);

                BaseAttributeInfo newAttributeInfoAfter = middleAttributeInfo.Clone();
                Range rangeAfter = Range.NewRange(range.End, middleAttributeInfo.Range.End);
                newAttributeInfoAfter.Range = rangeAfter;
                sortedAttributeInfos.Add(newAttributeInfoAfter);

                sortedAttributeInfos.Remove(middleAttributeInfo);
            }

            // Every entry lying wholly inside the range is removed, so its formatting goes away
            // for that span.
            List<BaseAttributeInfo> overLappedattributeInfos = sortedAttributeInfos.FindAll(info => range.ContainRange(info.Range));
            foreach (BaseAttributeInfo attributeInfo in overLappedattributeInfos)
            {
                sortedAttributeInfos.Remove(attributeInfo);
            }
            #endregion

            // The caller's list is cleared and refilled in place; this is how the result reaches
            // the public callers, which then cast it back to their own entry type.
            attributeInfos.Clear();
            attributeInfos.AddRange(sortedAttributeInfos);
        }

        #endregion

        #region 文字属性
        /// <summary>
        /// 清除选中range范围内的字体，字号，字体样式
        /// </summary>
        /// <param name="range">选中的范围</param>
        public void clearTextAttributeInfoWithSelectedRange(Range range)
        {
            // Only a zero length returns early here. Tables in the range are reset before the null
            // check, so they are cleared even when the editor has no text attribute entries.
            if (range.Length == 0)
                return;

            try
            {
                foreach (var t in Tables)
                {
                    if (range.ContainLocation(t.Location))
                    {
                        t.Table.ClearAllCellTextAttribute();
                    }
                }


                if (TextAttributeInfos == null || TextAttributeInfos.Count == 0)
                    return;

                // Font, size and style entries inside the range are cut out by the shared
                // splitter, and the parts outside it are kept.
                var baseAttributeInfos = TextAttributeInfos.Cast<BaseAttributeInfo>().ToList();
                clearAttributeInfoWithSelectedRange(baseAttributeInfos, range);

                var textAttributes = baseAttributeInfos.Cast<TextAttributeInfo>().ToList();
                TextAttributeInfos.Clear();
                TextAttributeInfos.AddRange(textAttributes);
            }
            catch (Exception e)
            {
                Logger.LogException("清除指定范围内自定义字体，字号，字体样式信息时出错！", e);
                return;
            }
        }

        /// <summary>
        /// 清除选中区域的自定义背景色信息
        /// </summary>
        /// <param name="range"></param>
        public void clearBgColorInfoWithSeletedRange(Range range)
        {
            // Same pattern as the font clear: covered tables lose their cell background colour
            // first, then background entries inside the range are cut out and the list is refilled
            // in place.
            if (range.Length == 0)
                return;

            try
            {
                foreach (var t in Tables)
                {
                    if (range.ContainLocation(t.Location))
                    {
                        t.Table.ClearAllCellTextBackColor();
                    }
                }

                if (BgColorInfos == null || BgColorInfos.Count == 0)
                    return;

                var baseAttributeInfos = BgColorInfos.Cast<BaseAttributeInfo>().ToList();
                clearAttributeInfoWithSelectedRange(baseAttributeInfos, range);

                var bgColorInfos = baseAttributeInfos.Cast<BgColorInfo>().ToList();
                BgColorInfos.Clear();
                BgColorInfos.AddRange(bgColorInfos);
            }
            catch (Exception e)
            {
                Logger.LogException("清除指定范围内自定义背景色信息时出错！", e);
                return;
            }
        }

        /// <summary>
        /// 清除选中区域的自定义前景色信息
        /// </summary>
        /// <param name="range"></param>
        public void clearFgColorInfoWithSeletedRange(Range range)
        {
            // Same pattern for foreground colour, using ClearAllCellForeground on each table whose
            // Location lies in the range.
            if (range.Length == 0)
                return;

            try
            {
                foreach (var t in Tables)
                {
                    if (range.ContainLocation(t.Location))
                    {
                        t.Table.ClearAllCellForeground();
                    }
                }

                if (FgColorInfos == null || FgColorInfos.Count == 0)
                    return;

                var baseAttributeInfos = FgColorInfos.Cast<BaseAttributeInfo>().ToList();
                clearAttributeInfoWithSelectedRange(baseAttributeInfos, range);

                var fgColorInfos = baseAttributeInfos.Cast<FgColorInfo>().ToList();
                FgColorInfos.Clear();
                FgColorInfos.AddRange(fgColorInfos);
            }
            catch (Exception e)
            {
                Logger.LogException("清除指定范围内自定义前景色信息时出错！", e);
                return;
            }
        }

        /// <summary>
        /// Clears foreground colour over the whole text by running the ranged clear inside
        /// RunAndRegisterUndoAction. With empty text the range has length 0, so the clear returns
        /// at once.
        /// </summary>
        public void clearAllFgColorInfos()
        {
            this.RunAndRegisterUndoAction(delegate
            {
                // The range is computed inside the delegate, from the text length at the moment it
                // runs.
                Range range = new Range(0, m_originalText.Length);
                clearFgColorInfoWithSeletedRange(range);
            });
        }

        /// <summary>
        /// 获取选择区间内的文字属性
        /// </summary>
        /// <returns></returns>
        public CustomAttribute GetCustomAttributeInSelectedRange(bool ignoreSelectRange = false)
        {
            // Fields that the checks below leave unset keep whatever new CustomAttribute() gives
            // them; this is what the caller receives when values differ across the range.
            CustomAttribute customAttribute = new CustomAttribute();
            var range = _SelectedRange;
            if (ignoreSelectRange)
            {
                // With ignoreSelectRange the whole text is measured, and the three Get...Infos
                // calls below receive the same flag.
                range = new Range(0, m_originalText.Length);
            }

            try
            {
                #region 字体属性

                List<TextAttributeInfo> textAttributeInfos = GetSelectionTextAttributeInfos(ignoreSelectRange);
                List<FgColorInfo> fgColorInfos = GetSelectionFgColorInfos(ignoreSelectRange);
                List<BgColorInfo> bgColorInfos = GetSelectionBgColorInfos(ignoreSelectRange);

                // Fallback values from the editor's own font and foreground, used where no entry
                // covers the range.
                string fontName = _textDrawer.FontName;
                double fontSize = this.FontSize;
                int fontStyle = _textDrawer.FontStyleIndex;
                string fontWeight = _textDrawer.Typeface.Weight.ToString();
                string style = _textDrawer.Typeface.Style.ToString();
                bool isFontBold = false;
                bool isFontItalic = false;
                string foreground = this.Foreground.ToString();
                // Bold and italic are read from the WPF names of the typeface's weight and style.
                // So a weight named SemiBold or ExtraBold also counts as bold, and Oblique counts
                // as italic.
                if (fontWeight.ToLower().Contains("bold"))
                {
                    isFontBold = true;
                }
                if (style.ToLower().Contains("italic") || style.ToLower().Contains("oblique"))
                {
                    isFontItalic = true;
                }

                List<string> fontNames = new List<string>();
                List<double> fontSizes = new List<double>();
                List<bool> fontBold = new List<bool>();
                List<bool> fontItalic = new List<bool>();
                List<string> foregroundColors = new List<string>();
                List<string> backgroundColors = new List<string>();
                int textAttributeLength = 0;
                // For each entry, its overlap with the range is added to a running length, and
                // each distinct font name, size, bold flag and italic flag is recorded once.
                foreach (TextAttributeInfo textAttributeInfo in textAttributeInfos)
                {
                    if (textAttributeInfo != null)
                    {
                        var textAttributeRange = textAttributeInfo.Range;
                        // IntersectRangeWithRange's Length is the amount this entry adds to the
                        // coverage total.
                        var intersectRange = range.IntersectRangeWithRange(textAttributeRange);
                        textAttributeLength += intersectRange.Length;
                        if (!fontNames.Contains(textAttributeInfo.FName))
                        {
                            fontNames.Add(textAttributeInfo.FName);
                        }
                        if (!fontSizes.Contains(textAttributeInfo.FSize))
                        {
                            fontSizes.Add(textAttributeInfo.FSize);
                        }
                        bool bold = false;
                        // Blod and BlodItalic both count as bold; Italic and BlodItalic both count
                        // as italic.
                        if (textAttributeInfo.FStyle == CustomFontStyle.Blod || textAttributeInfo.FStyle == CustomFontStyle.BlodItalic)
                        {
                            bold = true;
                        }
                        if (!fontBold.Contains(bold))
                        {
                            fontBold.Add(bold);
                        }
                        bool italic = false;
                        if (textAttributeInfo.FStyle == CustomFontStyle.Italic || textAttributeInfo.FStyle == CustomFontStyle.BlodItalic)
                        {
                            italic = true;
                        }
                        if (!fontItalic.Contains(italic))
                        {
                            fontItalic.Add(italic);
                        }
                    }

                }

                // Foreground and background entries get the same overlap sum and distinct-value
                // collection.
                int fgColorInfosLength = 0;
                foreach (var fgColorInfo in fgColorInfos)
                {
                    if (fgColorInfo != null)
                    {
                        var fgColorRange = fgColorInfo.Range;
                        var intersectRange = range.IntersectRangeWithRange(fgColorRange);
                        fgColorInfosLength += intersectRange.Length;
                        if (!foregroundColors.Contains(fgColorInfo.FColor))
                        {
                            foregroundColors.Add(fgColorInfo.FColor);
                        }
                    }
                }

                int bgColorInfosLength = 0;
                foreach (var bgColorInfo in bgColorInfos)
                {
                    if (bgColorInfo != null)
                    {
                        var bgColorRange = bgColorInfo.Range;
                        var intersectRange = range.IntersectRangeWithRange(bgColorRange);
                        bgColorInfosLength += intersectRange.Length;
                        if (!backgroundColors.Contains(bgColorInfo.BColor))
                        {
                            backgroundColors.Add(bgColorInfo.BColor);
                        }
                    }
                }

                // A value is reported only when the entries together cover exactly the range's
                // length. Example: in a 10-character selection where one font entry covers 6, the
                // sum is 6, which is neither full nor zero, so the font fields stay at their
                // constructor values.
                if (textAttributeLength != 0 && textAttributeLength == range.Length)
                {
                    // A single distinct value is used as is; with two or more values the field
                    // stays unset.
                    if (fontNames.Count == 1)
                    {
                        customAttribute.FontName = fontNames.FirstOrDefault();
                    }
                    else if (fontNames.Count == 0)
                    {
                        customAttribute.FontName = fontName;
                    }
                    if (fontSizes.Count == 1)
                    {
                        customAttribute.FontSize = fontSizes.FirstOrDefault();
                    }
                    else if (fontSizes.Count == 0)
                    {
                        customAttribute.FontSize = fontSize;
                    }
                    if (fontBold.Count == 1)
                    {
                        customAttribute.IsBold = fontBold.FirstOrDefault();
                    }
                    else if (fontBold.Count == 0)
                    {
                        customAttribute.IsBold = isFontBold;
                    }
                    if (fontItalic.Count == 1)
                    {
                        customAttribute.IsItalic = fontItalic.FirstOrDefault();
                    }
                    else if (fontItalic.Count == 0)
                    {
                        customAttribute.IsItalic = isFontItalic;
                    }
                }
                else if (textAttributeLength == 0)
                {
                    // No entry overlaps the range, which includes an empty range, so the
                    // editor-wide font settings apply.
                    customAttribute.FontName = fontName;
                    customAttribute.FontSize = fontSize;
                    customAttribute.IsBold = isFontBold;
                    customAttribute.IsItalic = isFontItalic;
                }

                // Foreground follows the same full-or-none rule and falls back to the editor's
                // Foreground when nothing overlaps.
                if (fgColorInfosLength != 0 && fgColorInfosLength == range.Length)
                {
                    if (foregroundColors.Count == 1)
                    {
                        customAttribute.ForegroundColor = foregroundColors.FirstOrDefault();
                    }
                    else if (foregroundColors.Count == 0)
                    {
                        customAttribute.ForegroundColor = foreground;
                    }
                }
                else if (fgColorInfosLength == 0)
                {
                    customAttribute.ForegroundColor = foreground;
                }

                // Background has no fallback. It is set only when entries cover the whole range
                // with one colour; otherwise the field stays as the constructor left it.
                if (bgColorInfosLength == range.Length && backgroundColors.Count == 1)
                {
                    customAttribute.BackgroundColor = backgroundColors.FirstOrDefault();
                }
                #endregion

                // Underline and strike-through come from GetCommonTextMarkInfo with the same flag.
                // Alignment and content colour are editor-wide, not per range.
                var markLineInfo = GetCommonTextMarkInfo(ignoreSelectRange);
                customAttribute.IsUnderline = markLineInfo.UnderLineExist;
                customAttribute.IsStrikeThrough = markLineInfo.StrikeThroughExist;
                customAttribute.Alignment = (int)Alignment;
                // ContentColor is set only when the editor has a Background brush.
                if (this.Background != null)
                {
                    customAttribute.ContentColor = Common.Utils.BrushToString(this.Background);
                }
                return customAttribute;
            }
            catch (Exception e)
            {
                // On an exception the partly filled attribute is still returned, after logging.
                Logger.LogException("获取选中区间文本组合属性时出错！", e);
                return customAttribute;
            }


        }

        /// <summary>
        /// 对编辑器整体文本(没有选中部分)更新属性 在读取原型时使用
        /// </summary>
        /// <param name="customAttribute"></param>
        /// <param name="changeType"></param>
        public void UpdateWholeCustomAttributeWithoutUndo(CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // Always targets the whole text and does not go through RunAndRegisterUndoAction,
            // unlike updateEditorWithCustomAttribute.
            var range = new Range(0, this.m_originalText.Length);
            switch (changeType)
            {
                case AttributeChangeType.TextForeground:
                    {
                        UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                        // The colour written to the entries is the static
                        // CustomAttribute.SelectedForeground, not the passed object's
                        // ForegroundColor; here the passed object reaches only the table update.
                        var colorString = CustomAttribute.SelectedForeground;
                        updateFgColorInfoWithSelectedColor(range, colorString);
                        break;
                    }
                case AttributeChangeType.TextBackground:
                    {
                        UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                        var colorString = CustomAttribute.SelectedBackground;
                        updateBgColorInfoWithSelectedColor(range, colorString);
                        break;
                    }
                case AttributeChangeType.TextFontName:
                case AttributeChangeType.TextFontSize:
                case AttributeChangeType.TextBold:
                case AttributeChangeType.TextItalic:
                case AttributeChangeType.TextSub:
                case AttributeChangeType.TextSuper:
                    {
                        UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                        // Font, script and mark changes share updateAttributeInfoWithAttribute,
                        // which receives the original object, while each table call gets its own
                        // Clone().
                        updateAttributeInfoWithAttribute(range, customAttribute, changeType);
                        break;
                    }
                case AttributeChangeType.TextUnderline:
                case AttributeChangeType.TextStrikeThrough:
                    {
                        UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                        updateAttributeInfoWithAttribute(range, customAttribute, changeType);
                        break;
                    }
                case AttributeChangeType.TextAligment:
                    {
                        UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                        // Alignment is editor-wide, so it is set as a property and not stored in a
                        // range list.
                        this.Alignment = (TextAlignment)customAttribute.Alignment;
                        break;
                    }
            }
            // One render request follows whichever branch ran, including when changeType matches
            // no case.
            UpdateContentRender("");
        }

        /// <summary>
        /// 更新编辑器文字属性
        /// </summary>
        /// <param name="customAttribute">文字属性</param>
        /// <param name="changeType">修改属性的类型</param>
        /// <param name="ignoreSelectRange"></param>
        public void updateEditorWithCustomAttribute(CustomAttribute customAttribute, AttributeChangeType changeType, bool ignoreSelectRange = false)
        {
            // Same dispatch as the whole-text update, but it works on the selection by default. It
            // returns early for an empty range and wraps each branch in RunAndRegisterUndoAction.
            var range = _SelectedRange;
            if (ignoreSelectRange)
            {
                range = new Range(0, this.m_originalText.Length);
            }

            if (range.Length <= 0)
                return;

            #region 
            switch (changeType)
            {
                case AttributeChangeType.TextForeground:
                    {
                        // Tables are updated before the editor's own colour entries, and both run
                        // inside the same delegate passed to RunAndRegisterUndoAction.
                        this.RunAndRegisterUndoAction(delegate
                        {
                            UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                            var colorString = CustomAttribute.SelectedForeground;
                            updateFgColorInfoWithSelectedColor(range, colorString);
                        });
                        break;
                    }
                case AttributeChangeType.TextBackground:
                    {
                        this.RunAndRegisterUndoAction(delegate
                        {
                            UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                            var colorString = CustomAttribute.SelectedBackground;
                            updateBgColorInfoWithSelectedColor(range, colorString);
                        });
                        break;
                    }
                case AttributeChangeType.TextFontName:
                case AttributeChangeType.TextFontSize:
                case AttributeChangeType.TextBold:
                case AttributeChangeType.TextItalic:
                case AttributeChangeType.TextSub:
                case AttributeChangeType.TextSuper:
                    {
                        this.RunAndRegisterUndoAction(delegate
                        {
                            UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                            updateAttributeInfoWithAttribute(range, customAttribute, changeType);
                        });
                        break;
                    }
                case AttributeChangeType.TextUnderline:
                case AttributeChangeType.TextStrikeThrough:
                    {
                        this.RunAndRegisterUndoAction(delegate
                         {
                             UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                             updateAttributeInfoWithAttribute(range, customAttribute, changeType);
                         });
                        break;
                    }
                case AttributeChangeType.TextAligment:
                    {
                        this.RunAndRegisterUndoAction(delegate
                        {
                            UpdateTablesAttributeInRange(range, customAttribute.Clone(), changeType);
                            // Only the alignment branch asks for a render inside its delegate.
                            this.Alignment = (TextAlignment)customAttribute.Alignment;
                            UpdateContentRender("");
                        });
                        break;
                    }
            }
            #endregion
            // When working on the selection, the same range is selected again after the update.
            if (!ignoreSelectRange)
            {
                SelectByRange(range);
            }
        }

        /// <summary>
        /// 更新表格整体的属性
        /// </summary>
        /// <param name="range"></param>
        /// <param name="customAttribute"></param>
        /// <param name="changeType"></param>
        private void UpdateTablesAttributeInRange(Range range, CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // Does nothing when there are no tables or the range is empty. Otherwise each table
            // whose Location lies in the range gets the change applied to the whole table, and the
            // other tables are skipped.
            if (Tables == null || Tables.Count <= 0 || range.Length <= 0)
                return;
            foreach (var t in Tables)
            {
                if (range.ContainLocation(t.Location))
                {
                    t.Table.UpdateWholeTableAttibute(customAttribute, changeType);
                }
            }
        }

        /// <summary>
        /// 根据属性信息更新编辑器属性信息-这里根据属性类型变化判断属性类型
        /// </summary>
        /// <param name="attributeInfo">受影响的属性信息</param>
        /// <param name="customAttribute">用于更新attributeInfo的自定义属性</param>
        /// <param name="changeType">属性类型</param>
        private void updateAttributeInfo(BaseAttributeInfo attributeInfo, CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // Picks the setter by change type and casts with as, so the entry must be the subtype
            // that matches the change. For the colour and mark setters a mismatch gives null,
            // which throws NullReferenceException when dereferenced. TextAligment has no case and
            // changes nothing.
            switch (changeType)
            {
                case AttributeChangeType.TextForeground:
                    {
                        updateFgColorInfo(attributeInfo as FgColorInfo, customAttribute, changeType);
                    }
                    break;
                case AttributeChangeType.TextBackground:
                    {
                        updateBgColorInfo(attributeInfo as BgColorInfo, customAttribute, changeType);
                    }
                    break;
                case AttributeChangeType.TextUnderline:
                case AttributeChangeType.TextStrikeThrough:
                    {
                        updateMarklineInfo(attributeInfo as MarkLineInfo, customAttribute, changeType);
                    }
                    break;
                case AttributeChangeType.TextFontName:
                case AttributeChangeType.TextFontSize:
                case AttributeChangeType.TextBold:
                case AttributeChangeType.TextItalic:
                case AttributeChangeType.TextSub:
                case AttributeChangeType.TextSuper:
                    {
                        updateTextAttributeInfo(attributeInfo as TextAttributeInfo, customAttribute, changeType);
                    }
                    break;
            }
        }

        //更新下划线，删除线的下划线删除线属性
        private void updateMarklineInfo(MarkLineInfo markLineInfo, CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // Only the flag named by changeType is copied from customAttribute; the other flag,
            // and any other change type, leave the entry unchanged.
            switch (changeType)
            {
                case AttributeChangeType.TextUnderline:
                    {
                        markLineInfo.UnderLineExist = customAttribute.IsUnderline;
                    }
                    break;
                case AttributeChangeType.TextStrikeThrough:
                    {
                        markLineInfo.StrikeThroughExist = customAttribute.IsStrikeThrough;
                    }
                    break;
            }
        }

        //更新字体颜色
        private void updateFgColorInfo(FgColorInfo fgColorInfo, CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // The entry's colour is overwritten with the attribute's ForegroundColor string,
            // whatever its value.
            fgColorInfo.FColor = customAttribute.ForegroundColor;
        }

        //更新自定义背景色
        private void updateBgColorInfo(BgColorInfo bgColorInfo, CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // Likewise, the entry takes the attribute's BackgroundColor string.
            bgColorInfo.BColor = customAttribute.BackgroundColor;
        }

        #endregion
    }
}

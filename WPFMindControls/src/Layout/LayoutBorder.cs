/*
 * Keeps, for one side of a laid-out subtree, a vertical outline made of segments sorted by Y, and
 * measures the horizontal gap between two such outlines. AddBorder and AddBorderLine merge
 * segments into an outline so that the outer X is kept where spans overlap: the larger X for a
 * right outline, the smaller for a left one. They also close the vertical gap when a segment is
 * appended or prepended. translationByOffset moves a whole outline when its subtree moves.
 * GetMinDistance cuts two outlines at every breakpoint of either, so their segments pair up by Y,
 * and returns the smallest X difference.
 */
using System.Collections.Generic;
using System.Linq;

using System.Windows;

namespace WPFMindControls.Layout
{
    // 定义所有的边线用于绘制
    internal class LayoutBorder
    {
        /// <summary>
        /// Picks which X counts as outer when segments compete. True keeps the larger X (a right
        /// outline) and false keeps the smaller (a left outline).
        /// </summary>
        private bool m_isRight;

        /// <summary>
        /// 创建左/右边布局数据
        /// </summary>
        /// <param name="isRight">右边</param>
        /// <returns>左/右边数据</returns>
        internal static LayoutBorder NewBorder(bool isRight)
        {
            // The border starts with an empty Lines list. Segments are added afterwards through
            // AddBorderLine or AddBorder.
            LayoutBorder border = new LayoutBorder
            {
                m_isRight = isRight
            };
            return border;
        }

        /// <summary>
        /// 获取左图/右图布局宽度
        /// </summary>
        /// <param name="leftBorder">左图</param>
        /// <param name="rightBorder">右图</param>
        /// <returns>图的宽度</returns>
        internal static double GetWidth(LayoutBorder leftBorder, LayoutBorder rightBorder)
        {
            if (leftBorder is null || rightBorder is null || leftBorder.Lines.Count <= 0)
            {
                return 0;
            }

            if (rightBorder.Lines.Count <= 0)
            {
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// 获取左图rightEdge和右图leftEdge中间最小距离
        /// </summary>
        /// <param name="leftBorder">左图rightEdge</param>
        /// <param name="rightBorder">右图leftEdge</param>
        /// <returns>最小距离</returns>
        internal static double GetMinDistance(LayoutBorder leftBorder, LayoutBorder rightBorder, double defaultDistance)
        {

            // Unlike the instance AddLine further down, this stores the segment object itself,
            // with no copy. Callers below copy where they need an independent segment.
            void AddLine(List<LayoutLine> layoutLines, LayoutLine targetLine)
            {
                layoutLines.Add(targetLine);
            }

            // minDistance stays positive infinity throughout. It is only used as the X of filler
            // segments for spans where a border has nothing: +∞ on the left side and −∞ on the
            // right side. Any pair involving a filler therefore gives +∞ and never lowers the
            // result. result starts at defaultDistance, so that value is returned when every
            // aligned pair is farther apart.
            double minDistance = double.PositiveInfinity;
            double result = defaultDistance;
            // Each list holds every segment's Start plus the End of the last segment. These are
            // the breakpoints of an outline whose segments are contiguous.
            var leftYList = leftBorder.GetAllKeyPoint();
            var rightYList = rightBorder.GetAllKeyPoint();

            leftBorder.Log();
            rightBorder.Log();

            // This is the sorted union of both breakpoint lists. Each consecutive pair of values
            // becomes one aligned Y span, so n values must yield n − 1 segments on each side,
            // which is checked after the split.
            var yListSet = new SortedSet<double>(leftYList);
            yListSet.UnionWith(rightYList);
            var yList = yListSet.ToList();

            var leftEdge = new List<LayoutLine>();
            var rightEdge = new List<LayoutLine>();

            bool leftIsOpen = false;
            bool rightIsOpen = false;
            // Both borders need at least one segment, because First throws
            // InvalidOperationException on an empty list.
            double lastY = yList.First();

            // 将边界分成一段一段
            if (yList.Count > 0 && (yList.Count != leftYList.Count || yList.Count != rightYList.Count))
            {
                int leftIndex = 0;
                int rightIndex = 0;
                // Lines[0] is read without a check, so each border must hold a segment here.
                // Working copies are taken because the Contain case moves leftLine.Start forward.
                LayoutLine leftLine = leftBorder.Lines[leftIndex];
                LayoutLine rightLine = rightBorder.Lines[rightIndex];
                leftLine = leftLine.Copy();
                rightLine = rightLine.Copy();
                // 开始分段
                for (int i = 0; i < yList.Count; i++)
                {
                    // For each breakpoint, each side's while loop consumes its working segment up
                    // to currentY. A loop flag left true makes the loop classify again, after a
                    // split or after loading the next segment. A flag set to false stops the loop
                    // at this breakpoint.
                    double currentY = yList[i];
                    bool leftFinished = true;

                    while (leftFinished)
                    {
                        // leftIsOpen records whether a filler at +∞ is still owed from lastY
                        // before the next real piece.
                        PositionType position = leftLine.LocationInLine(currentY);
                        switch (position)
                        {
                            // When a filler is owed and currentY lies beyond lastY, the span from
                            // lastY to currentY is filled at +∞. The side then waits for the next
                            // breakpoint.
                            case PositionType.Above:
                                if (leftIsOpen && lastY < currentY)
                                {
                                    LayoutLine newLine = LayoutLine.NewLine(minDistance, lastY, currentY);
                                    AddLine(leftEdge, newLine);
                                }
                                leftIsOpen = true;
                                leftFinished = false;
                                break;
                            // An owed filler runs from lastY up to the working segment's Start.
                            case PositionType.Begin:
                                if (leftIsOpen)
                                {
                                    LayoutLine newLine = LayoutLine.NewLine(minDistance, lastY, leftLine.Start);
                                    AddLine(leftEdge, newLine);
                                }
                                leftIsOpen = true;
                                leftFinished = false;
                                break;
                            // If lastY lies beyond the segment's Start, the method gives up and
                            // returns 1. Otherwise any owed filler runs up to Start, the whole
                            // working segment is emitted, and the next segment is loaded. After
                            // the last segment a filler is owed for the remaining spans.
                            case PositionType.End:
                                if (leftIsOpen)
                                {
                                    if (lastY > leftLine.Start)
                                    {
                                        return 1;
                                    }

                                    if (lastY != leftLine.Start)
                                    {
                                        LayoutLine newLine = LayoutLine.NewLine(minDistance, lastY, leftLine.Start);
                                        AddLine(leftEdge, newLine);
                                    }
                                    leftIsOpen = false;
                                }
                                AddLine(leftEdge, leftLine.Copy());
                                if (leftIndex == leftBorder.Lines.Count - 1)
                                {
                                    leftIsOpen = true;
                                }
                                else
                                {
                                    leftIndex += 1;
                                    leftLine = leftBorder.Lines[leftIndex];
                                    leftLine = leftLine.Copy();
                                }
                                leftFinished = false;
                                break;
                            // Splits the working segment at currentY. The piece from Start to
                            // currentY is emitted at the segment's X, the copy keeps the rest, and
                            // the loop runs again so the rest is classified against the same
                            // currentY.
                            case PositionType.Contain:
                                if (leftIsOpen)
                                {
                                    if (lastY > leftLine.Start)
                                    {
                                        return 1;
                                    }

                                    if (lastY != leftLine.Start)
                                    {
                                        LayoutLine newLine = LayoutLine.NewLine(minDistance, lastY, leftLine.Start);
                                        AddLine(leftEdge, newLine);
                                    }
                                    leftIsOpen = false;
                                }
                                LayoutLine innerLine = LayoutLine.NewLine(leftLine.XValue, leftLine.Start, currentY);
                                AddLine(leftEdge, innerLine.Copy());
                                leftLine.Start = currentY;
                                leftFinished = true;
                                break;
                            // An owed filler covering lastY to currentY is emitted in place of the
                            // working segment; otherwise the segment itself is emitted. Then the
                            // next segment is loaded and classified again. After the last segment
                            // a filler is owed and the loop stops.
                            case PositionType.Below:
                                if (leftIsOpen)
                                {
                                    LayoutLine newLine1 = LayoutLine.NewLine(minDistance, lastY, currentY);
                                    AddLine(leftEdge, newLine1.Copy());
                                    leftIsOpen = false;
                                }
                                else
                                {
                                    AddLine(leftEdge, leftLine);
                                }
                                if (leftIndex == leftBorder.Lines.Count - 1)
                                {
                                    leftIsOpen = true;
                                    leftFinished = false;
                                }
                                else
                                {
                                    leftIndex += 1;
                                    leftLine = leftBorder.Lines[leftIndex];
                                    leftLine = leftLine.Copy();
                                }
                                break;
                            default:
                                break;
                        }
                    }

                    // The right side repeats the same steps with fillers at −minDistance, which is
                    // −∞. A filler on either side therefore keeps the difference at +∞.
                    bool rightFinished = true;

                    while (rightFinished)
                    {
                        PositionType position = rightLine.LocationInLine(currentY);
                        switch (position)
                        {
                            case PositionType.Above:
                                if (rightIsOpen && lastY < currentY)
                                {
                                    LayoutLine newLine = LayoutLine.NewLine(-minDistance, lastY, currentY);
                                    AddLine(rightEdge, newLine);
                                }
                                rightIsOpen = true;
                                rightFinished = false;
                                break;
                            case PositionType.Begin:
                                if (rightIsOpen)
                                {
                                    LayoutLine newLine = LayoutLine.NewLine(-minDistance, lastY, rightLine.Start);
                                    AddLine(rightEdge, newLine);
                                }
                                rightIsOpen = true;
                                rightFinished = false;
                                break;
                            case PositionType.End:
                                if (rightIsOpen)
                                {
                                    if (lastY != rightLine.Start)
                                    {
                                        if (lastY > rightLine.Start)
                                        {
                                            return 1;
                                        }

                                        LayoutLine newLine = LayoutLine.NewLine(-minDistance, lastY, rightLine.Start);
                                        AddLine(rightEdge, newLine);
                                    }
                                    rightIsOpen = false;
                                }
                                AddLine(rightEdge, rightLine.Copy());
                                if (rightIndex == rightBorder.Lines.Count - 1)
                                {
                                    rightIsOpen = true;
                                }
                                else
                                {
                                    rightIndex += 1;
                                    rightLine = rightBorder.Lines[rightIndex];
                                    rightLine = rightLine.Copy();
                                }
                                rightFinished = false;
                                break;
                            case PositionType.Contain:
                                if (rightIsOpen)
                                {
                                    if (lastY != rightLine.Start)
                                    {
                                        if (lastY > rightLine.Start)
                                        {
                                            return 1;
                                        }

                                        LayoutLine newLine = LayoutLine.NewLine(-minDistance, lastY, rightLine.Start);
                                        AddLine(rightEdge, newLine);
                                    }
                                    rightIsOpen = false;
                                }
                                LayoutLine innerLine = LayoutLine.NewLine(rightLine.XValue, rightLine.Start, currentY);
                                AddLine(rightEdge, innerLine);
                                rightLine.Start = currentY;
                                rightFinished = true;
                                break;
                            case PositionType.Below:
                                if (rightIsOpen)
                                {
                                    LayoutLine newLine = LayoutLine.NewLine(-minDistance, lastY, rightLine.Start);
                                    AddLine(rightEdge, newLine);
                                    rightIsOpen = false;
                                }
                                else
                                {
                                    AddLine(rightEdge, rightLine);
                                }
                                if (rightIndex == rightBorder.Lines.Count - 1)
                                {
                                    rightIsOpen = true;
                                    rightFinished = false;
                                }
                                else
                                {
                                    rightIndex += 1;
                                    rightLine = rightBorder.Lines[rightIndex];
                                    rightLine = rightLine.Copy();
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    // Both sides are now cut at currentY, which becomes the start of the next
                    // span.
                    lastY = currentY;
                }
            }
            else
            {
                // The breakpoints already agree, so the segments pair up one to one without
                // splitting.
                leftEdge.AddRange(leftBorder.Lines);
                rightEdge.AddRange(rightBorder.Lines);
            }

            // A mismatch in segment counts means the pairs would not cover the same spans, so 1 is
            // returned, as in the early exits above.
            if (leftEdge.Count != rightEdge.Count || leftEdge.Count != yList.Count - 1)
            {
                return 1;
            }
            for (int i = 0; i < leftEdge.Count; i++)
            {
                LayoutLine leftLine = leftEdge[i];
                LayoutLine rightLine = rightEdge[i];
                leftLine.Log();
                rightLine.Log();

                // Example: pairs at left X 10, 10 and right X 5, 8 with defaultDistance 9 give
                // differences 5 and 2, so 2 is returned. A negative value means the outlines
                // overlap on that span.
                result = System.Math.Min(result, leftLine.XValue - rightLine.XValue);
            }
            return result;
        }

        // 添加一条边
        internal void AddBorderLine(LayoutLine line)
        {
            // A null segment is ignored. Lines stays sorted by Y: a new segment is appended,
            // prepended or spliced in, and on overlapping spans the outer X replaces the inner
            // one.
            if (line is null)
            {
                return;
            }

            if (Lines.Count <= 0)
            {
                // The first segment is stored as a copy, without any trimming.
                AddLine(Lines, line);
                return;
            }

            LayoutLine firstLine = Lines.First();
            LayoutLine lastLine = Lines.Last();
            // The new segment lies wholly below the outline. An equal X only extends the last
            // segment. Otherwise, if the new X is outer compared with the first segment's X, the
            // last segment is stretched down to the new Start; if not, the new segment's Start is
            // pulled up to the last End. Example for a right outline with one segment x=50 over
            // 0..20: new x=60 over 30..40 turns the old segment into 0..30 before 30..40 is
            // appended.
            if (line.Start >= lastLine.End)
            {
                if (line.XValue == lastLine.XValue)
                {
                    lastLine.End = line.End;
                    return;
                }

                if ((m_isRight && line.XValue > firstLine.XValue) || (!m_isRight && line.XValue < firstLine.XValue))
                {
                    lastLine.End = line.Start;
                }
                else
                {
                    // This changes the caller's object before the copy is stored. AddBorder passes
                    // copies, so its source outline is not affected.
                    line.Start = lastLine.End;
                }

                AddLine(Lines, line);
                return;
            }

            // This mirrors the case above for a segment wholly above the outline. The gap to the
            // first segment is closed the same way, and the segment is inserted at index 0.
            if (line.End <= firstLine.Start)
            {
                if (line.XValue == firstLine.XValue)
                {
                    firstLine.Start = line.Start;
                    return;
                }

                if ((m_isRight && line.XValue > firstLine.XValue) || (!m_isRight && line.XValue < firstLine.XValue))
                {
                    firstLine.Start = line.End;
                }
                else
                {
                    line.End = firstLine.Start;
                }

                Lines.Insert(0, line);
                return;
            }

            // Overlapping case: the list is rebuilt. Segments ending at or before the new Start
            // are copied unchanged. At the first segment reaching past it, FinishedAddBorder
            // merges the part of the new segment inside that span. If nothing of the new segment
            // is left over, the remaining old segments are copied and the rebuilt list replaces
            // Lines.
            List<LayoutLine> newBorderLines = new List<LayoutLine>();
            for (int i = 0; i < Lines.Count; i++)
            {
                LayoutLine borderLine = Lines[i];
                if (borderLine.End <= line.Start)
                {
                    AddLine(newBorderLines, borderLine);
                    continue;
                }
                else if (FinishedAddBorder(line, i, newBorderLines))
                {
                    for (int j = i + 1; j < Lines.Count; j++)
                    {
                        LayoutLine tempBorderLine = Lines[j];
                        AddLine(newBorderLines, tempBorderLine);
                    }
                    // If the rebuilt list came out shorter than the old one, the loop stops and
                    // the check after it leaves Lines unchanged.
                    if (newBorderLines.Count < Lines.Count)
                    {
                        // Should not be here
                        break;
                    }
                    Lines = newBorderLines;
                    return;
                }
                else if (i == Lines.Count - 1)
                {
                    // When the new segment reaches past the last existing segment,
                    // FinishedAddBorder has already trimmed it to start at that segment's End, and
                    // the leftover is appended here.
                    AddLine(newBorderLines, line);
                }
            }

            // A rebuilt list shorter than Lines is discarded, and the outline keeps its previous
            // segments.
            if (newBorderLines.Count < Lines.Count)
            {
                // Should not be here
                return;
            }
            Lines = newBorderLines;
        }
        /// <summary>
        /// Builds one outline of three contiguous segments spanning Y −2 to 134, and a second of
        /// two segments over the same range. Both are created as left outlines. The second is then
        /// merged into the first through AddBorder.
        /// </summary>
        internal static void TestAddBorder()
        {
            LayoutBorder LeftBorder = NewBorder(false);
            LayoutBorder RightBorder = NewBorder(false);

            LayoutLine lineA = LayoutLine.NewLine(0, -2, 53);
            LayoutLine lineB = LayoutLine.NewLine(97, 53, 79);
            LayoutLine lineC = LayoutLine.NewLine(-137, 79, 134);
            LayoutLine lineD = LayoutLine.NewLine(503, -2, 79);
            LayoutLine lineE = LayoutLine.NewLine(428, 79, 134);

            LeftBorder.Lines.Add(lineA);
            LeftBorder.Lines.Add(lineB);
            LeftBorder.Lines.Add(lineC);

            RightBorder.Lines.Add(lineD);
            RightBorder.Lines.Add(lineE);

            LeftBorder.AddBorder(RightBorder);
        }
        /// <summary>
        /// 添加或更新边线
        /// </summary>
        /// <param name="border">子边界</param>
        internal void AddBorder(LayoutBorder border)
        {
            // Each segment is merged as a copy, in the source's Y order. This matters because
            // AddBorderLine and FinishedAddBorder may change the Start or End of the segment they
            // receive.
            foreach (LayoutLine line in border.Lines)
            {
                AddBorderLine(line.Copy());
            }
        }

        /// <summary>
        /// 根据相对父节点的偏移值平移border的所有BorderLine
        /// </summary>
        /// <param name="offset">偏移值</param>
        internal void translationByOffset(Point offset)
        {
            // Every segment moves by the same offset, Y for both ends and X for its position. This
            // lets the outline follow its subtree when the subtree is translated.
            double offsetX = offset.X;
            double offsetY = offset.Y;
            foreach (LayoutLine line in Lines)
            {
                line.Start += offsetY;
                line.End += offsetY;
                line.XValue += offsetX;
            }
        }

        /// <summary>
        /// Merges newLine into the span of Lines[index], writing pieces into lines, and returns
        /// true when newLine ends inside that span. When newLine runs past the span, only the
        /// overlapping part is merged, and newLine.Start moves to the span's End so the caller
        /// carries the rest on. It returns false then, and also for an index past the end.
        /// </summary>
        private bool FinishedAddBorder(LayoutLine newLine, int index, List<LayoutLine> lines)
        {
            if (index >= Lines.Count)
            {
                return false;
            }

            // A copy is edited, so Lines stays intact until the rebuilt list replaces it.
            LayoutLine borderLine = Lines[index];
            borderLine = borderLine.Copy();
            if (newLine.End <= borderLine.End)
            {
                // With equal X the two become one segment, starting at the earlier Start.
                if (borderLine.XValue == newLine.XValue)
                {
                    borderLine.Start = System.Math.Min(borderLine.Start, newLine.Start);
                    AddLine(lines, borderLine);
                }
                else if ((m_isRight && newLine.XValue <= borderLine.XValue) || (!m_isRight && newLine.XValue >= borderLine.XValue))
                {
                    // newLine is on the inner side here: not greater than the segment's X for a
                    // right outline, not smaller for a left one. The existing segment keeps its
                    // span, and only the part of newLine above it is kept as a separate piece.
                    if (newLine.Start < borderLine.Start)
                    {
                        LayoutLine saveLine = LayoutLine.NewLine(newLine.XValue, newLine.Start, borderLine.Start);
                        AddLine(lines, saveLine);
                    }
                    AddLine(lines, borderLine);
                }
                else if (borderLine.Start == newLine.Start)
                {
                    // newLine is outer and starts with the segment. With equal ends the segment
                    // takes over newLine's X. Otherwise newLine is stored first, and the segment
                    // keeps only the part below newLine.End.
                    if (borderLine.End == newLine.End)
                    {
                        borderLine.XValue = newLine.XValue;
                    }
                    else
                    {
                        borderLine.Start = newLine.End;
                        AddLine(lines, newLine);
                    }
                    AddLine(lines, borderLine);
                }
                else if (newLine.Start < borderLine.Start)
                {
                    // newLine is outer and starts earlier. With equal ends the segment takes
                    // newLine's Start and X. Otherwise newLine is stored and the segment is cut to
                    // begin at newLine.End.
                    if (borderLine.End == newLine.End)
                    {
                        borderLine.Start = newLine.Start;
                        borderLine.XValue = newLine.XValue;
                    }
                    else
                    {
                        borderLine.Start = newLine.End;
                        AddLine(lines, newLine);
                    }
                    AddLine(lines, borderLine);
                }
                else
                {
                    // newLine is outer and starts inside the segment. The result is the part above
                    // newLine.Start at the old X, then newLine, then the part below newLine.End at
                    // the old X if the segment reaches further. Example for a right outline:
                    // segment x=50 over 0..30 and newLine x=60 over 10..20 give 50 over 0..10, 60
                    // over 10..20 and 50 over 20..30.
                    double rawX = borderLine.XValue;
                    LayoutLine borderLine1 = LayoutLine.NewLine(new Point(rawX, borderLine.Start), new Point(rawX, newLine.Start));
                    AddLine(lines, borderLine1);
                    borderLine.XValue = newLine.XValue;
                    borderLine.Start = newLine.Start;
                    AddLine(lines, newLine);
                    if (borderLine.End > newLine.End)
                    {
                        LayoutLine lastLine = LayoutLine.NewLine(new Point(rawX, newLine.End), new Point(rawX, borderLine.End));
                        borderLine.End = newLine.End;
                        AddLine(lines, lastLine);
                    }
                }
                return true;
            }
            else if (newLine.Start < borderLine.End)
            {
                // newLine runs past this segment, so the part from newLine.Start to the segment's
                // End is merged through a recursive call. That part ends exactly at
                // borderLine.End, so the call takes the branch above and returns true. Execution
                // then falls through to trim newLine.
                LayoutLine tempLine = LayoutLine.NewLine(new Point(newLine.XValue, newLine.Start), new Point(newLine.XValue, borderLine.End));
                bool isFinished = FinishedAddBorder(tempLine, index, lines);
                if (!isFinished)
                {
                    newLine.Start = tempLine.Start;
                    return false;
                }
            }
            // What remains of newLine now starts at this segment's End. It is handled with the
            // next segment, or appended by AddBorderLine after the last one.
            newLine.Start = borderLine.End;
            return false;
        }

        /// <summary>
        /// 添加一条线
        /// </summary>
        /// <param name="lines">所有线</param>
        /// <param name="line">要添加的线</param>
        private void AddLine(List<LayoutLine> lines, LayoutLine line)
        {
            // A copy is stored, so later edits to the stored segment, such as stretching its End
            // in AddBorderLine, do not reach the caller's object, and the reverse holds too.
            lines.Add(line.Copy());
        }

        /// <summary>
        /// 获取所有的关键点
        /// </summary>
        /// <returns>按照从小到大的key列表</returns>
        private List<double> GetAllKeyPoint()
        {
            // An empty outline gives an empty list. For n contiguous segments the result is n + 1
            // values. Example: spans 0..10 and 10..20 give 0, 10, 20.
            List<double> keyList = new List<double>();
            for (int i = 0; i < Lines.Count; i++)
            {
                LayoutLine line = Lines[i];
                keyList.Add(line.Start);
                if (i == Lines.Count - 1)
                {
                    keyList.Add(line.End);
                }
            }

            return keyList;
        }
        /// <summary>
        /// AddBorderLine can swap in a newly built list. A reference held to the old list will not
        /// see later changes.
        /// </summary>
        internal List<LayoutLine> Lines = new List<LayoutLine>();
        internal void Log()
        {

        }
    }
}

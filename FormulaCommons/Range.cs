namespace FormulaCommons
{
    /// <summary>
    /// 编辑器中的文本范围：从 Start 开始、长度为 Length 的半开区间 [Start, End)
    /// </summary>
    public class Range
    {
        public int Start { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// 结束位置（不含）
        /// </summary>
        public int End
        {
            get
            {
                return Start + Length;
            }
        }

        public Range()
        {
        }

        public Range(int start, int length)
        {
            Start = start;
            Length = length;
        }

        /// <summary>
        /// 由起止位置创建范围，end 不含在内：NewRange(2, 5) 即 Range(2, 3)
        /// </summary>
        public static Range NewRange(int start, int end)
        {
            return new Range(start, end - start);
        }

        /// <summary>
        /// 位置是否在范围内：Start 在内，End 不在内
        /// </summary>
        public bool ContainLocation(int location)
        {
            return location >= Start && location < End;
        }

        /// <summary>
        /// 另一个范围是否完全落在本范围内
        /// </summary>
        public bool ContainRange(Range range)
        {
            return range.Start >= Start && range.End <= End;
        }

        /// <summary>
        /// 两个范围的交集；不相交时长度为 0
        /// </summary>
        public Range IntersectRangeWithRange(Range range)
        {
            int start = System.Math.Max(Start, range.Start);
            int end = System.Math.Min(End, range.End);
            if (end <= start)
            {
                return new Range(start, 0);
            }
            return NewRange(start, end);
        }

        public override string ToString()
        {
            return string.Format("[{0},{1})", Start, End);
        }
    }
}

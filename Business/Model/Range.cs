/*
 * Describes a span of text by its start position and length, and can merge two spans or compare
 * them. rangeRelation returns one relation value, never a combination of flags.
 */
using System;

namespace Business.Model
{
    /// <summary>
    /// 两个文本范围的关系
    /// </summary>
    [Flags]
    public enum RangeRelation
    {
        None = 0,
        Equal = 1,
        /// <summary>
        /// 包含另一个范围
        /// </summary>
        Contains = 2,
        /// <summary>
        /// 被另一个范围包含
        /// </summary>
        Contained = 4
    }

    /// <summary>
    /// 文本范围：起始位置与长度
    /// </summary>
    public class Range
    {
        public int Location { get; set; }
        public int Length { get; set; }

        public Range()
        {
        }

        public Range(int location, int length)
        {
            Location = location;
            Length = length;
        }

        /// <summary>
        /// 范围的结束位置（不含）
        /// </summary>
        public int maxRange()
        {
            return Location + Length;
        }

        /// <summary>
        /// 扩展为同时覆盖另一个范围
        /// </summary>
        public void Add(Range other)
        {
            // The end is computed before Location changes, because maxRange reads Location. For
            // example, (2,3) plus (10,2) gives end 12, Location 2 and Length 10.
            int end = Math.Max(maxRange(), other.maxRange());
            Location = Math.Min(Location, other.Location);
            Length = end - Location;
        }

        public RangeRelation rangeRelation(Range other)
        {
            // Equality is tested first, so two identical spans report Equal rather than Contains.
            // For example, (2,5) against (3,2) ends at 7 versus 5 and yields Contains.
            if (Location == other.Location && Length == other.Length)
            {
                return RangeRelation.Equal;
            }
            if (Location <= other.Location && maxRange() >= other.maxRange())
            {
                return RangeRelation.Contains;
            }
            if (other.Location <= Location && other.maxRange() >= maxRange())
            {
                return RangeRelation.Contained;
            }
            return RangeRelation.None;
        }
    }
}

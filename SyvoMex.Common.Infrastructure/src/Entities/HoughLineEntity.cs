/*
 * A line found by the Hough transform: angle (radians) and distance from the image centre, and
 * the accumulator count. An empty slot has PointCount -1. Sorting puts the strongest line
 * (highest PointCount) first, so the weakest is the last.
 */
using System;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public class HoughLineEntity : IComparable<HoughLineEntity>, IComparable
    {
        public double Angle { get; set; }

        public double Radius { get; set; }

        public int PointCount { get; set; } = -1;

        public int CompareTo(HoughLineEntity other)
        {
            if (other == null)
                return -1;

            return other.PointCount.CompareTo(PointCount);
        }

        public int CompareTo(object obj) => CompareTo(obj as HoughLineEntity);
    }
}

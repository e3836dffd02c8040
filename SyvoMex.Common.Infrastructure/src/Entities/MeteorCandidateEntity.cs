/*
 * A possible meteor trail found by the line crawler: its pixels with their brightness and the
 * observation time. Ranking is the summed brightness of its pixels (longer and brighter trails
 * rank higher). Two candidates overlap when one of their pixels is the same or a neighbour
 * (8-neighbourhood); CheckAndMergeCandidateIfOverlapping then takes the other's pixels into this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public class MeteorCandidateEntity
    {
        public MeteorCandidateEntity(Dictionary<Point, int> pointsWithBrightness, DateTime observedDate)
        {
            PointsWithBrightness = new Dictionary<Point, int>(pointsWithBrightness);
            ObservedDate = observedDate;
        }

        public Dictionary<Point, int> PointsWithBrightness { get; }

        public DateTime ObservedDate { get; }

        public long Ranking => PointsWithBrightness.Values.Sum(brightness => (long)brightness);

        public bool CheckAndMergeCandidateIfOverlapping(MeteorCandidateEntity other)
        {
            if (other == null || ReferenceEquals(other, this) || !Overlaps(other))
                return false;

            foreach (var point in other.PointsWithBrightness)
            {
                if (!PointsWithBrightness.TryGetValue(point.Key, out var brightness) || brightness < point.Value)
                    PointsWithBrightness[point.Key] = point.Value;
            }

            return true;
        }

        private bool Overlaps(MeteorCandidateEntity other)
        {
            foreach (var point in other.PointsWithBrightness.Keys)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        if (PointsWithBrightness.ContainsKey(new Point(point.X + dx, point.Y + dy)))
                            return true;
                    }
                }
            }

            return false;
        }
    }
}

/*
 * The rules by which folder processing rejects the lines that detection found, as the Detection
 * settings describe them. A line is given by its two end points (pixels of the image), so these
 * rules hold no WPF type.
 * - Reject Repeating Lines: both end points of a line lie within the set pixel distance of a line
 *   detected within the set time window before it (a street light or a roof edge found night after
 *   night, not a meteor).
 * - Reduce Airplane Trails: a line of the previous or the next image, taken in sequence with this
 *   one, continues the line: its direction differs by no more than the set angle, and no more than
 *   the set pixel gap separates the two. Images are in sequence when the next one started no later
 *   than the set time gap after the previous one ended (the pause between images aside), or always
 *   when images are forced to be in sequence.
 */
namespace SyvoMex.Modules.Processing.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A detected line from one end point to the other.
    /// </summary>
    public class DetectedLine
    {
        public DetectedLine(double x1, double y1, double x2, double y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }

        public double X1 { get; }
        public double Y1 { get; }
        public double X2 { get; }
        public double Y2 { get; }

        /// <summary>
        /// The line through a detection's pixels: its end points are the pixels furthest apart along
        /// the axis on which the pixels spread the most.
        /// </summary>
        public static DetectedLine Through(List<Tuple<double, double>> pixels)
        {
            var alongX = pixels.Max(p => p.Item1) - pixels.Min(p => p.Item1) >= pixels.Max(p => p.Item2) - pixels.Min(p => p.Item2);
            var ordered = pixels.OrderBy(p => alongX ? p.Item1 : p.Item2).ToList();
            return new DetectedLine(ordered[0].Item1, ordered[0].Item2, ordered[ordered.Count - 1].Item1, ordered[ordered.Count - 1].Item2);
        }

        /// <summary>
        /// The direction in degrees, from 0 up to 180 (a line has no heading).
        /// </summary>
        public double DirectionDegrees => ((Math.Atan2(Y2 - Y1, X2 - X1) * 180 / Math.PI) + 180) % 180;

        /// <summary>
        /// The shortest distance from a point to this line.
        /// </summary>
        public double DistanceTo(double x, double y)
        {
            var dx = X2 - X1;
            var dy = Y2 - Y1;
            var lengthSquared = dx * dx + dy * dy;
            var t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - X1) * dx + (y - Y1) * dy) / lengthSquared));
            return Math.Sqrt(Math.Pow(x - (X1 + t * dx), 2) + Math.Pow(y - (Y1 + t * dy), 2));
        }

        /// <summary>
        /// The gap between two lines: the shortest distance from an end point of one to the other.
        /// </summary>
        public double GapTo(DetectedLine other)
        {
            return new[] { DistanceTo(other.X1, other.Y1), DistanceTo(other.X2, other.Y2), other.DistanceTo(X1, Y1), other.DistanceTo(X2, Y2) }.Min();
        }
    }

    /// <summary>
    /// The lines detected in one image, with the image's start (UTC) and exposure.
    /// </summary>
    public class DetectedLines
    {
        public DetectedLines(DateTime startUtc, double exposureSeconds, List<DetectedLine> lines)
        {
            StartUtc = startUtc;
            ExposureSeconds = exposureSeconds;
            Lines = lines;
        }

        public DateTime StartUtc { get; }
        public double ExposureSeconds { get; }
        public List<DetectedLine> Lines { get; }
    }

    public class DetectedLineFilter
    {
        private readonly bool _rejectRepeating;
        private readonly int _repeatingTimeWindowMinutes;
        private readonly int _repeatingMaxDistancePixels;
        private readonly bool _rejectMultiImageTrails;
        private readonly int _trailMaxGapPixels;
        private readonly int _trailMaxAngleChangeDegrees;
        private readonly int _trailMaxImageTimeGapSeconds;
        private readonly int _pauseBetweenImagesMilliseconds;
        private readonly bool _forceImagesInSequence;

        /// <summary>
        /// The lines detected before, with the start of their image, for Reject Repeating Lines.
        /// </summary>
        private readonly List<Tuple<DateTime, DetectedLine>> _earlierLines = new List<Tuple<DateTime, DetectedLine>>();

        public DetectedLineFilter(bool rejectRepeating, int repeatingTimeWindowMinutes, int repeatingMaxDistancePixels, bool rejectMultiImageTrails,
            int trailMaxGapPixels, int trailMaxAngleChangeDegrees, int trailMaxImageTimeGapSeconds, int pauseBetweenImagesMilliseconds, bool forceImagesInSequence)
        {
            _rejectRepeating = rejectRepeating;
            _repeatingTimeWindowMinutes = repeatingTimeWindowMinutes;
            _repeatingMaxDistancePixels = repeatingMaxDistancePixels;
            _rejectMultiImageTrails = rejectMultiImageTrails;
            _trailMaxGapPixels = trailMaxGapPixels;
            _trailMaxAngleChangeDegrees = trailMaxAngleChangeDegrees;
            _trailMaxImageTimeGapSeconds = trailMaxImageTimeGapSeconds;
            _pauseBetweenImagesMilliseconds = pauseBetweenImagesMilliseconds;
            _forceImagesInSequence = forceImagesInSequence;
        }

        /// <summary>
        /// The indices of the image's lines that stay, given the images before and after it (null
        /// where there is none). Images are given in the order they were taken; where repeating lines
        /// are rejected, every line of the image is remembered for the images after it.
        /// </summary>
        public List<int> Keep(DetectedLines previous, DetectedLines current, DetectedLines next)
        {
            _earlierLines.RemoveAll(l => l.Item1 < current.StartUtc.AddMinutes(-_repeatingTimeWindowMinutes));
            var kept = new List<int>();
            for (var i = 0; i < current.Lines.Count; i++)
            {
                var line = current.Lines[i];
                if (_rejectRepeating && _earlierLines.Any(l => l.Item2.DistanceTo(line.X1, line.Y1) <= _repeatingMaxDistancePixels &&
                                                               l.Item2.DistanceTo(line.X2, line.Y2) <= _repeatingMaxDistancePixels))
                    continue;
                if (_rejectMultiImageTrails && ((previous != null && AreInSequence(previous, current) && ContinuesIn(line, previous)) ||
                                                (next != null && AreInSequence(current, next) && ContinuesIn(line, next))))
                    continue;
                kept.Add(i);
            }

            if (_rejectRepeating)
                _earlierLines.AddRange(current.Lines.Select(l => new Tuple<DateTime, DetectedLine>(current.StartUtc, l)));
            return kept;
        }

        /// <summary>
        /// True when a line of the other image continues the line.
        /// </summary>
        private bool ContinuesIn(DetectedLine line, DetectedLines other)
        {
            return other.Lines.Any(l =>
            {
                var angleChange = Math.Abs(l.DirectionDegrees - line.DirectionDegrees);
                return Math.Min(angleChange, 180 - angleChange) <= _trailMaxAngleChangeDegrees && l.GapTo(line) <= _trailMaxGapPixels;
            });
        }

        private bool AreInSequence(DetectedLines earlier, DetectedLines later)
        {
            if (_forceImagesInSequence)
                return true;
            if (earlier.StartUtc == DateTime.MinValue || later.StartUtc == DateTime.MinValue)
                return false;
            var gapSeconds = (later.StartUtc - earlier.StartUtc).TotalSeconds - earlier.ExposureSeconds - _pauseBetweenImagesMilliseconds / 1000d;
            return gapSeconds <= _trailMaxImageTimeGapSeconds;
        }
    }
}

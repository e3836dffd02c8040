/*
 * Converts between sky positions (altitude and azimuth in degrees) and pixel offsets from an
 * image's zenith pixel, using a set of calibration points. CreateAltAzMapping grid-searches a
 * zenith pixel around a given optical centre, writes each (x, y, alt, az) input as a text record
 * with its pixel distance and angle from that zenith, and loads the text through SetMappingData,
 * which also accepts stored text. Once loaded, the two public converters use the New lookup
 * methods, which bracket the query between near points on either side and interpolate across them.
 * Until a load succeeds, IsInvalid stays true and the converters throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using SyvoMex.Common.Infrastructure.Exceptions;
using BitFactory.Logging;

namespace SyvoMex.Common.Infrastructure
{
    public class ImageAltAzMapper : IImageAltAzMapper
    {
        #region fields

        /// <summary>
        /// Null until SetMappingData succeeds; a failed load sets it back to null, and a successful
        /// one replaces it with a new list rather than adding to it.
        /// </summary>
        private List<ImageAltAzMappingPoint> altAzMappingPointsList;

        /// <summary>
        /// The maximum distance from the center pixel which will be considered valid when calculating image point Alt/Az.
        /// </summary>
        private int maxRadius;

        private Dictionary<System.Windows.Point, System.Windows.Point> altAzToAngleDistance;
        private Dictionary<double, Dictionary<double, System.Windows.Point>> angleDistanceToAltAz;

        #endregion

        #region constructor

        /// <summary>
        /// Starts invalid, so both converters throw CriticalImagingLoopException until
        /// SetMappingData or CreateAltAzMapping has loaded usable data.
        /// </summary>
        public ImageAltAzMapper()
        {
            this.IsInvalid = true;
            this.IsInvalidString = "No data set";
        }

        #endregion

        #region properties

        /// <summary>
        /// Set false at the start of each SetMappingData call and back to true if any parse or
        /// count check fails.
        /// </summary>
        public bool IsInvalid { get; private set; }

        /// <summary>
        /// Holds the last error message from SetMappingData; it is an empty string after a
        /// successful load.
        /// </summary>
        public string IsInvalidString { get; private set; }

        /// <summary>
        /// Returns the field itself, so callers see the same list instance the lookups read, or
        /// null after a failed load.
        /// </summary>
        public List<ImageAltAzMappingPoint> AltAzMappingPointsList
        {
            get
            {
                return this.altAzMappingPointsList;
            }
        }

        #endregion

        /// <summary>
        /// Returns the pixel offset from the zenith pixel for a sky position, or null when the
        /// position is below the horizon or outside the configured radius.
        /// </summary>
        public System.Windows.Point? GetCenterPixelOffsetsFromAltAz(double altitude, double azimuth)
        {
            if (this.IsInvalid)
            {
                throw new CriticalImagingLoopException("Image AltAz Mapping: The provided image alt/az mapping data is invalid: " + IsInvalidString);
            }

            // Negative altitude is below the horizon and has no pixel, so null is returned before
            // any lookup.
            if (altitude < 0)
            {
                return null;
            }

            // Item1 is the angle anticlockwise from vertical in degrees and Item2 the pixel
            // distance, both interpolated from the calibration points.
            Tuple<double, double> angleDistance = GetAngleAndDistanceFromAzimuthAndAltitudeNew(azimuth, altitude);
            double distance = angleDistance.Item2;
            // A maxRadius of zero or less turns this cut off; otherwise a distance of, for
            // example, 1001 with maxRadius 1000 gives null.
            if (this.maxRadius > 0 && distance > this.maxRadius)
            {
                return null;

            }

            double angle = angleDistance.Item1;
            // Rotating by -90 degrees makes angle 0 point along negative y: angle 0 with distance
            // 100 gives (0, -100), angle 90 gives (-100, 0) and angle 180 gives (0, 100).
            // VectorFromDistanceAndAngle uses the same convention.
            double angleRadians = (angle - 90) * Math.PI / 180;

            int xOffset = -(int)Math.Round(Math.Cos(angleRadians) * distance);
            int yOffset = (int)Math.Round(Math.Sin(angleRadians) * distance);

            return new System.Windows.Point(xOffset, yOffset);
        }

        /// <summary>
        /// Inverse of GetCenterPixelOffsetsFromAltAz: returns (altitude, azimuth) in degrees for a
        /// pixel offset from the zenith pixel.
        /// </summary>
        public Tuple<double, double> GetAltAzFromCenterPixelOffsets(int centerPixelOffsetX, int centerPixelOffsetY)
        {
            // The zenith pixel itself maps to altitude 90, azimuth 0 without any lookup, and this
            // answer is given even when the mapping is invalid.
            if (centerPixelOffsetY == 0 && centerPixelOffsetX == 0)
            {
                return new Tuple<double, double>(90, 0);
            }

            if (this.IsInvalid)
            {
                throw new CriticalImagingLoopException("Image AltAz Mapping: The provided image alt/az mapping data is invalid: " + IsInvalidString);
            }

            double distance = Math.Sqrt(Math.Pow(centerPixelOffsetX, 2) + Math.Pow(centerPixelOffsetY, 2));

            // Matches the convention of GetCenterPixelOffsetsFromAltAz: (-d, 0) gives 90, (0, d)
            // gives 180, (d, 0) gives 270 and (0, -d) gives 360, so results lie in (0, 360] and
            // straight up is 360 rather than 0.
            double angle = 180 + (Math.Atan2(centerPixelOffsetX, centerPixelOffsetY) * 180 / Math.PI);

            return GetAltitudeAndAzimuthFromAngleAndDistanceNew(angle, distance);
        }

        /// <summary>
        /// Parses records of the form alt,az,x,y,distance,angle separated by semicolons, the layout
        /// CreateAltAzMappingStrings writes, and sets the list and validity state from the result.
        /// </summary>
        public void SetMappingData(string imageAltAzMappingPoints, int maxDistanceFromCenter)
        {
            this.IsInvalid = false;

            string errorString = string.Empty;

            // Stored even when the data turns out invalid; it is read only by
            // GetCenterPixelOffsetsFromAltAz.
            maxRadius = maxDistanceFromCenter;

            // Parsing still goes ahead after this: an empty string splits into one empty record,
            // indexing it throws, the catch replaces this message, and the point-count check below
            // replaces it again. A null string fails at Split and ends with the same point-count
            // message.
            if (string.IsNullOrWhiteSpace(imageAltAzMappingPoints))
            {
                errorString = "The supplied mapping data points were empty.";
            }

            List<ImageAltAzMappingPoint> newList = new List<ImageAltAzMappingPoint>();

            try
            {
                // The separators are fixed characters and all numbers use InvariantCulture, so a
                // decimal separator can never be a comma that would split a record.
                string[] mappingPoints = imageAltAzMappingPoints.Split(';');

                foreach (string pointString in mappingPoints)
                {
                    string[] values = pointString.Split(',');

                    // A short record still falls through to the indexing below, which throws and
                    // moves control to the catch, so the message that remains is the exception's.
                    if (values.Length != 6)
                    {
                        errorString = "The supplied mapping point data is invalid.";
                    }

                    // Pixel coordinates are parsed as doubles and then truncated toward zero, so
                    // "12.9" becomes 12.
                    int x = (int)Convert.ToDouble(values[2], CultureInfo.InvariantCulture);
                    int y = (int)Convert.ToDouble(values[3], CultureInfo.InvariantCulture);
                    double alt = Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
                    double az = Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
                    double distFromCenter = Convert.ToDouble(values[4], CultureInfo.InvariantCulture);
                    double angleFromVertical = Convert.ToDouble(values[5], CultureInfo.InvariantCulture);

                    // Constructor arguments go in the order x, y, alt, az, distance, angle, which
                    // differs from the field order in the text.
                    newList.Add(new ImageAltAzMappingPoint(x, y, alt, az, distFromCenter, angleFromVertical));
                }
            }
            catch (Exception ex)
            {
                // Any exception stops parsing at the failing record; points added before it stay
                // in newList but are discarded below because errorString is now set.
                errorString = "An error occurred: " + ex.Message;
            }

            // Runs last, so with fewer than four parsed points this message overrides any earlier
            // one.
            if (newList.Count < 4)
            {
                errorString = "The supplied azimuth mapping data did not contain enough data points. Minimum is 4.";
            }

            // The list and the message are set together so a caller never sees a new list with an
            // old error, or the reverse.
            if (!string.IsNullOrWhiteSpace(errorString))
            {
                this.IsInvalid = true;
                this.IsInvalidString = errorString;
                this.altAzMappingPointsList = null;
            }
            else
            {
                this.altAzMappingPointsList = newList;
                this.IsInvalidString = string.Empty;
            }
        }

        /// <summary>
        /// Fits the zenith pixel, builds the mapping text, loads it, and returns whether the load
        /// left the mapper valid. Both out values are set even when it returns false, so callers
        /// can inspect the text that failed.
        /// </summary>
        public bool CreateAltAzMapping(System.Windows.Point opticalCenter, int maxDistanceFromCenter, List<Tuple<int, int, double, double>> inputPointsXyAltAz, int iterationCount, out System.Windows.Point fittedZenithPoint, out string altAzMappingPoints)
        {
            // iterationCount is the approximate number of candidate zenith pixels tried, not a
            // loop count; see FitZenithPoint.
            fittedZenithPoint = this.FitZenithPoint(opticalCenter, inputPointsXyAltAz, iterationCount);

            this.CreateAltAzMappingStrings(fittedZenithPoint, inputPointsXyAltAz, out altAzMappingPoints);

            // Going through SetMappingData applies the same rounding and validation to fitted data
            // as to stored text, so fewer than four input points give false.
            this.SetMappingData(altAzMappingPoints, maxDistanceFromCenter);
            if(this.IsInvalid)
            {
                return false;
            }

            return true;
        }

        #region private methods

        /// <summary>
        /// Writes one record per input point with alt and az rounded to two decimals, the raw pixel
        /// x and y, and the pixel distance and angle from the zenith rounded to two decimals. An
        /// empty input list gives an empty string.
        /// </summary>
        private void CreateAltAzMappingStrings(System.Windows.Point zenithPoint, List<Tuple<int, int, double, double>> inputPointsXyAltAz, out string altAzMappingPoints)
        {
            altAzMappingPoints = string.Empty;

            foreach (var inputPoint in inputPointsXyAltAz)
            {
                Tuple<double, double> pixelDistanceAndAngle = GetPixelDistanceAndAngleFromVerticalForPoint(new System.Windows.Point(inputPoint.Item1, inputPoint.Item2), zenithPoint);

                // The helper returns distance first and angle second, the reverse of the order the
                // converters use.
                altAzMappingPoints += FormattableString.Invariant($"{Math.Round(inputPoint.Item3,2)},{Math.Round(inputPoint.Item4,2)},{inputPoint.Item1},{inputPoint.Item2},{Math.Round(pixelDistanceAndAngle.Item1,2)},{Math.Round(pixelDistanceAndAngle.Item2,2)};");
            }

            // Removes only the trailing separator, so the text splits into exactly one record per
            // point.
            altAzMappingPoints = altAzMappingPoints.TrimEnd(';');
        }


        /// <summary>
        /// Exhaustive grid search over whole-pixel offsets from the optical centre, keeping the
        /// candidate whose pixel angles best match the catalogue azimuths. Each candidate costs one
        /// pass over every pair of input points.
        /// </summary>
        private System.Windows.Point FitZenithPoint(System.Windows.Point opticalCenter, List<Tuple<int, int, double, double>> inputPointsXyAltAz, int fitZenithMaxSteps)
        {
            System.Windows.Point bestFitZenithPoint = opticalCenter;
            double angleFitScore = double.MaxValue;
            // The square root is truncated before the integer halving: 400 gives 20 / 2 = 10, so
            // offsets run from -10 to 9 on each axis (400 candidates). Any value below 4 gives 0
            // steps and returns the optical centre unchanged.
            int maxSteps = (int)Math.Sqrt(fitZenithMaxSteps) / 2;

            for (int i = -maxSteps; i < maxSteps; i++)
            {
                for (int j = -maxSteps; j < maxSteps; j++)
                {
                    System.Windows.Point zenithPoint = new System.Windows.Point(opticalCenter.X + i, opticalCenter.Y + j);
                    double testAngleFitScore = this.FitInputPointAngles(zenithPoint, inputPointsXyAltAz);
                    // The comparison is strict, so on equal scores the first candidate in loop
                    // order is kept.
                    if (testAngleFitScore < angleFitScore)
                    {
                        angleFitScore = testAngleFitScore;
                        bestFitZenithPoint = zenithPoint;
                    }
                }
            }
            return bestFitZenithPoint;
        }
        /// <summary>
        /// Scores a candidate zenith by summing, over every pair of points, how far their
        /// difference in pixel angle around the zenith differs from their difference in azimuth;
        /// zero means the angles agree exactly.
        /// </summary>
        private double FitInputPointAngles(System.Windows.Point zenithPoint, List<Tuple<int, int, double, double>> inputPointsXyAltAz)
        {
            Tuple<double, double>[] pointOffsetAnglesAltAz = new Tuple<double, double>[inputPointsXyAltAz.Count];
            for (int i = 0; i < inputPointsXyAltAz.Count; i++)
            {
                Tuple<int, int, double, double> pathAltAz = inputPointsXyAltAz[i];


                // Truncates toward zero, so a fractional optical centre gives whole-pixel
                // distances.
                int xDist = (int)(pathAltAz.Item1 - zenithPoint.X);
                int yDist = (int)(pathAltAz.Item2 - zenithPoint.Y);
                // This angle lacks the 180-degree offset used in
                // GetPixelDistanceAndAngleFromVerticalForPoint, but the score uses only
                // differences taken modulo 360, so a constant offset does not change it.
                double angle = Math.Atan2(xDist, yDist) / (Math.PI / 180);

                if (angle < 0)
                {
                    angle += 360;
                }

                // Item1 is the catalogue azimuth and Item2 the pixel angle around the candidate
                // zenith.
                pointOffsetAnglesAltAz[i] = new Tuple<double, double>(pathAltAz.Item4, angle);
            }

            double fitScore = 0;

            // Each unordered pair is visited once: for n points there are n(n-1)/2 terms.
            for (int i = 0; i < pointOffsetAnglesAltAz.Length - 1; i++)
            {
                for (int j = i + 1; j < pointOffsetAnglesAltAz.Length; j++)
                {
                    double azDiff = GetAngleDifference(pointOffsetAnglesAltAz[i].Item1, pointOffsetAnglesAltAz[j].Item1);
                    // Both differences come from GetAngleDifference, so for azimuths 10 and 350
                    // (difference 20) against pixel angles 15 and 350 (difference 25) the term is
                    // 5.
                    double angleDiff = Math.Abs(GetAngleDifference(pointOffsetAnglesAltAz[i].Item2, pointOffsetAnglesAltAz[j].Item2) - azDiff);

                    fitScore += angleDiff;
                }
            }

            return fitScore;
        }

        /// <summary>
        /// Returns (angleOne - angleTwo) modulo 360 in the range (0, 360]: (10, 350) gives 20,
        /// (350, 10) gives 340, and equal angles give 360 rather than 0.
        /// </summary>
        private double GetAngleDifference(double angleOne, double angleTwo)
        {
            if (angleOne > angleTwo)
            {
                return angleOne - angleTwo;
            }
            else
            {
                return 360 + angleOne - angleTwo;
            }
        }

        /// <summary>
        /// Returns (pixel distance, angle anticlockwise from vertical) for a point relative to the
        /// zenith pixel, with the angle in [0, 360).
        /// </summary>
        private Tuple<double, double> GetPixelDistanceAndAngleFromVerticalForPoint(System.Windows.Point inputPoint, System.Windows.Point zenithPoint)
        {
            double xDistance = inputPoint.X - zenithPoint.X;
            double yDistance = inputPoint.Y - zenithPoint.Y;

            double distance = Math.Sqrt((xDistance) * (xDistance) + yDistance * yDistance);

            // Same convention as GetAltAzFromCenterPixelOffsets; an offset straight up gives 360,
            // which the next line folds to 0.
            double angle = (180 + Math.Atan2(xDistance, yDistance) * 180 / Math.PI);
            angle = angle >= 360 ? angle - 360 : angle;

            return new Tuple<double, double>(distance, angle);
        }

        private Tuple<double, double> GetAltitudeAndAzimuthFromAngleAndDistance(double angleFromVertical, double pixelDistanceFromCenter)
        {
            SortedDictionary<double, ImageAltAzMappingPoint> clockwiseList = new SortedDictionary<double, ImageAltAzMappingPoint>();
            SortedDictionary<double, ImageAltAzMappingPoint> antiClockwiseList = new SortedDictionary<double, ImageAltAzMappingPoint>();

            foreach (var point in this.altAzMappingPointsList)
            {
                if (point.AngleAntiClockwiseFromVertical <= angleFromVertical)
                {
                    double diff = angleFromVertical - point.AngleAntiClockwiseFromVertical;
                    clockwiseList.Add(diff, point);
                    antiClockwiseList.Add(360 - diff, point);
                }
                else
                {
                    double diff = point.AngleAntiClockwiseFromVertical - angleFromVertical;
                    clockwiseList.Add(360 - diff, point);
                    antiClockwiseList.Add(diff, point);
                }
            }

            ImageAltAzMappingPoint firstPoint = null;
            ImageAltAzMappingPoint secondPoint = null;

            for (int h = 90; h <= 180; h += 90)
            {
                for (int j = 50; j <= 10000; j += 50)
                {
                    foreach (var kvp in clockwiseList)
                    {
                        double diff = Math.Abs(pixelDistanceFromCenter - kvp.Value.PixelDistanceFromCenter);
                        if (firstPoint == null)
                        {
                            if (diff < j && kvp.Key < h)
                            {
                                firstPoint = kvp.Value;
                                break;
                            }
                        }
                    }

                    foreach (var kvp in antiClockwiseList)
                    {
                        double diff = Math.Abs(pixelDistanceFromCenter - kvp.Value.PixelDistanceFromCenter);
                        if (secondPoint == null)
                        {
                            if (diff < j && kvp.Key < h)
                            {
                                secondPoint = kvp.Value;
                                break;
                            }
                        }
                    }

                    if (firstPoint != null && secondPoint != null)
                    {
                        break;
                    }
                }

                if (firstPoint != null && secondPoint != null)
                {
                    break;
                }
            }

            if (firstPoint != null && secondPoint != null)
            {
                double angleOne = firstPoint.AngleAntiClockwiseFromVertical;
                double azOne = firstPoint.Az;
                double angleTwo = secondPoint.AngleAntiClockwiseFromVertical;
                double azTwo = secondPoint.Az;

                if (azOne > azTwo)
                {
                    azOne = -(360 - azOne);
                }

                if (angleOne > angleTwo)
                {
                    angleOne = -(360 - angleOne);
                }

                double angleDif = angleTwo - angleOne;
                double azDiff = azTwo - azOne;

                double numDegreesFromAngleOne = Math.Abs(angleOne - angleFromVertical);
                numDegreesFromAngleOne = numDegreesFromAngleOne > 360 ? numDegreesFromAngleOne - 360 : numDegreesFromAngleOne;

                double azAtAnblge = (azDiff / angleDif * numDegreesFromAngleOne) + azOne;
                azAtAnblge = azAtAnblge < 0 ? azAtAnblge + 360 : azAtAnblge;
                azAtAnblge = azAtAnblge >= 360 ? azAtAnblge - 360 : azAtAnblge;

                double firstPointDistance = Math.Abs(firstPoint.PixelDistanceFromCenter - pixelDistanceFromCenter);
                double secondPointDistance = Math.Abs(secondPoint.PixelDistanceFromCenter - pixelDistanceFromCenter);
                ImageAltAzMappingPoint closerPoint = firstPointDistance < secondPointDistance ? firstPoint : secondPoint;

                return new Tuple<double, double>((90 - ((90 - closerPoint.Alt) / closerPoint.PixelDistanceFromCenter * pixelDistanceFromCenter)), azAtAnblge);
            }

            throw new CriticalImagingLoopException("Image Alt Az Mapping Service: Could not determine point azimuth.");
        }

        private Tuple<double, int> GetAngleAndDistanceFromAzimuthAndAltitude(double azimuth, double altitude)
        {
            SortedDictionary<double, ImageAltAzMappingPoint> clockwiseList = new SortedDictionary<double, ImageAltAzMappingPoint>();
            SortedDictionary<double, ImageAltAzMappingPoint> antiClockwiseList = new SortedDictionary<double, ImageAltAzMappingPoint>();

            foreach (var point in this.altAzMappingPointsList)
            {
                if (point.Az <= azimuth)
                {
                    double diff = azimuth - point.Az;
                    clockwiseList.Add(diff, point);
                    antiClockwiseList.Add(360 - diff, point);
                }
                else
                {
                    double diff = point.Az - azimuth;
                    clockwiseList.Add(360 - diff, point);
                    antiClockwiseList.Add(diff, point);
                }
            }

            ImageAltAzMappingPoint firstPoint = null;
            ImageAltAzMappingPoint secondPoint = null;

            for (int h = 90; h <= 180; h += 90)
            {
                for (int j = 15; j <= 90; j += 15)
                {
                    foreach (var kvp in clockwiseList)
                    {
                        double diff = Math.Abs(altitude - kvp.Value.Alt);
                        if (firstPoint == null)
                        {
                            if (diff < j && kvp.Key < h)
                            {
                                firstPoint = kvp.Value;
                            }
                        }
                    }

                    foreach (var kvp in antiClockwiseList)
                    {
                        double diff = Math.Abs(altitude - kvp.Value.Alt);
                        if (secondPoint == null)
                        {
                            if (diff < j && kvp.Key < h)
                            {
                                secondPoint = kvp.Value;
                            }
                        }
                    }

                    if (firstPoint != null && secondPoint != null)
                    {
                        break;
                    }
                }

                if (firstPoint != null && secondPoint != null)
                {
                    break;
                }
            }

            if (firstPoint != null && secondPoint != null)
            {
                double angleOne = firstPoint.AngleAntiClockwiseFromVertical;
                double azOne = firstPoint.Az;
                double angleTwo = secondPoint.AngleAntiClockwiseFromVertical;
                double azTwo = secondPoint.Az;

                if (azOne > azTwo)
                {
                    azOne = -(360 - azOne);
                }

                if (angleOne > angleTwo)
                {
                    angleOne = -(360 - angleOne);
                }

                double angleDif = angleTwo - angleOne;
                double azDiff = azTwo - azOne;

                double numDegreesFromAngleOne = Math.Abs(azOne - azimuth);
                numDegreesFromAngleOne = numDegreesFromAngleOne > 360 ? numDegreesFromAngleOne - 360 : numDegreesFromAngleOne;

                double angle = (angleDif / azDiff * numDegreesFromAngleOne) + angleOne;
                angle = angle < 0 ? angle + 360 : angle;
                angle = angle >= 360 ? angle - 360 : angle;

                double firstPointDistance = Math.Abs(firstPoint.Alt - altitude);
                double secondPointDistance = Math.Abs(secondPoint.Alt - altitude);
                ImageAltAzMappingPoint closerPoint = firstPointDistance < secondPointDistance ? firstPoint : secondPoint;

                int pixelDist = (int)Math.Round(((closerPoint.PixelDistanceFromCenter / (90 - closerPoint.Alt)) * (90 - altitude)));

                return new Tuple<double, int>(angle, pixelDist);
            }

            throw new CriticalImagingLoopException("Image Alt Az Mapping Service: Could not determine point azimuth.");
        }

        /// <summary>
        /// Maps (azimuth, altitude) to (angle from vertical, pixel distance) by interpolating the
        /// angle between one calibration point on each side of the query azimuth and scaling
        /// distance by one point's pixels per degree of zenith distance.
        /// </summary>
        private Tuple<double, double> GetAngleAndDistanceFromAzimuthAndAltitudeNew(double azimuth, double altitude)
        {
            ImageAltAzMappingPoint clockwisebestPoint1 = null;
            ImageAltAzMappingPoint clockwisebestPoint2 = null;
            ImageAltAzMappingPoint counterclockwisebestPoint1 = null;
            ImageAltAzMappingPoint counterclockwisebestPoint2 = null;

            double clockwiseDist1 = double.MaxValue;
            double counterClockwiseDist1 = double.MaxValue;

            ImageAltAzMappingPoint closestPoint = null;
            // Points whose azimuth is within 45 degrees of the query compete to supply the
            // distance scale, and the one closest in altitude wins.
            double maxDiff = 45;
            double closestDist = double.MaxValue;

            // Places the query on a polar plot with zenith distance (90 - altitude) as radius and
            // azimuth as angle, so v2.Length below is the separation in degrees, in whole units
            // because VectorFromDistanceAndAngle rounds.
            Vector v = VectorFromDistanceAndAngle(90 - altitude, azimuth);

            foreach (var point in this.AltAzMappingPointsList)
            {
                Vector v2 = Vector.Subtract(v, VectorFromDistanceAndAngle(90 - point.Alt, point.Az));

                // Plain difference with no wrap: azimuths 5 and 355 differ by 350 here, and the
                // side tests below use a value above 180 to detect the wrap.
                var azDiff = Math.Abs(azimuth - point.Az);
                var altDiff = Math.Abs(altitude - point.Alt);

                if (azDiff < maxDiff && altDiff < closestDist)
                {
                    closestPoint = point;
                    closestDist = altDiff;
                }

                if (v2.Length < clockwiseDist1)
                {
                    // Lower side, wrap included: for query 10 a point at 350 qualifies (340 > 180
                    // and above the query). A point exactly 180 away falls on neither side, and
                    // one at the same azimuth falls only on the upper side.
                    if ((point.Az < azimuth && azDiff < 180) || (point.Az > azimuth && azDiff > 180))
                    {
                        clockwisebestPoint1 = point;
                        clockwiseDist1 = v2.Length;
                    }
                }

                if (v2.Length < counterClockwiseDist1)
                {
                    if ((point.Az >= azimuth && azDiff < 180) || (point.Az < azimuth && azDiff > 180))
                    {
                        counterclockwisebestPoint1 = point;
                        counterClockwiseDist1 = v2.Length;
                    }
                }

                // These two track the smallest and largest azimuth in the list for the fallbacks
                // below.
                if (clockwisebestPoint2 == null || point.Az < clockwisebestPoint2.Az)
                {
                    clockwisebestPoint2 = point;
                }

                if (counterclockwisebestPoint2 == null || point.Az > counterclockwisebestPoint2.Az)
                {
                    counterclockwisebestPoint2 = point;
                }
            }

            // With no point on the lower side, the highest-azimuth point stands in for it, and the
            // lowest stands in for an empty upper side.
            if (clockwisebestPoint1 == null)
            {
                clockwisebestPoint1 = counterclockwisebestPoint2;
            }

            if (counterclockwisebestPoint1 == null)
            {
                counterclockwisebestPoint1 = clockwisebestPoint2;
            }

            double angleOne = clockwisebestPoint1.AngleAntiClockwiseFromVertical;
            double azOne = clockwisebestPoint1.Az;
            double angleTwo = counterclockwisebestPoint1.AngleAntiClockwiseFromVertical;
            double azTwo = counterclockwisebestPoint1.Az;

            // Unwraps across north before interpolating. With a lower point at az 350, angle 10,
            // an upper point at az 20, angle 40, and a query of 5: azOne becomes -10, both
            // differences are 30, the offset is 15, and the angle is 25.
            if (azOne > azTwo)
            {
                azOne = -(360 - azOne);
            }

            if (angleOne > angleTwo)
            {
                angleOne = -(360 - angleOne);
            }

            double angleDif = angleTwo - angleOne;
            double azDiff2 = azTwo - azOne;

            double numDegreesFromAngleOne = Math.Abs(azOne - azimuth);
            // Compensates for the query not being unwrapped: azOne -10 and query 355 give 365,
            // folded to 5, the correct distance from 350.
            numDegreesFromAngleOne = numDegreesFromAngleOne > 360 ? numDegreesFromAngleOne - 360 : numDegreesFromAngleOne;

            double angle = (angleDif / azDiff2 * numDegreesFromAngleOne) + angleOne;
            // Brings any result above -360 back into [0, 360).
            angle = (angle + 360) % 360;

            // Without a near point in the 45-degree window, whichever bracketing point is closer
            // in altitude supplies the scale.
            if (closestPoint == null)
            {
                double firstPointDistance = Math.Abs(clockwisebestPoint1.Alt - altitude);
                double secondPointDistance = Math.Abs(counterclockwisebestPoint1.Alt - altitude);
                closestPoint = firstPointDistance < secondPointDistance ? clockwisebestPoint1 : counterclockwisebestPoint1;
            }

            // A point at altitude 30 that is 600 pixels out gives 10 pixels per degree, so a query
            // at altitude 45 lands 450 pixels from the zenith.
            double pixelDist = closestPoint.PixelDistanceFromCenter / (90 - closestPoint.Alt) * (90 - altitude);
            return new Tuple<double, double>(angle, pixelDist);
        }

        /// <summary>
        /// Mirror of GetAngleAndDistanceFromAzimuthAndAltitudeNew in pixel space: brackets by the
        /// points' angle from vertical, interpolates azimuth across that angle, and scales pixel
        /// distance back to altitude through one point.
        /// </summary>
        private Tuple<double, double> GetAltitudeAndAzimuthFromAngleAndDistanceNew(double angleFromVertical, double pixelDistanceFromCenter)
        {
            ImageAltAzMappingPoint clockwisebestPoint1 = null;
            ImageAltAzMappingPoint clockwisebestPoint2 = null;
            ImageAltAzMappingPoint counterclockwisebestPoint1 = null;
            ImageAltAzMappingPoint counterclockwisebestPoint2 = null;

            double clockwiseDist1 = double.MaxValue;
            double counterClockwiseDist1 = double.MaxValue;

            ImageAltAzMappingPoint closestPoint = null;
            double maxDiff = 45;
            double closestDist = double.MaxValue;

            // Radius is the pixel distance, so v2.Length is a pixel separation between the query
            // and each point.
            Vector v = VectorFromDistanceAndAngle(pixelDistanceFromCenter, angleFromVertical);

            foreach (var point in this.AltAzMappingPointsList)
            {
                Vector v2 = Vector.Subtract(v, VectorFromDistanceAndAngle(point.PixelDistanceFromCenter, point.AngleAntiClockwiseFromVertical));

                // Despite its name, this is the unwrapped difference in angle from vertical; it
                // feeds the 45-degree window and the side tests exactly as the azimuth difference
                // does in the other lookup.
                var azDiff = Math.Abs(angleFromVertical - point.AngleAntiClockwiseFromVertical);
                var distAnglDiff = Math.Abs(pixelDistanceFromCenter - point.PixelDistanceFromCenter);

                if (azDiff < maxDiff && distAnglDiff < closestDist)
                {
                    closestPoint = point;
                    closestDist = distAnglDiff;
                }

                if (v2.Length < clockwiseDist1)
                {
                    // Lower and upper sides are decided by angle from vertical, with the same wrap
                    // test and the same 180-degree and equal-angle edge cases as in the azimuth
                    // lookup.
                    if ((point.AngleAntiClockwiseFromVertical < angleFromVertical && azDiff < 180) || (point.AngleAntiClockwiseFromVertical > angleFromVertical && azDiff > 180))
                    {
                        clockwisebestPoint1 = point;
                        clockwiseDist1 = v2.Length;
                    }
                }

                if (v2.Length < counterClockwiseDist1)
                {
                    if ((point.AngleAntiClockwiseFromVertical >= angleFromVertical && azDiff < 180) || (point.AngleAntiClockwiseFromVertical < angleFromVertical && azDiff > 180))
                    {
                        counterclockwisebestPoint1 = point;
                        counterClockwiseDist1 = v2.Length;
                    }
                }

                if (clockwisebestPoint2 == null || point.AngleAntiClockwiseFromVertical < clockwisebestPoint2.AngleAntiClockwiseFromVertical)
                {
                    clockwisebestPoint2 = point;
                }

                if (counterclockwisebestPoint2 == null || point.AngleAntiClockwiseFromVertical > counterclockwisebestPoint2.AngleAntiClockwiseFromVertical)
                {
                    counterclockwisebestPoint2 = point;
                }
            }

            // Highest-angle and lowest-angle points stand in for an empty side, as in the azimuth
            // lookup.
            if (clockwisebestPoint1 == null)
            {
                clockwisebestPoint1 = counterclockwisebestPoint2;
            }

            if (counterclockwisebestPoint1 == null)
            {
                counterclockwisebestPoint1 = clockwisebestPoint2;
            }

            double angleOne = clockwisebestPoint1.AngleAntiClockwiseFromVertical;
            double azOne = clockwisebestPoint1.Az;
            double angleTwo = counterclockwisebestPoint1.AngleAntiClockwiseFromVertical;
            double azTwo = counterclockwisebestPoint1.Az;

            if (azOne > azTwo)
            {
                azOne = -(360 - azOne);
            }

            if (angleOne > angleTwo)
            {
                angleOne = -(360 - angleOne);
            }

            double angleDif = angleTwo - angleOne;

            // Measured from the possibly unwrapped angleOne; a value above 360 is folded once, as
            // in the azimuth lookup.
            double numDegreesFromAngleOne = Math.Abs(angleOne - angleFromVertical);
            numDegreesFromAngleOne = numDegreesFromAngleOne > 360 ? numDegreesFromAngleOne - 360 : numDegreesFromAngleOne;

            double azDiff2 = (azTwo - azOne);

            // Linear interpolation of azimuth: angleOne -10, angleTwo 20, azOne 80, azTwo 110 and
            // a query at angle 5 give an offset of 15 and an azimuth of 95.
            double az = (azDiff2 / angleDif * numDegreesFromAngleOne) + azOne;
            az = (az + 360) % 360;

            if (closestPoint == null)
            {
                double firstPointDistance = Math.Abs(clockwisebestPoint1.PixelDistanceFromCenter - pixelDistanceFromCenter);
                double secondPointDistance = Math.Abs(counterclockwisebestPoint1.PixelDistanceFromCenter - pixelDistanceFromCenter);
                closestPoint = firstPointDistance < secondPointDistance ? clockwisebestPoint1 : counterclockwisebestPoint1;
            }

            // A point at altitude 30 that is 600 pixels out gives 0.1 degrees per pixel, so 450
            // pixels from the zenith maps to altitude 90 - 45 = 45.
            return new Tuple<double, double>(90 - ((90 - closestPoint.Alt) / closestPoint.PixelDistanceFromCenter * pixelDistanceFromCenter), az);
        }

        #endregion

        /// <summary>
        /// Shared polar-to-vector helper using the same rotation as GetCenterPixelOffsetsFromAltAz:
        /// distance 10 at angle 0 gives (0, -10) and at angle 90 gives (-10, 0).
        /// </summary>
        private static Vector VectorFromDistanceAndAngle(double distance, double angle)
        {
            double angleRadians = (angle - 90) * Math.PI / 180;

            // Both components are rounded to whole numbers, so separations measured with these
            // vectors can be off by up to about one unit per axis.
            int xOffset = -(int)Math.Round(Math.Cos(angleRadians) * distance);
            int yOffset = (int)Math.Round(Math.Sin(angleRadians) * distance);

            return new System.Windows.Vector(xOffset, yOffset);
        }
    }
}

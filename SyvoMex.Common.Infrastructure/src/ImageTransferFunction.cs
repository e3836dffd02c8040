/*
 * Maps between pixel offsets from the image centre and sky altitude/azimuth, using a lens profile
 * supplied as text. The constructor parses a radial table of zenith-angle/pixel-distance pairs,
 * plus an optional azimuth correction table, into sorted dictionaries. A parse failure only sets
 * the invalid flag and message; both mapping methods then throw CriticalImagingLoopException. Each
 * direction finds the two table rows that bracket its input and interpolates linearly between
 * them, then turns the direction from the centre into an azimuth rotated by the north angle. The
 * correction table is used only when mapping sky to pixels.
 */
using SyvoMex.Common.Infrastructure.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace SyvoMex.Common.Infrastructure
{
    public class ImageTransferFunction : IImageAltAzMapper
    {
        /// <summary>
        /// Degrees that rotate the angle measured in the image into an azimuth. Results land in 0
        /// to 360 only when this value is itself in that range, because each method wraps just
        /// once.
        /// </summary>
        private readonly double northAngleAdjustment;

        /// <summary>
        /// Altitude in degrees, ascending, mapped to distance from the centre in pixels. It is null
        /// when parsing failed; otherwise it always holds altitude 90 at the distance given, or 0.
        /// The bracket searches assume distances fall as altitude rises.
        /// </summary>
        private readonly SortedDictionary<double, double>
            transferFunctionValues;
        

        /// <summary>
        /// Azimuth in degrees mapped to a correction in degrees. It is null when no correction
        /// string was given or that string failed to parse.
        /// </summary>
        private readonly SortedDictionary<double, double> transferFunctionAngleCorrectionValues;
        private bool isInvalid;
        private string isInvalidString;

        public ImageTransferFunction(string transferFunctionValuesString, string transferFunctionAngleCorrectionString,
            double northAngleAdjustment)
        {
            this.northAngleAdjustment = northAngleAdjustment;
            transferFunctionValues = GetTransferFunctionValuesFromString(transferFunctionValuesString);
            // This runs even when the first parse failed. If both parses fail, IsInvalidString
            // holds this second message.
            transferFunctionAngleCorrectionValues =
                GetTransferFunctionAngleCorrectionValuesFromString(transferFunctionAngleCorrectionString);
        }

        public bool IsInvalid
        {
            get { return isInvalid; }
        }

        public string IsInvalidString
        {
            get { return isInvalidString; }
        }

        public Tuple<double, double> GetAltAzFromCenterPixelOffsets(int centerPixelOffsetX, int centerPixelOffsetY)
        {
            // The centre is answered before the validity check, so even an invalid instance
            // returns altitude 90, azimuth 0 here.
            if (centerPixelOffsetY == 0 && centerPixelOffsetX == 0)
            {
                return new Tuple<double, double>(90,0);
            }

            if (isInvalid)
            {
                throw new CriticalImagingLoopException("ImageTransferFunction: The provided image optics transfer function is invalid.");
            }

            var radialDist = Math.Sqrt(Math.Pow(centerPixelOffsetX, 2) +
                                       Math.Pow(centerPixelOffsetY, 2));

            double? beforeAlt = null;
            double? beforeRad = null;
            double? afterAlt = null;
            double? afterRad = null;
            // Walks altitudes upward, which means distances downward. "Before" ends as the last
            // row farther out than the point, and "after" as the first row at or inside it.
            // Example: with rows 0→1000 and 90→0 and a distance of 500, before is (0, 1000) and
            // after is (90, 0).
            foreach (var tfEntry in transferFunctionValues)
            {
                
                    if (tfEntry.Value <= radialDist)
                    {
                        afterAlt = tfEntry.Key;
                        afterRad = tfEntry.Value;
                        break;
                    }
                    beforeAlt = tfEntry.Key;
                    beforeRad = tfEntry.Value;
                
            }

            // Returns null when the point lies at or beyond the outermost row (the loop then
            // breaks on its first row) or when no row lies inside the point.
            if (!beforeAlt.HasValue || !afterAlt.HasValue)
            {
                return null;
            }

            // Linear interpolation on distance. With the rows above, 90 − ((0 − 90)/(0 −
            // 1000))·(500 − 0) = 45 degrees. The result is rounded through float.
            var altitude = (float)(afterAlt.Value - ((beforeAlt.Value - afterAlt.Value) / (afterRad.Value - beforeRad.Value)) * (radialDist - afterRad.Value));

            // Atan2 takes x first, so the angle is measured from the +y axis, and this value stays
            // in 0 to 360. Offsets (0,−10), (10,0) and (0,10) give 0, 90 and 180 here. With a
            // north adjustment of 0 they come out as azimuth 0, 270 and 180.
            var adjustedAzimuth = 180 - Math.Atan2(centerPixelOffsetX, centerPixelOffsetY) * 180 / Math.PI;
            var azimuth = northAngleAdjustment - adjustedAzimuth;

            azimuth = azimuth < 0 ? 360 + azimuth : azimuth;

            return new Tuple<double, double>(altitude,azimuth);
        }

        public Point? GetCenterPixelOffsetsFromAltAz(double altitude, double azimuth)
        {
            if (isInvalid)
            {
                throw new CriticalImagingLoopException("ImageTransferFunction: The provided image optics transfer function is invalid.");
            }
            double? beforeAlt = null;
            double? beforeRad = null;
            double? afterAlt = null;
            double? afterRad = null;
            foreach (var tfEntry in transferFunctionValues)
            {
                // Unlike the method above, this search tests the key. "After" is the first row at
                // or above the requested altitude. Asking for exactly the lowest row's altitude,
                // or for more than 90, therefore returns null.
                if (tfEntry.Key >= altitude)
                {
                    afterAlt = tfEntry.Key;
                    afterRad = tfEntry.Value;
                    break;
                }
                beforeAlt = tfEntry.Key;
                beforeRad = tfEntry.Value;
            }

            if (!beforeAlt.HasValue || !afterAlt.HasValue)
            {
                return null;
            }

            // The inverse of the interpolation above. Altitude 45 with rows 0→1000 and 90→0 gives
            // (1000/90)·45 + 0 = 500 pixels.
            var radialDist =
                (float)
                    (((beforeRad.Value - afterRad.Value)/(afterAlt.Value - beforeAlt.Value))*(afterAlt.Value - altitude) +
                     afterRad);

            var adjustedAzimuth = azimuth - northAngleAdjustment;

            adjustedAzimuth = adjustedAzimuth < 0 ? adjustedAzimuth + 360 : adjustedAzimuth;

            if (transferFunctionAngleCorrectionValues != null)
            {
                adjustedAzimuth = CorrectAdjustedAzimuth(adjustedAzimuth);
            } 

            // Each branch measures theta from the nearest axis and then applies that quadrant's
            // signs. An angle of 270 maps to (r, 0), 180 to (0, r), 90 to (−r, 0) and 0 to (0,
            // −r), which matches the forward method. The int cast truncates toward zero before the
            // sign is applied.
            if (adjustedAzimuth >= 270)
            {
                var theta = (adjustedAzimuth - 270)*(2*Math.PI)/360;
                var x = (int) (Math.Cos(theta)*radialDist);
                var y = -((int) (Math.Sin(theta)*radialDist));

                return new Point(x, y);
            }

            if (adjustedAzimuth >= 180)
            {
                var theta = (270 - adjustedAzimuth)*(2*Math.PI)/360;
                var x = (int) (Math.Cos(theta)*radialDist);
                var y = (int) (Math.Sin(theta)*radialDist);

                return new Point(x, y);
            }

            if (adjustedAzimuth >= 90)
            {
                var theta = (adjustedAzimuth - 90)*(2*Math.PI)/360;
                var x = -((int) (Math.Cos(theta)*radialDist));
                var y = (int) (Math.Sin(theta)*radialDist);

                return new Point(x, y);
            }
            else
            {
                var theta = (90 - adjustedAzimuth) * (2 * Math.PI) / 360;
                var x = -((int)(Math.Cos(theta) * radialDist));
                var y = -((int)(Math.Sin(theta) * radialDist));

                return new Point(x, y);
            }
            
        }

        /// <summary>
        /// Interpolates a correction from the table and subtracts it. The table is treated as
        /// circular, so a lookup past the last key or before the first key pairs with a row wrapped
        /// by 360 degrees.
        /// </summary>
        private double CorrectAdjustedAzimuth(double adjustedAzimuth)
        {
            double? beforeAzimuth = null;
            double? beforeCorrection = null;
            double? afterAzimuth = null;
            double? afterCorrection = null;

            // Keys are looked up at 360 minus the rotated azimuth, so an input of 90 is looked up
            // at 270.
            var azimuthToFind = 360 - adjustedAzimuth;

            foreach (var tfAzEntry in transferFunctionAngleCorrectionValues)
            {
                if (azimuthToFind < tfAzEntry.Key)
                {
                    afterAzimuth = tfAzEntry.Key;
                    afterCorrection = tfAzEntry.Value;
                    break;
                }
                beforeAzimuth = tfAzEntry.Key;
                beforeCorrection = tfAzEntry.Value;
            }

            // When no key lies above the lookup, the first row is reused 360 degrees later.
            // Example: with keys 0→2 and 180→4, a lookup of 270 falls between (180, 4) and (360,
            // 2), giving a correction of 3 and a result of 87 for an input of 90.
            if (!afterAzimuth.HasValue)
            {
                var firstPair = transferFunctionAngleCorrectionValues.First();
                afterAzimuth = firstPair.Key + 360;
                afterCorrection = firstPair.Value;
            }

            // When no key lies at or below the lookup, the last row is reused 360 degrees earlier.
            if (!beforeAzimuth.HasValue)
            {
                var lastPair = transferFunctionAngleCorrectionValues.Last();
                beforeAzimuth = lastPair.Key - 360;
                beforeCorrection = lastPair.Value;
            }

            var azimuthCorrection = ((afterCorrection.Value - beforeCorrection.Value)/(afterAzimuth.Value - beforeAzimuth.Value))*(azimuthToFind - beforeAzimuth.Value) + beforeCorrection.Value;

            var correctedAzimuth = adjustedAzimuth - azimuthCorrection;

            // One wrap in each direction keeps the result in 0 to 360, provided the correction is
            // within ±360.
            correctedAzimuth = correctedAzimuth >= 360 ? correctedAzimuth - 360 : correctedAzimuth;
            correctedAzimuth = correctedAzimuth < 0 ? correctedAzimuth + 360 : correctedAzimuth;

            return correctedAzimuth;
        }

        /// <summary>
        /// Expects "zenithAngle,pixels" pairs separated by ';', and stores each angle as altitude
        /// 90 minus that angle. For "90,1000;45,600" the table becomes 0→1000 and 45→600, and then
        /// 90→0 is added.
        /// </summary>
        private SortedDictionary<double, double> GetTransferFunctionValuesFromString(string transferFunctionValuesString)
        {
            var returnVal = new SortedDictionary<double, double>();

            var dataPairs = transferFunctionValuesString.Split(';');


            foreach (var dataPair in dataPairs)
            {
                var pairSplits = dataPair.Split(',');

                // An empty segment, such as one left by a trailing ';', also fails here, because
                // it splits into a single part.
                if (pairSplits.Length != 2)
                {
                    isInvalid = true;
                    isInvalidString = "Could not create image optics transfer function. The supplied string is invalid";
                    return null;
                }
                var altitude = 90 - Convert.ToDouble(pairSplits[0], CultureInfo.InvariantCulture);
                var radialDist = Convert.ToDouble(pairSplits[1], CultureInfo.InvariantCulture);

                // Rejects zenith angles outside 0 to 90. The message reports the converted
                // altitude, not the value as typed.
                if (altitude >= 0 && altitude <= 90)
                {
                    returnVal.Add(altitude, radialDist);
                }
                else
                {
                    isInvalid = true;
                    isInvalidString =
                        "Could not create image optics transfer function. The supplied string has an invalid altitude value (must be 0 to 90): " +
                        altitude;
                    return null;
                }
            }

            // Adds the zenith so interpolation always has an inner end point. When the input
            // already gives zenith angle 0, its own distance is kept.
            if (!returnVal.ContainsKey(90))
            {
                returnVal.Add(90, 0);
            }

            // Fewer than two rows means only the zenith was present, which leaves nothing to
            // interpolate against.
            if (returnVal.Count < 2)
            {
                isInvalid = true;
                isInvalidString = "Could not create image optics transfer function. The supplied string is invalid.";
                return null;
            }

            return returnVal;
        }

        private SortedDictionary<double, double> GetAzimuthTransferFunctionValuesFromString(
            string azimuthTransferFunctionValuesString)
        {
            if (string.IsNullOrWhiteSpace(azimuthTransferFunctionValuesString))
            {
                return null;
            }

            var returnVal = new SortedDictionary<double, double>();

            var dataPairs = azimuthTransferFunctionValuesString.Split(';');


            foreach (var dataPair in dataPairs)
            {
                var pairSplits = dataPair.Split(',');

                if (pairSplits.Length != 2)
                {
                    isInvalid = true;
                    isInvalidString =
                        "Could not create azimuth image optics transfer function. The supplied string is invalid";
                    return null;
                }
                var azimuth = Convert.ToDouble(pairSplits[0], CultureInfo.InvariantCulture);
                var angle = Convert.ToDouble(pairSplits[1], CultureInfo.InvariantCulture);

                if ((azimuth >= 0 && azimuth < 360) && (angle >= 0 && angle < 360))
                {
                    returnVal.Add(azimuth, angle);
                }
                else
                {
                    isInvalid = true;
                    isInvalidString =
                        "Could not create azimuth image optics transfer function. The supplied string has an invalid azimuth or angle value (must be 0 to <360)";
                    return null;
                }
            }

            if (returnVal.Count < 2)
            {
                isInvalid = true;
                isInvalidString = "Could not create azimuth image optics transfer function. The supplied string is invalid.";
                return null;
            }

            return returnVal;
        }

        /// <summary>
        /// Uses the same "azimuth,correction" pair format. An empty or whitespace string means no
        /// correction and leaves the instance valid.
        /// </summary>
        private SortedDictionary<double, double> GetTransferFunctionAngleCorrectionValuesFromString(
            string transferFunctionAngleCorrectionString)
        {
            if (string.IsNullOrWhiteSpace(transferFunctionAngleCorrectionString))
            {
                return null;
            }

            var returnVal = new SortedDictionary<double, double>();

            var dataPairs = transferFunctionAngleCorrectionString.Split(';');


            foreach (var dataPair in dataPairs)
            {
                var pairSplits = dataPair.Split(',');

                if (pairSplits.Length != 2)
                {
                    isInvalid = true;
                    isInvalidString =
                        "Could not create image optics correction function. The supplied string is invalid";
                    return null;
                }
                var azimuth = Convert.ToDouble(pairSplits[0], CultureInfo.InvariantCulture);
                var angle = Convert.ToDouble(pairSplits[1], CultureInfo.InvariantCulture);

                // Only the azimuth is range-checked; the correction may be any number, including a
                // negative one.
                if ((azimuth >= 0 && azimuth < 360))
                {
                    returnVal.Add(azimuth, angle);
                }
                else
                {
                    isInvalid = true;
                    isInvalidString =
                        "Could not create image optics correction function. The supplied string has an invalid angle value (must be >=0 and <360): " +
                        azimuth;
                    return null;
                }
            }

            if (returnVal.Count < 2)
            {
                isInvalid = true;
                isInvalidString = "Could not create image optics correction function. The supplied string is invalid.";
                return null;
            }

            return returnVal;
        }
    }
}

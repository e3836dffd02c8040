using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    /// <summary>
    /// LineCrawler Image Process implementation.
    /// </summary>
    public class LineCrawler : IImageProcess
    {
        /// <summary>
        /// Gets the unique Identifier of the LineCrawler ImageProcess implementation.
        /// </summary>
        public static int Id = 8;

        /// <summary>
        /// Gets the Process Id implementation.
        /// </summary>
        public int ProcessId => Id;

        /// <summary>
        /// Gets the Process Name.
        /// </summary>
        public string ProcessName => ProcessNameString;

        private readonly string ProcessNameString = "Line Crawler";

        /// <summary>
        /// Role of a pixel among the three pixels checked at each step of a trace.
        /// </summary>
        private enum PixelRole
        {
            Centre = 0,
            Forward = 1,
            Backward = 2,
        }

        #region PRIVATE PROPERTIES

        /// <summary>
        /// Minimum greyscale brightness needed to trigger tracing a line.
        /// </summary>
        private double MinGreyscaleBrightnessForSeedValueForTracingLine;

        /// <summary>
        /// Minimum length a line needs to be in pixels before being consider a possible meteor detection.
        /// </summary>
        private int MinimumLengthInPixels;

        /// <summary>
        /// Maxiumum number of meteor candidates to search for when going part way.
        /// </summary>
        private int MaxNumberMeteorCandidatesToUse;

        /// <summary>
        /// Rejectivation factor for candidates based on whether there is too much brightness all around the pixel for this to be a target.
        /// </summary>
        private double SurroundingBrightnessRejectFactor;

        /// <summary>
        /// Gradient must stay with this much (factor) for a line to be considered a candidate.
        /// </summary>
        private double LineGradientRejectFactor;

        /// <summary>
        /// Offset must stay with this much (factor) for a line to be considered a candidate.
        /// </summary>
        private double LineOffsetRejectFactor;

        /// <summary>
        /// Line fit rejection factor.
        /// </summary>
        private double LineFitRejectFactor;

        /// <summary>
        /// The within circle mask on image option.
        /// </summary>
        private bool WithinCircleMaskOnImageOption = false;

        /// <summary>
        /// The circle mask x coordinate.
        /// </summary>
        private int CircleMaskX;

        /// <summary>
        /// The circle mask y coordinate.
        /// </summary>
        private int CircleMaskY;

        /// <summary>
        /// The circle mask radius.
        /// </summary>
        private int CircleMaskRadius;

        /// <summary>
        /// The max number of line breaks.
        /// </summary>
        private int MaxNumberOfLineBreaks;

        /// <summary>
        /// The observed date of the current image.
        /// </summary>
        private DateTime ObservedDate;

        /// <summary>
        /// The full image witdth.
        /// </summary>
        private int FullImageWidth;

        /// <summary>
        /// The full image height.
        /// </summary>
        private int FullImageHeight;

        /// <summary>
        /// The image data (read only).
        /// </summary>
        private int[,] ImageData;

        private HashSet<int> ExcludedStartingIndexPositions = new HashSet<int>();

        private bool CheckBackgroundMaskAgainstStars;

        private int[,] StarsOutputGrid;

        private double MaskTileStep;

        private int CheckBackgroundMaskAgainstStarsRadius;

        #endregion PRIVATE PROPERTIES

        /// <summary>
        /// Run Process Method.
        /// </summary>
        /// <param name="imageProcessEntity">The <see cref="ImageProcessEntity"/> Image Process Entity.</param>
        /// <param name="useMultiCoreProcessing">The use multi core processing flag.</param>
        /// <param name="maxDegreeOfPrallelism">The max degree of prallelism number to use if multi core is enabled.</param>
        /// <returns>The process <see cref="Task"/> task.</returns>
        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfPrallelism)
        {
            var result = await Task.Run(async () =>
            {
                // Set Input Parameters.
                var bitCount = (int)Math.Pow(2, imageProcessEntity.OriginalImageEntity.BitsPerPixel);

                var percent = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerSeedThresholdPercent.Id);
                this.MinGreyscaleBrightnessForSeedValueForTracingLine = (int)(bitCount * percent);
                this.MinimumLengthInPixels = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerMinimumPixelLength.Id);
                this.MaxNumberMeteorCandidatesToUse = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerMaxNumberOfCandidates.Id);
                this.SurroundingBrightnessRejectFactor = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerSurroundingBrightnessRejectFactor.Id);
                this.LineGradientRejectFactor = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerLineGradientRejectFactor.Id);
                this.LineOffsetRejectFactor = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerLineOffsetRejectFactor.Id);
                this.LineFitRejectFactor = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerLineFitRejectFactor.Id);

                this.WithinCircleMaskOnImageOption = (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerApplyCircularMask.Id);
                this.CircleMaskX = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerCircularMaskCentreX.Id);
                this.CircleMaskY = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerCircularMaskCentreY.Id);
                this.CircleMaskRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerCircularMaskRadius.Id);

                this.MaxNumberOfLineBreaks = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerMaxNumberOfLineBreaks.Id);
                this.CheckBackgroundMaskAgainstStars = (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerCheckStarBackground.Id);

                if (this.CheckBackgroundMaskAgainstStars)
                {
                    this.StarsOutputGrid = (int[,])imageProcessEntity.GetPreviousOutputParameterById(ImageProcessingParameters.FindStarsOutputGrid.Id);
                    this.MaskTileStep = (double)imageProcessEntity.GetPreviousOutputParameterById(ImageProcessingParameters.FindStarsTileStep.Id);
                    this.CheckBackgroundMaskAgainstStarsRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.LineCrawlerCheckStarBackgroundRadius.Id);
                }

                this.ObservedDate = imageProcessEntity.OriginalImageEntity.TryGetObservationUtcDateTime();
                this.ImageData = await imageProcessEntity.OriginalImageEntity.GetImageDataTwoDimensional();
                this.FullImageWidth = imageProcessEntity.OriginalImageEntity.ImageWidth;
                this.FullImageHeight = imageProcessEntity.OriginalImageEntity.ImageHeight;

                var detections = FindMeteorCandidates().ToList();
                var clonedArray = new int[imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight];

                foreach (var meteorCandidateEntity in detections)
                {
                    foreach (var kvp in meteorCandidateEntity.PointsWithBrightness)
                    {
                        clonedArray[(int)kvp.Key.X, (int)kvp.Key.Y] = this.ImageData[(int)kvp.Key.X, (int)kvp.Key.Y];
                    }
                }

                return new Tuple<ImageEntity, List<MeteorCandidateEntity>>(
                    imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(ImageProcessing.FlattenMatrix(clonedArray), null, null),
                    detections);
            });

            // Return Result.
            imageProcessEntity.SetResult(
                processedImageEntity: result.Item1,
                outputParameters: new Dictionary<int, object>() { { ImageProcessingParameters.LineCrawlerDetectedLinesOutput.Id, result.Item2 } },
                outputParametersToPreserve: null);
        }

        private List<MeteorCandidateEntity> FindMeteorCandidates()
        {
            var list = new List<MeteorCandidateEntity>();

            for (var y = this.MinimumLengthInPixels; y < this.FullImageHeight - this.MinimumLengthInPixels - 1; y++)
            {
                int y2 = y;

                for (var x = this.MinimumLengthInPixels; x < this.FullImageWidth - this.MinimumLengthInPixels - 1; x++)
                {
                    var x2 = x;

                    var idx = y2 * this.FullImageWidth + x2;

                    if (this.ExcludedStartingIndexPositions.Contains(idx))
                    {
                        continue;
                    }

                    var brightness = this.ImageData[x2, y2];

                    var circleMaskPassed = true;

                    if (this.CheckBackgroundMaskAgainstStars)
                    {
                        circleMaskPassed = this.WithinMask(new Point(x2, y2));
                    }

                    if (brightness > this.MinGreyscaleBrightnessForSeedValueForTracingLine && circleMaskPassed)
                    {
                        // Found a candidate line seed.
                        this.FollowLine(x2, y2, -1, 0, list);
                        this.FollowLine(x2, y2, 0, 1, list);
                        this.FollowLine(x2, y2, 1, 0, list);
                        this.FollowLine(x2, y2, 0, -1, list);
                    }
                }
            }

            // Merge overlapping detections.
            bool merged;
            do
            {
                merged = false;
                for (int i = 0; i < list.Count; i++)
                {
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        if (list[i].CheckAndMergeCandidateIfOverlapping(list[j]))
                        {
                            list.Remove(list[j]);
                            merged = true;
                            break;
                        }
                    }
                    if (merged) break;
                }
            } while (merged);

            return list;
        }

        private void FollowLine(int line_x, int line_y, int dx, int dy, List<MeteorCandidateEntity> candidateList)
        {
            var foundLine = this.TraceLine(line_x, line_y, dx, dy);

            if (foundLine.Count > 0)
            {
                var pointsWithBrightness = new Dictionary<Point, int>();
                foreach (var candidatePoint in foundLine)
                {
                    pointsWithBrightness[candidatePoint.Item1] = candidatePoint.Item2;
                    ExcludedStartingIndexPositions.Add((int)(candidatePoint.Item1.Y * FullImageWidth + candidatePoint.Item1.X));
                }
                var candidateEntity = new MeteorCandidateEntity(pointsWithBrightness, this.ObservedDate);

                // Check for better candidate.
                var foundCandidate = false;
                MeteorCandidateEntity lowestRank = null;
                foreach (var existingCandidate in candidateList)
                {
                    if (lowestRank is null)
                    {
                        lowestRank = existingCandidate;
                    }
                    else
                    {
                        if (existingCandidate.Ranking < lowestRank.Ranking)
                        {
                            lowestRank = existingCandidate;
                        }
                    }

                    // Check for overlap.
                    if (existingCandidate.CheckAndMergeCandidateIfOverlapping(candidateEntity))
                    {
                        foundCandidate = true;
                    }
                }

                // Only Add when there are less entries than the configured amount
                if (!foundCandidate)
                {
                    if (candidateList.Count < this.MaxNumberMeteorCandidatesToUse)
                    {
                        candidateList.Add(candidateEntity);
                    }
                    else
                    {
                        // Replace if better than the worst.
                        if (lowestRank.Ranking < candidateEntity.Ranking)
                        {
                            candidateList.Add(candidateEntity);
                            candidateList.Remove(lowestRank);
                        }
                    }
                }
            }
        }

        private List<Tuple<Point, int>> TraceLine(int line_x, int line_y, int dx, int dy)
        {
            int x = line_x;
            int y = line_y;
            PixelRole preferredPixelDirection = PixelRole.Centre;
            var posPerpendicularCoordinates = new List<Point>();
            var coordinates = new List<Tuple<Point, int>>();

            var numberOfLinePixels = 0;

            var maxBreaksForThisLine = this.MaxNumberOfLineBreaks;
            var totalSize = this.FullImageWidth + this.FullImageHeight;

            while (true)
            {
                x += dx;
                y += dy;

                if ((x < 3) || (x >= this.FullImageWidth - 3) || (y < 3) || (y >= this.FullImageHeight - 3))
                {
                    if (numberOfLinePixels >= this.MinimumLengthInPixels)
                    {
                        // Reached an edge having traced a long line.
                        break; // from while(1) loop;
                    }
                    else
                    {
                        return new List<Tuple<Point, int>>();
                    }
                }

                var quartet = new Dictionary<Point, Tuple<int, PixelRole>>();

                quartet.Add(new Point(x, y), new Tuple<int, PixelRole>(this.ImageData[x, y], PixelRole.Centre));
                quartet.Add(new Point(x + dy, y + dx), new Tuple<int, PixelRole>(this.ImageData[x + dy, y + dx], PixelRole.Forward));
                quartet.Add(new Point(x + (dy * -1), y + (dx * -1)), new Tuple<int, PixelRole>(this.ImageData[x + (dy * -1), y + (dx * -1)], PixelRole.Backward));

                //Take highest bright pixel of the three and descard the lowest.
                var findCandidateSeedValue = quartet.Values.Max(z => z.Item1);

                var candidateSeed = quartet.First(z => z.Value.Item1 == findCandidateSeedValue);

                if ((preferredPixelDirection != PixelRole.Centre) && (candidateSeed.Value.Item2 != preferredPixelDirection) && (candidateSeed.Value.Item2 != PixelRole.Centre))
                {
                    // We can probably only allow one non straight pixel in a row - remove it from the list.
                    quartet.Remove(candidateSeed.Key);
                    findCandidateSeedValue = quartet.Values.Max(z => z.Item1);
                }

                if (findCandidateSeedValue < this.MinGreyscaleBrightnessForSeedValueForTracingLine)
                {
                    if (maxBreaksForThisLine > 0)
                    {
                        maxBreaksForThisLine -= 1;
                    }
                    else if (numberOfLinePixels >= this.MinimumLengthInPixels)
                    {
                        // Only wish to test the line if it has broken (off the initial trace) the configured number of times.
                        break; // from while(1) loop;
                    }
                    else
                    {
                        return new List<Tuple<Point, int>>();
                    }
                }

                // Just the properly right brightness range.
                var properCandidateSeed = quartet.First(z => z.Value.Item1 == findCandidateSeedValue);

                var properPosition = properCandidateSeed.Key;

                if (preferredPixelDirection == PixelRole.Centre)
                {
                    preferredPixelDirection = properCandidateSeed.Value.Item2;
                }

                x = (int)properPosition.X;
                y = (int)properPosition.Y;

                coordinates.Add(new Tuple<Point, int>(new Point(x, y), this.ImageData[x, y]));

                posPerpendicularCoordinates.Add(new Point(x - line_x, y - line_y));

                numberOfLinePixels += 1;

                if (numberOfLinePixels >= totalSize)
                {
                    break; // while (1)
                }
            }

            // Check whether the line fit is any good.
            if (this.IsLineFitRejected(posPerpendicularCoordinates))
            {
                return new List<Tuple<Point, int>>();
            }

            // This stops candidates on the outside of the flash. (where value goes very low after a high)
            if (this.IsSufrondingBrightnessRejected(coordinates))
            {
                return new List<Tuple<Point, int>>();
            }

            if (this.WithinCircleMaskOnImageOption)
            {
                // Filter external static
                var updatedByFiltering = this.RemoveExternalStatic(coordinates, new Point(this.CircleMaskX, this.CircleMaskY), this.CircleMaskRadius);

                if (updatedByFiltering.Count < this.MinimumLengthInPixels)
                {
                    return new List<Tuple<Point, int>>();
                }

                return updatedByFiltering;
            }

            // Return the data list.
            return coordinates;
        }

        private bool IsSufrondingBrightnessRejected(List<Tuple<Point, int>> coordinates)
        {
            var centerPoint = coordinates.Count / 2;

            var maxCheckDistance = this.MinimumLengthInPixels / 2;

            var point = coordinates[centerPoint].Item1;

            var findAverageNumber = 0;
            var findAverageCount = 0;

            for (int dx = -maxCheckDistance; dx <= maxCheckDistance; dx++)
            {
                for (int dy = -maxCheckDistance; dy <= maxCheckDistance; dy++)
                {
                    var checkX = (int)point.X + dx;
                    var checkY = (int)point.Y + dy;

                    if (!coordinates.Any(z => (int)z.Item1.X == checkX && (int)z.Item1.Y == checkY))
                    {
                        if ((checkX > 0) && (checkY > 0) && (checkX < this.FullImageWidth - 1) && (checkY < this.FullImageHeight - 1))
                        {
                            findAverageNumber += this.ImageData[checkX, checkY];
                            findAverageCount++;
                        }
                    }
                }
            }

            var average = (double)findAverageNumber / findAverageCount;

            var coordinatesAverage = 0;
            foreach (var coordinate in coordinates)
            {
                coordinatesAverage += this.ImageData[(int)coordinate.Item1.X, (int)coordinate.Item1.Y];
            }

            return ((double)coordinatesAverage / coordinates.Count / average) < this.SurroundingBrightnessRejectFactor;
        }

        private bool IsLineFitRejected(List<Point> posPerpendicularCoordinates)
        {
            Point firstCoordinate = posPerpendicularCoordinates.First();
            Point lastcoordinate = posPerpendicularCoordinates.Last();
            double xDelta = lastcoordinate.X - firstCoordinate.X;
            double yDelta = lastcoordinate.Y - firstCoordinate.Y;
            double gradientBefore = yDelta / xDelta;

            List<Point> rotatedPoints;

            if (gradientBefore > 1 || gradientBefore < -1)
            {
                // Rotate the points by swapping x and y - now these need to tested.
                gradientBefore = xDelta / yDelta;

                rotatedPoints = new List<Point>();
                foreach (var coordinate in posPerpendicularCoordinates)
                {
                    rotatedPoints.Add(new Point(coordinate.Y, coordinate.X));
                }
            }
            else
            {
                // Use original points to check, they're not wonky.
                rotatedPoints = posPerpendicularCoordinates;
            }

            // Now process the points.
            var rmsError = FindLinearLeastSquaresFit(rotatedPoints, out double gradientAfter, out double offsetAfter);

            // Make sure the deviation from straight line isn't too Much? or line is too wavy.
            // Make sure the offset against line is the same as previous one.
            // Make sure the gradient is similar to the perpendicular offsets

            if (Math.Abs(gradientAfter - gradientBefore) > this.LineGradientRejectFactor)
            {
                return true;
            }

            if (Math.Abs(offsetAfter) > this.LineOffsetRejectFactor)
            {
                return true;
            }

            if (Math.Abs(rmsError) > this.LineFitRejectFactor)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Find the parameters that give a linear least squares fit for the points.
        /// Returns: The root mean squared error.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <see href="https://en.wikipedia.org/wiki/Linear_least_squares_(mathematics)"/>
        public double FindLinearLeastSquaresFit(List<Point> points, out double gradient, out double offset)
        {
            // Sums.
            var sumX = 0d;
            var sumY = 0d;
            var sumXSquared = 0d;
            var sumXY = 0d;
            foreach (var point in points)
            {
                sumX += point.X;
                sumY += point.Y;
            }
            var meanX = sumX / points.Count;
            var meanY = sumY / points.Count;
            foreach (var point in points)
            {
                var x = point.X - meanX;
                var y = point.Y - meanY;
                sumXSquared += x * x;
                sumXY += x * y;
            }
            gradient = sumXY / sumXSquared;
            offset = meanY - gradient * meanX;
            return RootMeanSquareError(points, gradient, offset);
        }

        /// <summary>
        /// Calculates the Root Mean Square Error.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <param name="gradient">The gradient.</param>
        /// <param name="offset">The offset.</param>
        public double RootMeanSquareError(List<Point> points, double gradient, double offset)
        {
            var sumErrorSqauared = 0d;

            foreach (var point in points)
            {
                var error = point.Y - (gradient * point.X + offset);
                sumErrorSqauared += error * error;
            }

            return Math.Sqrt(sumErrorSqauared / points.Count);
        }

        private List<Tuple<Point, int>> RemoveExternalStatic(List<Tuple<Point, int>> coordinates, Point centerPoint, int radius)
        {
            return coordinates.Where(z => this.WithinRadius(z.Item1, centerPoint, radius)).ToList();
        }

        private bool WithinRadius(Point sourcePoint, Point centerPoint, int radius)
        {
            var xDif = Math.Abs(sourcePoint.X - centerPoint.X);

            var yDif = Math.Abs(sourcePoint.Y - centerPoint.Y);

            var lhs = (xDif * xDif) + (yDif * yDif);

            var rhs = radius * radius;

            return lhs <= rhs;
        }

        private bool WithinMask(Point coordinate)
        {
            int maskwidth = this.StarsOutputGrid.GetLength(0);

            int gridX = (int)Math.Truncate(coordinate.X / this.MaskTileStep);

            int gridY = (int)Math.Truncate(coordinate.Y / this.MaskTileStep);

            for (int starCheckX = -this.CheckBackgroundMaskAgainstStarsRadius; starCheckX <= this.CheckBackgroundMaskAgainstStarsRadius; starCheckX++)
            {
                int checkXIndex = gridX + starCheckX;

                for (int starCheckY = -this.CheckBackgroundMaskAgainstStarsRadius; starCheckY <= this.CheckBackgroundMaskAgainstStarsRadius; starCheckY++)
                {
                    int checkYIndex = gridY + starCheckY;

                    if (checkXIndex >= 0 && checkXIndex < maskwidth && checkYIndex >= 0 && checkYIndex < this.StarsOutputGrid.GetLength(1))
                    {
                        var item = this.StarsOutputGrid[checkXIndex, checkYIndex];

                        if (item > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}

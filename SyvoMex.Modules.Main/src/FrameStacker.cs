/*
 * Averages a stream of RGB frames, three bytes per pixel, into several staggered running-mean
 * stacks, shifting each added frame to offset the sky's motion since that stack's first frame. The
 * first frame, or one of a new size, resets the stacks and builds two coarse grids of per-minute
 * pixel drift from the alt/az mapping and the astro calculation service. Running stacks take new
 * frames through AddExposureLineToStack, which reads each pixel's drift via GetPixelOffset. A
 * stack that reaches imagesPerStack frames is published in ResultPixels and dropped, to be
 * restarted later.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using BitFactory.Logging;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;

class FrameStacker
{
    private readonly IAstroCalcService _astroCalcService;
    private readonly IExceptionHandlingService _exceptionHandlingService;
    private readonly IEventAggregator _eventAggregator;
    private SettingsEntity _settingsEntity;
    private int _imagesPerStack;
    private int _concurrentStacks;
    /// <summary>
    /// Frames between the starts of neighbouring stacks: 10 images per stack over 3 stacks gives 3,
    /// so the stacks start at frames 1, 4 and 7.
    /// </summary>
    private int _expectedExposureCount;
    private int _viewportWidth;
    private int _viewportHeight;

    /// <summary>
    /// Frames received since the last reset; it only grows, and it decides when each stack first
    /// starts.
    /// </summary>
    private int _currentExposureCount;

    /// <summary>
    /// Keyed by stack index 0 to concurrentStacks-1; a missing key means that stack is not running
    /// and waits for AccumulateFrame to start it.
    /// </summary>
    private SortedList<int, PixelAccumulator> _exposureLinearCombination;
    private ImageAltAzMapper _imageCoordinateMapper;

    /// <summary>
    /// Drift grids indexed [x cell, y cell], one cell per _matrixReductionFactor image pixels,
    /// holding how far in viewport pixels a point there moves in one minute, in y here and x below;
    /// rebuilt on each reset.
    /// </summary>
    private double[,] _lastPixelYPerRaDecPixelY;
    private double[,] _lastPixelXPerRaDecPixelX;

    /// <summary>
    /// Grid spacing in image pixels; Initialize replaces this default from the settings, and a
    /// value of 0 would break the divisions by it.
    /// </summary>
    private double _matrixReductionFactor = 10;

    /// <summary>
    /// The buffer of the latest completed stack, the same array that stack averaged into; null
    /// after Initialize until a stack completes.
    /// </summary>
    public byte[] ResultPixels { get; set; }

    internal FrameStacker(IAstroCalcService astroCalcService, IExceptionHandlingService exceptionHandlingService, IEventAggregator eventAggregator, SettingsEntity settings, int imagesPerStack, int concurrentStacks)
    {
        _astroCalcService = astroCalcService;
        _exceptionHandlingService = exceptionHandlingService;
        _eventAggregator = eventAggregator;

        Initialize(settings, imagesPerStack, concurrentStacks);
    }

    internal void Initialize(SettingsEntity settings, int imagesPerStack, int concurrentStacks)
    {
        _settingsEntity = settings;
        // Clearing the stacks makes the next AccumulateFrame rebuild the drift grids and restart
        // the frame count.
        _exposureLinearCombination = null;
        ResultPixels = null;
        _concurrentStacks = concurrentStacks;
        _imagesPerStack = imagesPerStack;
        // Integer division; a concurrentStacks of 0 throws DivideByZeroException here.
        _expectedExposureCount = _imagesPerStack / _concurrentStacks;
        _lastPixelXPerRaDecPixelX = null;

        _imageCoordinateMapper = new ImageAltAzMapper();
        _imageCoordinateMapper.SetMappingData(settings.ImageAltAzMappingPoints, settings.ImageOpticalCircleRadius);
        _matrixReductionFactor = _settingsEntity.LatestImageImageStackingMatrixReductionFactor;
        _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Exposure manager initialized with new settings.", MessageOrigin.ImageStacking, LogSeverity.Info));
    }
    /// <summary>
    /// Add an exposure to the stack.
    /// </summary>
    /// <param name="exposure">The image, represented as RGB-array.</param>
    /// <param name="widthPixels">Width of the image in pixels.</param>
    /// <param name="heightPixels">Height of the image in pixels.</param>
    /// <param name="scaleX">Scale factor for the motion matrix in x direction.</param>
    /// <param name="scaleY">Scale factor for the motion matrix in y direction.</param>
    /// <param name="observationSampleTime">Time the image was taken.</param>
    internal void AccumulateFrame(byte[] exposure, int widthPixels, int heightPixels, double scaleX, double scaleY, DateTime observationSampleTime)
    {
        _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("AddExposureToStack", MessageOrigin.ImageStacking, LogSeverity.Info));
        // A size change also resets, because the grids and every stack buffer are laid out for a
        // single width and height.
        if (_exposureLinearCombination == null
            || widthPixels != _viewportWidth
            || heightPixels != _viewportHeight)
        {
            _exposureLinearCombination = new SortedList<int, PixelAccumulator>();
            _viewportWidth = widthPixels;
            _viewportHeight = heightPixels;
            _currentExposureCount = 0;
            InitializeStarRefXYFactors(scaleX, scaleY);
            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Inialized image alt/az mapping for moving stars.", MessageOrigin.ImageStacking, LogSeverity.Info));
        }
        _currentExposureCount++;

        // With 6 images per stack and 2 stacks (spacing 3): frame 1 starts stack 0, frame 4 starts
        // stack 1, frame 6 completes stack 0, frame 7 restarts it and frame 9 completes stack 1,
        // so after the first result another comes every 3 frames.
        for (int j = 0; j < _concurrentStacks; j++)
        {
            if (_exposureLinearCombination.ContainsKey(j))
            {
                AddExposureLineToStack(exposure, observationSampleTime, _exposureLinearCombination[j]);
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(string.Format("Added a line from current image to line {0}.", j), MessageOrigin.ImageStacking, LogSeverity.Info));
                // FrameCount starts at 1 and grows by exactly one per frame, so equality is
                // reached exactly at imagesPerStack.
                if (_exposureLinearCombination[j].FrameCount == _imagesPerStack)
                {
                    ResultPixels = _exposureLinearCombination[j].Pixels;
                    _exposureLinearCombination.Remove(j);
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(string.Format("Line {0} is complete; removed from stacking buffer and added to result.", j), MessageOrigin.ImageStacking, LogSeverity.Info));
                }
            }
            else if (_currentExposureCount >= ((j * _expectedExposureCount) + 1))
            {
                // A new stack takes the frame unshifted; its timestamp becomes the reference from
                // which later frames' motion is measured.
                _exposureLinearCombination.Add(j, new PixelAccumulator(observationSampleTime, exposure) { FrameCount = 1 });
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(string.Format("Added a new exposure store for line {0}.", j), MessageOrigin.ImageStacking, LogSeverity.Info));
            }
        }
    }

    private void SkyMotionCorrectedExposureLineAddition(byte[] exposure, DateTime observationSampleTime, PixelAccumulator existingExposureStore)
    {
        TimeSpan exposureTimeDiff = observationSampleTime - existingExposureStore.CapturedAt;
        double exposureTimeSeconds = exposureTimeDiff.TotalSeconds;

        for (int i = 0; i < _viewportWidth * _viewportHeight; i++)
        {
            int imageX = i % _viewportWidth;
            int imageY = (int)Math.Truncate(i / (double)_viewportWidth);
            double imagePixelOffsetX = GetPixelOffset(imageX, imageY, _lastPixelXPerRaDecPixelX) / 60 * exposureTimeSeconds;
            double imagePixelOffsetY = GetPixelOffset(imageX, imageY, _lastPixelYPerRaDecPixelY) / 60 * exposureTimeSeconds;
            int dstY = (int)(imageY - imagePixelOffsetY);
            int dstX = (int)(imageX - imagePixelOffsetX);
            if (dstX >= 0 && dstY >= 0 && dstX < _viewportWidth && dstY < _viewportHeight)
            {
                int storePos = (dstY * _viewportWidth + dstX) * 3;
                if (storePos >= 0 && storePos < existingExposureStore.Pixels.Length)
                {
                    existingExposureStore.Pixels[storePos] = (byte)((existingExposureStore.Pixels[storePos] * existingExposureStore.FrameCount + exposure[i * 3]) / (existingExposureStore.FrameCount + 1));
                    existingExposureStore.Pixels[storePos + 1] = (byte)((existingExposureStore.Pixels[storePos + 1] * existingExposureStore.FrameCount + exposure[i * 3 + 1]) / (existingExposureStore.FrameCount + 1));
                    existingExposureStore.Pixels[storePos + 2] = (byte)((existingExposureStore.Pixels[storePos + 2] * existingExposureStore.FrameCount + exposure[i * 3 + 2]) / (existingExposureStore.FrameCount + 1));
                }
            }
        }
        existingExposureStore.FrameCount++;
    }

    /// <summary>
    /// Adds one frame as a running mean, per channel (old × n + sample) / (n + 1) with integer
    /// division, so old 100, n 2 and sample 130 give 110. Each stack pixel reads the frame pixel
    /// displaced by the drift since the stack's first frame; pixels whose source lies outside the
    /// frame keep their value, yet FrameCount grows for the whole stack.
    /// </summary>
    private void AddExposureLineToStack(byte[] exposure, DateTime observationSampleTime, PixelAccumulator existingExposureStore)
    {
        TimeSpan exposureTimeDiff = observationSampleTime - existingExposureStore.CapturedAt;
        double exposureTimeSeconds = exposureTimeDiff.TotalSeconds;

        for (int i = 0; i < _viewportWidth * _viewportHeight; i++)
        {
            int imageX = i % _viewportWidth;
            int imageY = (int)Math.Truncate(i / (double)_viewportWidth);
            // Grid values are per minute, so dividing by 60 and multiplying by elapsed seconds
            // gives the shift: 6 px per minute over 30 s is 3 px, so stack x 100 reads frame x
            // 103.
            double imagePixelOffsetX = GetPixelOffset(imageX, imageY, _lastPixelXPerRaDecPixelX) / 60 * exposureTimeSeconds;
            double imagePixelOffsetY = GetPixelOffset(imageX, imageY, _lastPixelYPerRaDecPixelY) / 60 * exposureTimeSeconds;
            // Rounding picks the single nearest source pixel, with no blending of neighbours.
            int srcY = (int)Math.Round(imageY + imagePixelOffsetY, 0);
            int srcX = (int)Math.Round(imageX + imagePixelOffsetX, 0);
            if (srcX >= 0 && srcY >= 0 && srcX < _viewportWidth && srcY < _viewportHeight)
            {
                int offs = srcY * _viewportWidth + srcX;
                if (offs >= 0 && offs < existingExposureStore.Pixels.Length)
                {
                    existingExposureStore.Pixels[i * 3] = (byte)((existingExposureStore.Pixels[i * 3] * existingExposureStore.FrameCount + exposure[offs * 3]) / (existingExposureStore.FrameCount + 1));
                    existingExposureStore.Pixels[i * 3 + 1] = (byte)((existingExposureStore.Pixels[i * 3 + 1] * existingExposureStore.FrameCount + exposure[offs * 3 + 1]) / (existingExposureStore.FrameCount + 1));
                    existingExposureStore.Pixels[i * 3 + 2] = (byte)((existingExposureStore.Pixels[i * 3 + 2] * existingExposureStore.FrameCount + exposure[offs * 3 + 2]) / (existingExposureStore.FrameCount + 1));
                }
            }
        }
        existingExposureStore.FrameCount++;
    }

    /// <summary>
    /// Bilinear interpolation in a drift grid: x 37 with spacing 10 gives 3.7, between grid columns
    /// 3 and 4 weighted 0.3 and 0.7, and the same is done for y. The grid's size of Ceiling(size /
    /// spacing) + 1 keeps the Ceiling index in range up to the last pixel.
    /// </summary>
    private double GetPixelOffset(int imageX, int imageY, double[,] offsets)
    {
        double pixelCoordDensityX = imageX / _matrixReductionFactor;
        double pixelCoordDensityY = imageY / _matrixReductionFactor;
        int imageXFloor = (int)Math.Floor(pixelCoordDensityX);
        int imageXCeil = (int)Math.Ceiling(pixelCoordDensityX);
        int imageYFloor = (int)Math.Floor(pixelCoordDensityY);
        int imageYCeil = (int)Math.Ceiling(pixelCoordDensityY);

        double imagePixelOffsetFloorFloor = offsets[imageXFloor, imageYFloor];
        double imagePixelOffsetFloorCeil = offsets[imageXFloor, imageYCeil];
        double imagePixelOffsetCeilFloor = offsets[imageXCeil, imageYFloor];
        double imagePixelOffsetCeilCeil = offsets[imageXCeil, imageYCeil];

        double imagePixelOffsetXAvgFloor = Interpolate(imageXFloor, imagePixelOffsetFloorFloor, imageXCeil, imagePixelOffsetCeilFloor, pixelCoordDensityX);
        double imagePixelOffsetXAvgCeil = Interpolate(imageXFloor, imagePixelOffsetFloorCeil, imageXCeil, imagePixelOffsetCeilCeil, pixelCoordDensityX);
        return Interpolate(imageYFloor, imagePixelOffsetXAvgFloor, imageYCeil, imagePixelOffsetXAvgCeil, pixelCoordDensityY);
    }

    private double Interpolate(double x1, double offs_x1, double x2, double offs_x2, double x)
    {
        // At an exact grid position floor and ceiling coincide, and returning the first value
        // avoids dividing by zero.
        if (x2 == x1)
        {
            return offs_x1;
        }
        return (offs_x2 - offs_x1) / (x2 - x1) * (x - x1) + offs_x1;
    }

    /// <summary>
    /// Fills both drift grids once per reset. Each node is scaled by scaleX and scaleY into the
    /// alt/az mapping's pixels, and the resulting drift is divided by them again so the grids hold
    /// viewport pixels. Nodes outside the optical circle, or whose altitude is not in [0, 90), keep
    /// a drift of 0.
    /// </summary>
    private void InitializeStarRefXYFactors(double scaleX, double scaleY)
    {
        double maxPixelXPerRaDecPixelX = 0;
        double maxPixelYPerRaDecPixelY = 0;

        //
        // used as an optimization technique, the RaDec movement is calculated the first time.
        // it is then used in each image, to quickly map the new pixel coordinates for the stars.
        //

        int mapWidth = (int)Math.Ceiling(_viewportWidth / _matrixReductionFactor) + 1;
        // Width 1000 with spacing 10 gives 101 columns; the extra node is the one GetPixelOffset
        // reads as Ceiling for the last columns and rows.
        int mapHeight = (int)Math.Ceiling(_viewportHeight / _matrixReductionFactor) + 1;

        _lastPixelYPerRaDecPixelY = new double[mapWidth, mapHeight];
        _lastPixelXPerRaDecPixelX = new double[mapWidth, mapHeight];

        // The grid uses the current clock rather than the frames' times and compares now with one
        // minute earlier, which is why the stored drift is per minute.
        DateTime now = DateTime.UtcNow;
        DateTime nowMinus1 = now.AddMinutes(-1);

        for (int rowOffs = 0; rowOffs < mapWidth; rowOffs++)
        {
            for (int colOffs = 0; colOffs < mapHeight; colOffs++)
            {
                double lastPixelYPerRaDecPixelY = 0d;
                double lastPixelXPerRaDecPixelX = 0d;
                // Node position in mapping pixels, with row as the x coordinate and col the y:
                // rowOffs 5, spacing 10 and scaleX 2 give 100.
                int row = (int)(rowOffs * _matrixReductionFactor * scaleX);
                int col = (int)(colOffs * _matrixReductionFactor * scaleY);
                double xoff = row - _settingsEntity.ImageAltAzMappingCenterPointX;
                double yoff = col - _settingsEntity.ImageAltAzMappingCenterPointY;
                double radius = Math.Sqrt(xoff * xoff + yoff * yoff);
                if (radius < _settingsEntity.ImageOpticalCircleRadius)
                {
                    // Atan2 with x first measures the angle from the +y axis toward +x, in
                    // degrees, matching Sin for x and Cos for y below.
                    double deg360Coordy = (Math.Atan2(xoff, yoff)) / (Math.PI/180);

                    // The offsets from the mapping centre are truncated to whole pixels for the
                    // mapper; a null result leaves the node at 0 drift.
                    Tuple<double, double> altAz = _imageCoordinateMapper.GetAltAzFromCenterPixelOffsets((int)xoff, (int)yoff);
                    if (altAz != null && altAz.Item1 >= 0 && altAz.Item1 < 90)
                    {
                        //  Calculate RaDec from current point                      (Alt, Az as seen from center)
                        Tuple<double, double> radecCenter = _astroCalcService.CalculateRaDecFromAltAz(altAz.Item1, altAz.Item2, _settingsEntity.ObservationLattitude, _settingsEntity.ObservationLongitude, now);
                        //  Calculate Alt, Az from Ra, Dec as seen from north.      (Alt, Az as seen from correct azimuth)
                        Tuple<double, double> altAzOneMinuteEarlier = _astroCalcService.CalculateAltAzFromRaDec(radecCenter.Item1, radecCenter.Item2, _settingsEntity.ObservationLattitude, _settingsEntity.ObservationLongitude, nowMinus1, false);

                        // Altitude and azimuth differences between now and a minute earlier for
                        // the same Ra/Dec.
                        double raDist = altAz.Item1 - altAzOneMinuteEarlier.Item1;
                        double decDist = altAz.Item2 - altAzOneMinuteEarlier.Item2;
                        // Pixels per degree of altitude at this node; the check that altitude is
                        // below 90 keeps this divisor from being 0.
                        double distFactor = radius / (90 - altAz.Item1);
                        double altDist = raDist * distFactor;
                        // The radial distance shrinks by the altitude change in pixels and the
                        // angle below turns by the azimuth change; the drift is the moved point
                        // minus the node.
                        double degToMove = radius - altDist;

                        double rot = deg360Coordy + decDist;
                        // Take degree, convert to radians for trig functions.
                        double xOff = degToMove * Math.Sin(rot * 0.017453292519943295); 
                        double yOff = degToMove * Math.Cos(rot * 0.017453292519943295);

                        double pixelX = (xOff - xoff) / scaleX;
                        double pixelY = (yOff - yoff) / scaleY;

                        lastPixelXPerRaDecPixelX = pixelX;
                        lastPixelYPerRaDecPixelY = pixelY;
                    }
                }

                // The maxima only feed the log line; starting at 0, they report the largest
                // positive drift, or 0 if there is none.
                if (maxPixelXPerRaDecPixelX < lastPixelXPerRaDecPixelX)
                {
                    maxPixelXPerRaDecPixelX = lastPixelXPerRaDecPixelX;
                }
                if (maxPixelYPerRaDecPixelY < lastPixelYPerRaDecPixelY)
                {
                    maxPixelYPerRaDecPixelY = lastPixelYPerRaDecPixelY;
                }

                _lastPixelYPerRaDecPixelY[rowOffs, colOffs] = lastPixelYPerRaDecPixelY;
                _lastPixelXPerRaDecPixelX[rowOffs, colOffs] = lastPixelXPerRaDecPixelX;
            }
        }
        _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(string.Format("Motion offset matrice calculated with 1px discretization. Drift over frame X: {0} Y {1}. Scale X: {2} Y: {3}", maxPixelXPerRaDecPixelX, maxPixelYPerRaDecPixelY, scaleX, scaleY), MessageOrigin.ImageStacking, LogSeverity.Info));
    }

    /// <summary>
    /// One running stack: the timestamp of its first frame, the averaged pixel buffer and the
    /// number of frames folded into it.
    /// </summary>
    private class PixelAccumulator
    {
        private readonly DateTime _exposureObservationTimeStamp;
        private byte[] _combinedExposure;
        private int _combinedExposureCount;

        internal PixelAccumulator(DateTime exposureObservationTimeStamp, byte[] exposure)
        {
            _exposureObservationTimeStamp = exposureObservationTimeStamp;
            Pixels = (byte[])exposure.Clone(); //own copy: it is averaged in place, and stacks started together must not share it
        }

        internal DateTime CapturedAt { get { return _exposureObservationTimeStamp; } }
        internal byte[] Pixels { get { return _combinedExposure; } set { _combinedExposure = value; } }
        internal int FrameCount { get { return _combinedExposureCount; } set { _combinedExposureCount = value; } }
    }
}

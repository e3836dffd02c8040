/*
 * The session of folder processing: the converted images made in it, from which the video and the
 * star trail are made at its end. Only the Night Time and Fixed Time modes end a session, when
 * their acquisition window closes: the acquisition goes idle (or to latest images only) outside the
 * set acquisition pause. The acquisition goes idle during the pause too, which is no end. The night
 * an image belongs to runs from the day cut-off of one day to that of the next.
 */
namespace SyvoMex.Modules.Processing.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Common.Infrastructure;

    public class ProcessingSession
    {
        private readonly SortedList<DateTime, FileInfo> _images = new SortedList<DateTime, FileInfo>();
        private bool _endsWithAcquisitionWindow;
        private int _pauseStartMinutes;
        private int _pauseEndMinutes;
        private volatile bool _acquisitionWindowClosed;

        /// <summary>
        /// Starts an empty session; in the Night Time and Fixed Time modes it ends with the
        /// acquisition window, and the acquisition pauses from the start to the end minute of the day.
        /// </summary>
        public void Start(ContinuousAcquisitionMode mode, int pauseStartMinutes, int pauseEndMinutes)
        {
            _endsWithAcquisitionWindow = mode == ContinuousAcquisitionMode.NightTime || mode == ContinuousAcquisitionMode.FixedTimes;
            _pauseStartMinutes = pauseStartMinutes;
            _pauseEndMinutes = pauseEndMinutes;
            _images.Clear();
        }

        /// <summary>
        /// Adds a converted image taken at the local time, in the modes that end a session.
        /// </summary>
        public void Add(DateTime observedLocal, FileInfo convertedImage)
        {
            if (_endsWithAcquisitionWindow)
                _images[observedLocal] = convertedImage;
        }

        /// <summary>
        /// The acquisition's new status, published at the local time of day.
        /// </summary>
        public void AcquisitionStatusChanged(OperationStatus status, TimeSpan timeOfDay)
        {
            _acquisitionWindowClosed = (status == OperationStatus.RunningAcquisitionIdle || status == OperationStatus.RunningLatestImageAcquisitionOnly) &&
                                       !IsInAcquisitionPause(timeOfDay);
        }

        public bool AcquisitionWindowClosed => _acquisitionWindowClosed;

        /// <summary>
        /// Ends the session: its images, by local observation time; the next session starts empty.
        /// </summary>
        public SortedList<DateTime, FileInfo> End()
        {
            var images = new SortedList<DateTime, FileInfo>(_images);
            _images.Clear();
            return images;
        }

        /// <summary>
        /// The day on which the night of the local time began.
        /// </summary>
        public static DateTime NightOf(DateTime observedLocal, int dayCutoffMinutesFromMidnight)
        {
            return observedLocal.AddMinutes(-dayCutoffMinutesFromMidnight).Date;
        }

        private bool IsInAcquisitionPause(TimeSpan timeOfDay)
        {
            var start = TimeSpan.FromMinutes(_pauseStartMinutes);
            var end = TimeSpan.FromMinutes(_pauseEndMinutes);
            if (start == end)
                return false;
            if (start > end)
                return timeOfDay >= start || timeOfDay <= end;
            return timeOfDay >= start && timeOfDay <= end;
        }
    }
}

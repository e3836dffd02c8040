/*
 * The acquisition start and end times and the pause start and end times now in force; payload of
 * AcquisitionStopStartTimeChangedEvent. Equal pause start and end mean no pause.
 */
using System;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class AcquisitionStopStartTimes
    {
        public AcquisitionStopStartTimes(DateTime acquisitionStartTime, DateTime acquisitionEndTime, DateTime acquisitionPauseStartTime, DateTime acquisitionPauseEndTime)
        {
            AcquisitionStartTime = acquisitionStartTime;
            AcquisitionEndTime = acquisitionEndTime;
            AcquisitionPauseStartTime = acquisitionPauseStartTime;
            AcquisitionPauseEndTime = acquisitionPauseEndTime;
        }

        public DateTime AcquisitionStartTime { get; }

        public DateTime AcquisitionEndTime { get; }

        public DateTime AcquisitionPauseStartTime { get; }

        public DateTime AcquisitionPauseEndTime { get; }
    }
}

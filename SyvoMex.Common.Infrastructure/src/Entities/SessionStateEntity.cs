/*
 * State kept for the running session only (not saved): the last exposure time that gave the
 * target brightness, with the UTC time it was reached.
 */
using System;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public class SessionStateEntity
    {
        public Tuple<DateTime, double> UtcLatestCorrectExposureTimeSeconds { get; set; }
    }
}

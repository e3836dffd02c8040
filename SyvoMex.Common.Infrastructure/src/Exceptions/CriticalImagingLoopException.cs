/*
 * Raised when an imaging step cannot go on (missing parameter, invalid mapping, unsupported
 * sensor type, ...); the acquisition loop treats it as fatal for the current run.
 */
using System;

namespace SyvoMex.Common.Infrastructure.Exceptions
{
    [Serializable]
    public class CriticalImagingLoopException : Exception
    {
        public CriticalImagingLoopException(string message) : base(message)
        {
        }

        public CriticalImagingLoopException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

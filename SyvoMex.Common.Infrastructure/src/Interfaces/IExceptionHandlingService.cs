/*
 * Contract that handles a caught exception according to the chosen policy and tags it with its
 * origin. The calling window is optional and defaults to null.
 */
using System;
using System.Windows;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    /// <summary>
    /// Enable logging and popup notifications of handled exceptions
    /// </summary>
    public interface IExceptionHandlingService
    {
        void HandleException(Exception exception, ExceptionHandlingPolicy exceptionHandlingPolicy, MessageOrigin messageOrigin, Window callingWindow = null);

    }
}

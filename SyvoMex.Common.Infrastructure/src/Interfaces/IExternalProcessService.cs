/*
 * Contract for starting external programs. Registering returns a Guid that is later passed to
 * LaunchOrShowProcess, while LaunchProcess starts a program directly.
 */
using System;
using System.Diagnostics;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    /// <summary>
    /// Deals with external process exits..
    /// </summary>
    public interface IExternalProcessService
    {
        Guid RegisterExternalProcess(ProcessStartInfo startInfo);
        void LaunchProcess(ProcessStartInfo startInfo);
        void LaunchOrShowProcess(Guid processGuid);
    }
}

/*
 * Starts external programs, documents or web addresses through the shell, and keeps track of
 * registered ones. RegisterExternalProcess stores a ProcessStartInfo under a new Guid.
 * LaunchOrShowProcess then either starts that entry and records its Process, or, if the recorded
 * process is still running, restores it and brings its main window to the front. LaunchProcess is
 * a separate fire-and-forget path that keeps no record. A Guid that was never registered leads to
 * nothing being started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.SharedServices.Services
{
    public class ExternalProcessService : IExternalProcessService
    {
        private readonly Dictionary<Guid, ProcessStartInfo> _externalProcessesAndMetadataLookup = new Dictionary<Guid, ProcessStartInfo>();
        private readonly Dictionary<Guid, Process> _externalProcessesAndStatusLookup = new Dictionary<Guid, Process>();
        private readonly IExceptionHandlingService _exceptionHandlingService;

        public ExternalProcessService(IExceptionHandlingService exceptionHandlingService)
        {
            _exceptionHandlingService = exceptionHandlingService;
        }

        public Guid RegisterExternalProcess(ProcessStartInfo startInfo)
        {
            Guid externalProcessGuid = Guid.NewGuid();
            startInfo.UseShellExecute = true; // documents and web addresses open through the shell, as on .NET Framework

            _externalProcessesAndMetadataLookup.Add(externalProcessGuid, startInfo);

            return externalProcessGuid;
        }

        public void LaunchProcess(ProcessStartInfo startInfo)
        {
            startInfo.UseShellExecute = true; // documents and web addresses open through the shell, as on .NET Framework
            try
            {
                // Disposing the Process object only releases the handle this code holds; the
                // started program keeps running.
                using (var proc = new Process { StartInfo = startInfo })
                {
                    proc.Start();
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Error while trying to launch external process. " + e.Message , e);
            }

        }

        public void LaunchOrShowProcess(Guid processGuid)
        {

            if (_externalProcessesAndStatusLookup.ContainsKey(processGuid))
            {

                var proc = _externalProcessesAndStatusLookup[processGuid];

                try
                {
                    // With shell execution the target may be handed to an already running
                    // application, leaving the Process without an associated process. HasExited
                    // then throws, and the catch below treats that as a reason to launch again.
                    if (proc.HasExited)
                    {
                        proc.Dispose();
                        _externalProcessesAndStatusLookup.Remove(processGuid);
                        LaunchAndTrackExternalProcess(processGuid);
                    }
                    else
                    {
                        ShowProcess(proc);
                    }
                }
                catch (Exception)
                {
                    // If launching fails inside the exited branch, the entry has already been
                    // removed and disposed, so only the relaunch runs. That gives one retry, and a
                    // second failure propagates as ApplicationException.
                    if (_externalProcessesAndStatusLookup.ContainsKey(processGuid))
                    {
                        proc.Dispose();
                        _externalProcessesAndStatusLookup.Remove(processGuid);
                    }

                    LaunchAndTrackExternalProcess(processGuid);
                }
            }
            else
            {
                LaunchAndTrackExternalProcess(processGuid);
            }

        }


        private void LaunchAndTrackExternalProcess(Guid processGuid)
        {
            if (_externalProcessesAndMetadataLookup.ContainsKey(processGuid))
            {
                var proc = new Process { StartInfo = _externalProcessesAndMetadataLookup[processGuid] };

                try
                {
                    proc.Start();
                    // The Process is recorded whatever Start returns, so a shell launch that
                    // associates no process is still tracked until a later HasExited call fails.
                    _externalProcessesAndStatusLookup.Add(processGuid, proc);
                }
                catch (Exception ex)
                {
                    proc.Dispose();
                    throw new ApplicationException("Error while launching external application for the first time.", ex);
                }
            }
        }

        private void ShowProcess(Process proc)
        {
            // MainWindowHandle is zero when the process has no visible main window, and in that
            // case nothing is shown.
            IntPtr hWnd = proc.MainWindowHandle;

            if (!hWnd.Equals(IntPtr.Zero))
            {
                // ShowWindow is called only when IsIconic reports the window minimized.
                // SetForegroundWindow then runs in either case.
                if (IsIconic(hWnd))
                {
                    ShowWindow(hWnd, 9);
                }

                SetForegroundWindow(hWnd);
            }
        }

        [DllImport("user32.dll")]
        [SuppressUnmanagedCodeSecurity]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int ShowWindow(IntPtr hWnd, int i);

        [DllImport("user32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int SetForegroundWindow(IntPtr hWnd);

    }
}

/*
 * The built-in status web page (a Pro feature): while WebServerEnable is set and the licence check
 * passes, a small HTTP server listens on WebServerPort and answers "/" with a page showing the
 * program's operation state, the latest captured image's data, the latest observing conditions and
 * the latest saved image ("/latestimage", the newest file of the first latest-image setting that
 * saves its image). The page reloads itself every WebServerPageRefreshSeconds. Without a licence
 * the server stays off. Settings changes (SettingsUpdatedEvent) start, move or stop it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BitFactory.Logging;
using Prism.Events;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.SharedServices.Services
{
    /// <summary>
    /// Keeps the latest operation status, captured image and observing conditions, each pushed in
    /// by a Prism event, in fields and serves them through a small HTTP/1.1 responder written on a
    /// raw TcpListener. UpdateSettings chooses between Start and Stop. Both swap the listener under
    /// _listenerLock, and Start returns early if the same port is already listening. Each accepted
    /// connection is handled on its own task, which reads one request, writes one response with
    /// Connection: close and disposes the client. The page route and the image route both look up
    /// the saved image file on every request, so nothing about that file is cached.
    /// </summary>
    public class WebServerService
    {
        private const string LatestImagePath = "/latestimage";

        /// <summary>
        /// Compared with the lowercased file extension, so ".JPG" matches, while a file of any
        /// other type is never served even if its name fits.
        /// </summary>
        private static readonly string[] LatestImageExtensions = { ".jpg", ".jpeg", ".png" };

        private readonly IEventAggregator _eventAggregator;
        private readonly IExceptionHandlingService _exceptionHandlingService;
        /// <summary>
        /// Only UpdateSettings calls this. A licence that becomes valid later starts the server
        /// only at the next settings update.
        /// </summary>
        private readonly Func<bool> _hasValidLicense;
        /// <summary>
        /// Guards _listener and _listenerPort, so that stopping the old listener and storing the
        /// new one happen as one step.
        /// </summary>
        private readonly object _listenerLock = new object();

        private SettingsEntity _settings;
        private TcpListener _listener;
        private int _listenerPort;

        /// <summary>
        /// These four fields are written by event subscriptions and read by request tasks without a
        /// lock. BuildStatusPage reads each one only once, into a local.
        /// </summary>
        private Tuple<OperationStatus, string> _operationStatus;
        private ImageEntity _latestImage;
        private DateTime? _latestImageReceivedDateTime;
        private ObservingConditionsEntity _observingConditions;

        /// <param name="hasValidLicense">The licence check; the server runs only while it returns true.</param>
        public WebServerService(IEventAggregator eventAggregator, IExceptionHandlingService exceptionHandlingService, SettingsEntity settings, Func<bool> hasValidLicense)
        {
            _eventAggregator = eventAggregator;
            _exceptionHandlingService = exceptionHandlingService;
            _hasValidLicense = hasValidLicense;

            _eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(UpdateSettings);
            _eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(x => _operationStatus = x);
            _eventAggregator.GetEvent<NewImageCreatedEvent>().Subscribe(OnNewImageCreated);
            _eventAggregator.GetEvent<ObservingConditionsUpdatedEvent>().Subscribe(x =>
            {
                // A null tuple or a null first item keeps the last readings on the page instead of
                // blanking them.
                if (x?.Item1 != null)
                    _observingConditions = x.Item1;
            });

            // The settings passed in start the server right away if it is enabled. A failure such
            // as a port already in use is caught inside UpdateSettings, so construction still
            // succeeds.
            UpdateSettings(settings);
        }

        public void UpdateSettings(SettingsEntity settings)
        {
            // Stored even when starting fails, so the page refresh and FindLatestImageFile use the
            // new values. Null settings stop the server, and FindLatestImageFile then returns
            // null.
            _settings = settings;

            try
            {
                if (settings != null && settings.WebServerEnable && _hasValidLicense())
                    Start(settings.WebServerPort);
                else
                    Stop();
            }
            catch (Exception ex)
            {
                // If listener.Start threw, the old listener had already been stopped and the new
                // one was never stored. This Stop then finds nothing and logs nothing. The error
                // goes to the exception service with the LogRecover policy instead of propagating.
                Stop();
                _exceptionHandlingService.HandleException(new ApplicationException("The status web server could not be started on port " + settings?.WebServerPort + ": " + ex.Message, ex),
                    ExceptionHandlingPolicy.LogRecover, MessageOrigin.Webserver);
            }
        }

        private void OnNewImageCreated(ImageEntity imageEntity)
        {
            _latestImage = imageEntity;
            // Local time of arrival, shown as "Latest image". It is not the observation time.
            _latestImageReceivedDateTime = DateTime.Now;
        }

        private void Start(int port)
        {
            lock (_listenerLock)
            {
                // Example: moving from port 8080 to 8080 returns here with no restart and no log.
                // Moving from 8080 to 8081 stops the old listener and binds the new port.
                if (_listener != null && _listenerPort == port)
                    return;

                StopListener();

                // IPAddress.Any listens on every network interface, not only loopback.
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                _listener = listener;
                _listenerPort = port;
                // The loop gets this listener instance, not the field. After a restart, the old
                // loop ends when its own listener is stopped instead of picking up the new one.
                Task.Run(() => AcceptClients(listener));
            }

            // Published outside the lock, so log subscribers run while the lock is not held.
            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Status web server started on port " + port, MessageOrigin.Webserver, LogSeverity.Status));
        }

        private void Stop()
        {
            bool wasRunning;
            lock (_listenerLock)
            {
                // Logs "stopped" only when a listener existed. Settings updates that keep the
                // server disabled stay silent.
                wasRunning = _listener != null;
                StopListener();
            }

            if (wasRunning)
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Status web server stopped", MessageOrigin.Webserver, LogSeverity.Status));
        }

        private void StopListener()
        {
            _listener?.Stop();
            _listener = null;
        }

        private async Task AcceptClients(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Stopping the listener makes this await throw, and that is how the loop ends.
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped
                    return;
                }

                // Not awaited, so one slow client does not hold up accepting the next.
                var _ = Task.Run(() => HandleClient(client));
            }
        }

        private void HandleClient(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    // A client that sends nothing for 10 s makes ReadLine throw. That is caught
                    // below and logged.
                    stream.ReadTimeout = 10000;
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var requestLine = reader.ReadLine() ?? string.Empty;

                    // Skip the request headers
                    string headerLine;
                    // Reads up to the blank line that ends the headers, or up to the end of the
                    // stream (null). Any request body is never read.
                    while (!string.IsNullOrEmpty(headerLine = reader.ReadLine()))
                    {
                    }

                    var requestParts = requestLine.Split(' ');
                    // Example: "GET /latestimage?x=1 HTTP/1.1" gives "/latestimage". An empty
                    // request line splits into [""], so path becomes "/" and the method check
                    // below gives 405.
                    var path = requestParts.Length > 1 ? requestParts[1].Split('?')[0] : "/";

                    if (requestParts[0] != "GET" && requestParts[0] != "HEAD")
                    {
                        WriteResponse(stream, "405 Method Not Allowed", "text/plain", Encoding.UTF8.GetBytes("Method not allowed"));
                    }
                    else if (path == "/" || path.Equals("/index.html", StringComparison.OrdinalIgnoreCase))
                    {
                        // The page is rebuilt for every request from the current field values.
                        WriteResponse(stream, "200 OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(BuildStatusPage()));
                    }
                    else if (path.Equals(LatestImagePath, StringComparison.OrdinalIgnoreCase) && FindLatestImageFile() is FileInfo latestImageFile)
                    {
                        // Every other allowed extension, i.e. .jpg and .jpeg, is sent as
                        // image/jpeg.
                        var contentType = latestImageFile.Extension.ToLower() == ".png" ? "image/png" : "image/jpeg";
                        // The whole file is read into memory. If reading fails, for example
                        // because the file is being written, the exception is logged below and the
                        // client gets no response.
                        WriteResponse(stream, "200 OK", contentType, File.ReadAllBytes(latestImageFile.FullName));
                    }
                    else
                    {
                        // Also reached for /latestimage when no matching file exists.
                        WriteResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed request is logged at Info level and does not affect the listener or
                // other connections.
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Status web server request failed: " + ex.Message, MessageOrigin.Webserver, LogSeverity.Info));
            }
        }

        private static void WriteResponse(Stream stream, string status, string contentType, byte[] body)
        {
            // Content-Length is the body's byte count. Connection: close matches the
            // one-request-per-connection handling, and no-cache makes each refresh fetch fresh
            // data.
            var header = "HTTP/1.1 " + status + "\r\n" +
                         "Content-Type: " + contentType + "\r\n" +
                         "Content-Length: " + body.Length + "\r\n" +
                         "Cache-Control: no-cache\r\n" +
                         "Connection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// The newest saved latest image: a .jpg/.png file named after the first latest-image setting that saves its image.
        /// </summary>
        private FileInfo FindLatestImageFile()
        {
            // Only the first entry with saving on and both directory and name set is used. Later
            // entries are ignored even if their images are newer.
            var latestImageSettings = _settings?.LatestImageSettingsEntities?.FirstOrDefault(x =>
                x.SaveLatestImage && !string.IsNullOrWhiteSpace(x.LatestImageSaveDirectory) && !string.IsNullOrWhiteSpace(x.LatestImageFileSaveName));

            if (latestImageSettings == null)
                return null;

            var directory = new DirectoryInfo(latestImageSettings.LatestImageSaveDirectory);
            if (!directory.Exists)
                return null;

            // The name is a prefix. For example, "latest" matches "latest.jpg" and "latest-2.png",
            // while "latest.txt" is dropped by the extension filter. The file written most
            // recently wins.
            return directory.EnumerateFiles(latestImageSettings.LatestImageFileSaveName + "*")
                .Where(f => LatestImageExtensions.Contains(f.Extension.ToLower()))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
        }

        private string BuildStatusPage()
        {
            var rows = new List<Tuple<string, string>>();
            var operationStatus = _operationStatus;
            var latestImage = _latestImage;
            var observingConditions = _observingConditions;

            // A status whose detail is empty or whitespace shows only the status value. Otherwise
            // the detail follows after ": ".
            rows.Add(Tuple.Create("Status", operationStatus == null ? "Not started" : operationStatus.Item1 + (string.IsNullOrWhiteSpace(operationStatus.Item2) ? "" : ": " + operationStatus.Item2)));
            rows.Add(Tuple.Create("Page created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));

            if (latestImage != null)
            {
                // The time the image event arrived, in local time. The observation time in the
                // next row is shown as the stored string.
                rows.Add(Tuple.Create("Latest image", _latestImageReceivedDateTime?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? ""));
                rows.Add(Tuple.Create("Observation time (UTC)", latestImage.UtcObservationDateTime ?? ""));
                rows.Add(Tuple.Create("Camera", latestImage.CameraName ?? ""));
                rows.Add(Tuple.Create("Exposure time (s)", latestImage.ExposureTime.ToString(CultureInfo.InvariantCulture)));
                if (latestImage.Gain != null)
                    rows.Add(Tuple.Create("Gain", latestImage.Gain.Value.ToString(CultureInfo.InvariantCulture)));
                if (latestImage.CameraTemperature != null)
                    rows.Add(Tuple.Create("Camera temperature (°C)", latestImage.CameraTemperature.Value.ToString(CultureInfo.InvariantCulture)));
            }

            if (observingConditions != null)
            {
                // Key and text pairs from the conditions entity are appended after the image rows,
                // in the order the dictionary enumerates them.
                foreach (var item in observingConditions.ToStringDictionary())
                    rows.Add(Tuple.Create(item.Key, item.Value));
            }

            var page = new StringBuilder();
            page.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n");
            // With no refresh interval set, the page has no refresh meta tag and does not reload
            // itself.
            if (_settings?.WebServerPageRefreshSeconds != null)
                page.Append("<meta http-equiv=\"refresh\" content=\"" + _settings.WebServerPageRefreshSeconds.Value + "\">\n");
            // Every text is HTML-encoded, including values that arrive through events.
            page.Append("<title>" + WebUtility.HtmlEncode(GlobalConstants.InUseApplicationName) + " Status</title>\n</head>\n<body>\n");
            page.Append("<h1>" + WebUtility.HtmlEncode(GlobalConstants.InUseApplicationName) + " Status</h1>\n<table>\n");
            foreach (var row in rows)
                page.Append("<tr><td>" + WebUtility.HtmlEncode(row.Item1) + "</td><td>" + WebUtility.HtmlEncode(row.Item2) + "</td></tr>\n");
            page.Append("</table>\n");
            // The file is looked up again when the page is built. If it disappears before the
            // browser requests /latestimage, that request gets 404.
            if (FindLatestImageFile() != null)
                page.Append("<p><img src=\"" + LatestImagePath + "\" alt=\"Latest image\" style=\"max-width:100%\"></p>\n");
            page.Append("</body>\n</html>\n");
            return page.ToString();
        }
    }
}

/*
 * The connection to one INDIGO server, speaking the JSON protocol over TCP: asks for all
 * properties (getProperties), reads the server's def/set...Vector, deleteProperty and message
 * messages into devices and their properties, asks for BLOBs as URLs (enableBLOB) and fetches a
 * BLOB from that URL over HTTP on the same host and port, and sends the properties' CHANGE
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BitFactory.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    /// <summary>
    /// Keeps the TCP connection to one INDIGO server and the devices it reports. Connect opens the
    /// socket within a time limit, creates an HttpClient for the same host and port, starts a
    /// long-running reader and then sends getProperties. The reader parses the stream as a run of
    /// JSON objects. Handle dispatches each top-level member by name: def...Vector members create
    /// or update properties on devices created on first sight, set...Vector members update known
    /// ones, and deleteProperty removes a property or a whole device. Send and the reader's end of
    /// stream both take writeLock, so once reading stops every later Send throws.
    /// </summary>
    public class Server : Indigo, IDisposable
    {
        /// <summary>Protocol version sent with getProperties (2.0).</summary>
        private const int ProtocolVersion = 512;

        /// <summary>
        /// Shared by both directions: writing a ChangeMessage drops its two null vector members,
        /// and Read uses it to populate the private DataMember fields of properties.
        /// </summary>
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        private readonly string name;
        private readonly string host;
        private readonly int port;
        /// <summary>
        /// Locked on itself because the reader thread adds and removes devices while callers read;
        /// Devices hands out a copy.
        /// </summary>
        private readonly List<Device> devices = new List<Device>();
        /// <summary>
        /// Writes come from caller threads (property changes) and from the reader thread
        /// (enableBLOB), so whole messages are written under this lock and never interleave.
        /// </summary>
        private readonly object writeLock = new object();
        private TcpClient client;
        private Stream stream;
        private HttpClient httpClient;

        public event ServerConnectedHandler ServerConnected;
        public event ServerDisconnectedHandler ServerDisconnected;
        public event DeviceAddedHandler DeviceAdded;
        public event DeviceRemovedHandler DeviceRemoved;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name shown for the server.</param>
        /// <param name="host">Host name or IP address.</param>
        /// <param name="port">TCP port.</param>
        /// <param name="loggingService">For logging.</param>
        public Server(string name, string host, int port, ILoggingService loggingService) : base(loggingService)
        {
            this.name = name;
            this.host = host;
            this.port = port;
        }

        public string Name => name;
        public string Host => host;
        public int Port => port;

        /// <summary>
        /// False before Connect, after a timed-out Connect and after Disconnect, since client is
        /// null then.
        /// </summary>
        public bool IsConnected => client != null && client.Connected;

        public IReadOnlyList<Device> Devices
        {
            get { lock (devices) return devices.ToList().AsReadOnly(); }
        }

        public Device GetDevice(string deviceName)
        {
            lock (devices) return devices.FirstOrDefault(d => d.Name == deviceName);
        }

        /// <summary>
        /// Connects, starts reading the server's messages and asks for all properties.
        /// </summary>
        public async Task Connect(int timeoutSeconds)
        {
            client = new TcpClient();
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                try
                {
                    // The token cancels the attempt after timeoutSeconds, e.g. 10 s for 10; the
                    // cancellation becomes a TimeoutException and the half-made client is dropped.
                    await client.ConnectAsync(host, port, timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    client.Dispose();
                    client = null;
                    throw new TimeoutException($"The INDIGO server {host}:{port} did not answer within {timeoutSeconds} s");
                }
            }
            stream = client.GetStream();
            // Relative BLOB paths are resolved against this base address; the timeout is at least
            // 30 s, so a connect timeout of 5 gives 30 s and 60 gives 60 s.
            httpClient = new HttpClient { BaseAddress = new Uri($"http://{host}:{port}"), Timeout = TimeSpan.FromSeconds(Math.Max(timeoutSeconds, 30)) };
            loggingService?.LogEvent($"Connected to INDIGO server {host}:{port}", MessageOrigin.Indigo, LogSeverity.Info);
            // Started before getProperties goes out, so no answer is missed; LongRunning gives it
            // its own thread because it blocks on stream reads until the connection ends.
            Task.Factory.StartNew(ReadMessages, TaskCreationOptions.LongRunning);
            ServerConnected?.Invoke(this);
            // Sent last, after stream is set, so Send finds a stream.
            Send(new JObject { ["getProperties"] = new JObject { ["version"] = ProtocolVersion, ["client"] = GlobalConstants.ApplicationName } });
        }

        public void Disconnect()
        {
            // Disposing the client closes the stream, which ends ReadMessages and so raises
            // ServerDisconnected from the reader thread.
            client?.Dispose();
            client = null;
            httpClient?.Dispose();
            httpClient = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Sends a CHANGE message.
        /// </summary>
        internal void Send(ChangeMessage message)
        {
            // Only the vector the property filled ends up in the JSON, e.g.
            // {"newSwitchVector":{...}}.
            Send(JObject.FromObject(message, serializer));
        }

        private void Send(JObject message)
        {
            // Encoded outside the lock; objects go out back to back with no separator, as the
            // reader side also expects.
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            lock (writeLock)
            {
                // Null before Connect and once the reader has stopped.
                if (stream == null)
                {
                    throw new InvalidOperationException($"Not connected to the INDIGO server {host}:{port}");
                }
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Fetches a BLOB from the URL a BLOB item holds (a path on this server or a full URL).
        /// </summary>
        public Task<byte[]> FetchBlob(string url, CancellationToken cancellationToken)
        {
            // Needs a prior Connect, since httpClient is only set there; a full URL is used as is,
            // a path goes to this server.
            return httpClient.GetByteArrayAsync(url, cancellationToken);
        }

        private void ReadMessages()
        {
            try
            {
                // SupportMultipleContent lets one reader parse successive top-level objects from
                // the open stream; DateParseHandling.None keeps date-like strings as strings.
                using (var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8)) { SupportMultipleContent = true, DateParseHandling = DateParseHandling.None })
                {
                    while (reader.Read())
                    {
                        // JObject.Load consumes up to the matching end of the object, so the loop
                        // resumes at the next message.
                        if (reader.TokenType == JsonToken.StartObject)
                        {
                            Handle(JObject.Load(reader));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A read error while client is still set is logged as a warning.
                if (client != null)
                {
                    loggingService?.LogEvent($"INDIGO server {host}:{port}: {e.Message}", MessageOrigin.Indigo, LogSeverity.Warning);
                }
            }
            // Cleared under the write lock so a concurrent Send either finishes its write or sees
            // null and throws.
            lock (writeLock)
            {
                stream = null;
            }
            loggingService?.LogEvent($"Disconnected from INDIGO server {host}:{port}", MessageOrigin.Indigo, LogSeverity.Info);
            ServerDisconnected?.Invoke(this);
        }

        private void Handle(JObject message)
        {
            foreach (JProperty m in message.Properties())
            {
                // One message may carry several members, each handled in order; non-object members
                // and unknown names are skipped.
                if (!(m.Value is JObject body))
                {
                    continue;
                }
                switch (m.Name)
                {
                    // Each message is read into a fresh property of the matching kind;
                    // Device.Define either adds it or merges it into the one already known.
                    case "defTextVector": Define(Read(new TextProperty(loggingService), body)); break;
                    case "defNumberVector": Define(Read(new NumberProperty(loggingService), body)); break;
                    case "defSwitchVector": Define(Read(new SwitchProperty(loggingService), body)); break;
                    case "defLightVector": Define(Read(new LightProperty(loggingService), body)); break;
                    case "defBLOBVector": Define(Read(new BLOBProperty(loggingService), body)); break;
                    case "setTextVector": Change(Read(new TextProperty(loggingService), body)); break;
                    case "setNumberVector": Change(Read(new NumberProperty(loggingService), body)); break;
                    case "setSwitchVector": Change(Read(new SwitchProperty(loggingService), body)); break;
                    case "setLightVector": Change(Read(new LightProperty(loggingService), body)); break;
                    case "setBLOBVector": Change(Read(new BLOBProperty(loggingService), body)); break;
                    // A deleteProperty without "name" casts to a null string, which Delete takes
                    // as removal of the whole device.
                    case "deleteProperty": Delete((string)body["device"], (string)body["name"]); break;
                    case "message":
                        loggingService?.LogEvent($"INDIGO {(string)body["device"]}: {(string)body["message"]}", MessageOrigin.Indigo, LogSeverity.Info);
                        break;
                }
            }
        }

        private static T Read<T>(T property, JObject body) where T : Property
        {
            using (JsonReader reader = body.CreateReader())
            {
                // Members absent from the body keep their defaults, so Property.Update can keep
                // its older values where these are null.
                serializer.Populate(reader, property);
            }
            return property;
        }

        private void Define(Property property)
        {
            Device device;
            bool added = false;
            // DeviceAdded is raised after the lock is released and before the first property is
            // defined, so subscribers can attach to the device's group and property events in
            // time.
            lock (devices)
            {
                device = devices.FirstOrDefault(d => d.Name == property.DeviceName);
                if (device == null)
                {
                    device = new Device(property.DeviceName, this, loggingService);
                    devices.Add(device);
                    added = true;
                }
            }
            if (added)
            {
                DeviceAdded?.Invoke(device);
            }
            device.Define(property);
            if (property is BLOBProperty)
            {
                // BLOBs come as URLs to fetch, not inline
                Send(new JObject { ["enableBLOB"] = new JObject { ["device"] = property.DeviceName, ["name"] = property.Name, ["value"] = "URL" } });
            }
        }

        private void Change(Property property)
        {
            // Values for a device that was never defined are dropped.
            GetDevice(property.DeviceName)?.Change(property);
        }

        /// <summary>
        /// Deletes one property, or the whole device when no property is named.
        /// </summary>
        private void Delete(string deviceName, string propertyName)
        {
            Device device = GetDevice(deviceName);
            if (device == null)
            {
                return;
            }
            if (propertyName != null)
            {
                device.Delete(propertyName);
            }
            else
            {
                lock (devices)
                {
                    // Only DeviceRemoved is raised; the device's groups and properties raise no
                    // removal events.
                    devices.Remove(device);
                }
                DeviceRemoved?.Invoke(device);
            }
        }

        public override string ToString()
        {
            return $"{name} ({host}:{port})";
        }
    }
}

/*
 * Stands in for an INDIGO server: listens on localhost, answers the JSON protocol (getProperties,
 * new...Vector, enableBLOB) for one simulated CCD, and serves the images as BLOB URLs over HTTP on
 * the same port. Each connection gets its own simulated device. Announce makes it known by
 * multicast DNS as INDIGO servers do (service type _indigo._tcp, its port and 127.0.0.1).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace IndigoServer
{
    public sealed class IndigoServerStandIn : IDisposable
    {
        public const string DeviceName = "CCD Simulator";
        public const int SensorWidth = 640;
        public const int SensorHeight = 480;

        private readonly ConcurrentDictionary<string, byte[]> blobs = new ConcurrentDictionary<string, byte[]>();
        private TcpListener listener;
        private int blobCount;
        private MulticastService mdns;
        private ServiceDiscovery discovery;

        /// <summary>Starts listening on 127.0.0.1; port 0 takes a free port. Returns the port.</summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(AcceptLoop);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Answers multicast DNS queries for INDIGO servers with this server (after Start).</summary>
        public void Announce()
        {
            mdns = new MulticastService();
            discovery = new ServiceDiscovery(mdns);
            discovery.Advertise(new ServiceProfile("INDIGO server stand-in", "_indigo._tcp", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, new[] { IPAddress.Loopback }));
            mdns.Start();
        }

        public void Dispose()
        {
            discovery?.Dispose();
            mdns?.Dispose();
            listener?.Stop();
        }

        /// <summary>Keeps an image for HTTP and returns its path.</summary>
        internal string StoreBlob(byte[] data)
        {
            string path = $"/blob/{Interlocked.Increment(ref blobCount)}.raw";
            blobs[path] = data;
            return path;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>An HTTP request starts with "GET"; anything else is a JSON session.</summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var first = new byte[1];
                    if (client.Client.Receive(first, 0, 1, SocketFlags.Peek) == 0)
                        return;
                    if (first[0] == (byte)'G')
                        ServeHttp(client.GetStream());
                    else
                        new SimulatedCcdSession(this, client.GetStream()).Run();
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                }
            }
        }

        private void ServeHttp(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = (reader.ReadLine() ?? string.Empty).Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            string path = request.Length > 1 ? request[1] : string.Empty;
            byte[] body;
            string status = blobs.TryGetValue(path, out body) ? "200 OK" : "404 Not Found";
            body = body ?? new byte[0];
            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/octet-stream\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}

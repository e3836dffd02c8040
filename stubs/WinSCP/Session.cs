// Stands in for the WinSCP .NET assembly (WinSCPnet, not served by any registry): the SFTP session calls FtpService makes
// (open, file exists, remove, put from a stream, move); the SFTP work is handed on to SSH.NET.
using System;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp
    }

    public enum TransferMode
    {
        Binary
    }

    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; } = Protocol.Sftp;
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int TimeoutInMilliseconds { get; set; } = 15000;

        /// <summary>Without it the server's host key is refused (no fingerprint list is kept here).</summary>
        public bool GiveUpSecurityAndAcceptAnySshHostKey { get; set; }
    }

    public sealed class TransferOptions
    {
        public TransferMode TransferMode { get; set; } = TransferMode.Binary;
    }

    public class SessionException : Exception
    {
        public SessionException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public sealed class Session : IDisposable
    {
        private SftpClient _client;

        public bool Opened => _client?.IsConnected == true;

        public void Open(SessionOptions options)
        {
            if (Opened)
            {
                throw new InvalidOperationException("Session is already opened");
            }
            if (options.Protocol != Protocol.Sftp)
            {
                throw new NotSupportedException("Only SFTP sessions are supported");
            }
            var timeout = TimeSpan.FromMilliseconds(options.TimeoutInMilliseconds > 0 ? options.TimeoutInMilliseconds : 15000);
            var connectionInfo = new PasswordConnectionInfo(options.HostName, options.PortNumber > 0 ? options.PortNumber : 22,
                options.UserName, options.Password ?? string.Empty) { Timeout = timeout };
            var client = new SftpClient(connectionInfo) { OperationTimeout = timeout };
            client.HostKeyReceived += (sender, e) => e.CanTrust = options.GiveUpSecurityAndAcceptAnySshHostKey;
            try
            {
                client.Connect();
            }
            catch (Exception ex) when (ex is SshException || ex is System.Net.Sockets.SocketException)
            {
                client.Dispose();
                throw new SessionException("Connection to " + options.HostName + " failed: " + ex.Message, ex);
            }
            _client = client;
        }

        /// <summary>
        /// Failures here come out as SSH.NET exceptions without being wrapped, whereas WinSCP
        /// reports a failed operation as a SessionException.
        /// </summary>
        public bool FileExists(string path) => Client.Exists(path);

        public void RemoveFile(string path) => Client.DeleteFile(path);

        /// <summary>
        /// The options argument is ignored, so every upload is binary and overwrites an existing
        /// remote file; in WinSCP the transfer options decide how the file is sent.
        /// </summary>
        public void PutFile(Stream stream, string remoteFilePath, TransferOptions options = null)
        {
            Client.UploadFile(stream, remoteFilePath, true);
        }

        public void MoveFile(string sourcePath, string targetPath) => Client.RenameFile(sourcePath, targetPath);

        public void Dispose()
        {
            if (_client != null)
            {
                if (_client.IsConnected)
                {
                    _client.Disconnect();
                }
                _client.Dispose();
                _client = null;
            }
        }

        private SftpClient Client => _client ?? throw new InvalidOperationException("Session is not opened");
    }
}

/*
 * Contract for uploading a file to an FTP or SFTP server, either from a memory stream or from a
 * path. Both overloads take the same connection, credential, timeout and logging options and
 * return a success flag.
 */
using System.IO;
using System.Threading.Tasks;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    public interface IFtpService
    {
        /// <summary>
        /// Creates a MemoryStream copy of the passed FileStream and then uploads the file
        /// </summary>
        /// <param name="streamToUpload"></param>
        /// <param name="newFileName"></param>
        /// <param name="ftpServer"></param>
        /// <param name="useSftp"></param>
        /// <param name="ftpPort"></param>
        /// <param name="ftpDirectory"></param>
        /// <param name="userName"></param>
        /// <param name="userAuthentication"></param>
        /// <param name="ftpTimeoutSeconds"></param>
        /// <param name="logFtpOperation"></param>
        /// <param name="doNoteDeleteFileBeforeReplace"></param>
        /// <returns></returns>
        Task<bool> TransferFileFtp(MemoryStream streamToUpload, string newFileName, string ftpServer, bool useSftp,
            int? ftpPort, string ftpDirectory, string userName, string userAuthentication,
            int ftpTimeoutSeconds, bool logFtpOperation, bool doNoteDeleteFileBeforeReplace);
        /// <summary>
        /// Same options as the stream overload, but the source is a file given by its full path.
        /// ftpPort is nullable, and the timeout is given in seconds.
        /// </summary>
        Task<bool> TransferFileFtp(string fileToUploadFullName, string newFileName, string ftpServer, bool useSftp,
            int? ftpPort, string ftpDirectory, string userName, string userAuthentication,
            int ftpTimeoutSeconds, bool logFtpOperation, bool doNoteDeleteFileBeforeReplace);
    }
}

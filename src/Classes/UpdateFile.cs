/*
 * Client side of a byte-coded TCP update protocol. Both public operations connect to Hostname and
 * Port, send UpdatePC, read a 4-byte file count and then one '|'-separated UTF-16 header per file
 * giving length, name, UTC timestamp and directory. CheckFile only tests whether any listed file
 * is missing or stale under the working directory, while DownloadUpdateFile answers Yes, streams
 * the bytes to disk and stamps the write time. Progress goes out through
 * FileTransferProgressChanged, and IsInsideDirectory keeps targets under the working directory.
 * Each operation opens its own connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace PJT_C_U.Classes
{
    /// <summary>
    /// Snapshot of one file's transfer; callers pass a one-based position, so CurrentFilePosition
    /// runs from 1 to TotalFileCount.
    /// </summary>
    public class FileTransferProgressChangedEventArgs : EventArgs
    {
        public long CurrentFileTransferredBytes { get; } = 0;
        public long CurrentFileTotalBytes { get; } = 0;
        public int TotalFileCount { get; } = 0;
        public int CurrentFilePosition { get; } = 0;
        public string CurrentFileName { get; } = "";

        public FileTransferProgressChangedEventArgs(int totalFileCount, int currentFilePosition, long currentFileTotalBytes, long currentFileTransferredBytes, string currentFileName)
        {
            TotalFileCount = totalFileCount;
            CurrentFilePosition = currentFilePosition;
            CurrentFileTotalBytes = currentFileTotalBytes;
            CurrentFileTransferredBytes = currentFileTransferredBytes;
            CurrentFileName = currentFileName;
        }

        /// <summary>
        /// Rounded share of the current file received: 1500 of 4096 bytes gives 36.6, returned as
        /// 37. A zero total returns 0 instead of dividing by zero.
        /// </summary>
        public int ProgressPercentage
        {
            get
            {
                if (CurrentFileTotalBytes == 0)
                    return 0;

                return (int)Math.Round((double)CurrentFileTransferredBytes / CurrentFileTotalBytes * 100, 0);
            }
        }
    }

    /// <summary>
    /// Shared socket settings: read and write timeout in milliseconds, buffer size for header and
    /// data reads, and the timestamp format exchanged with the server.
    /// </summary>
    internal class Global
    {
        public Global()
        { }

        public static int SocketTimeout = 10000;
        public static int SocketBufferSize = 4096;
        public static string DateFormat = "yyyyMMddHHmmss";
    }

    internal class UpdateFile
    {
        public event FileTransferProgressChangedEventHandler FileTransferProgressChanged;
        public delegate void FileTransferProgressChangedEventHandler(object sender, FileTransferProgressChangedEventArgs e);

        /// <summary>
        /// Count from the latest CheckFile or DownloadUpdateFile call, overwritten by each and
        /// copied into progress events.
        /// </summary>
        private int _totalFileCount = 0;

        public string Hostname { get; set; } = "";
        public int Port { get; set; } = 0;

        public UpdateFile()
        { }

        public UpdateFile(string hostname, int port)
        {
            this.Hostname = hostname;
            this.Port = port;
        }

        /// <summary>
        /// Sends Cancel and returns true at the first file that is missing or has a different UTC
        /// write time, answering No to the headers before it. Returns false otherwise. Connect
        /// errors, timeouts and malformed headers also return false, so false cannot tell up to
        /// date from unreachable.
        /// </summary>
        public bool CheckFile()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(this.Hostname, this.Port);
                    using (NetworkStream ns = client.GetStream())
                    {
                        ns.WriteTimeout = Global.SocketTimeout;
                        ns.ReadTimeout = Global.SocketTimeout;
                        ns.WriteByte((byte)FileProtocol.UpdatePC);

                        // The count is 4 raw bytes read in this machine's byte order; if fewer
                        // arrive, ToInt32 throws and the catch returns false.
                        byte[] response = new BinaryReader(ns).ReadBytes(4);
                        this._totalFileCount = BitConverter.ToInt32(response, 0);

                        for (int i = 0; i < this._totalFileCount; i++)
                        {
                            byte[] buffer = new byte[Global.SocketBufferSize];
                            // Each header comes from a single Read of up to 4096 bytes, decoded as
                            // UTF-16 and split on '|'. Fewer than four fields throws.
                            int bytesRead = ns.Read(buffer, 0, buffer.Length);

                            string[] received = Encoding.Unicode.GetString(buffer, 0, bytesRead).Trim().Split('|');
                            long fileLength = received[0].To<long>();
                            string fileName = received[1];
                            string lastModified = received[2];
                            string directory = received[3];

                            // The directory field is appended as is, so without a leading
                            // separator it joins onto the last folder name. An empty field targets
                            // the working directory itself.
                            string saveDirectory = Directory.GetCurrentDirectory() + directory;

                            string savePath = saveDirectory + @"\" + fileName;

                            var file = new FileInfo(savePath);
                            // A file is outdated only if its folder and full path both resolve
                            // under the working directory and it is absent or its formatted UTC
                            // write time differs from the server string. Paths that escape the
                            // directory are answered No.
                            if (IsInsideDirectory(saveDirectory, Directory.GetCurrentDirectory()) &&
                                IsInsideDirectory(savePath, Directory.GetCurrentDirectory()) &&
                                (!file.Exists || file.LastWriteTimeUtc.ToString(Global.DateFormat) != lastModified))
                            {
                                ns.WriteByte((byte)FileProtocol.Cancel);
                                return true;
                            }
                            else
                            {
                                ns.WriteByte((byte)FileProtocol.No);
                            }
                        }
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads each outdated file into the working directory and answers No for the rest.
        /// Unlike CheckFile, failures reach the caller.
        /// </summary>
        public void DownloadUpdateFile()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(this.Hostname, this.Port);
                    using (NetworkStream ns = client.GetStream())
                    {
                        ns.WriteTimeout = Global.SocketTimeout;
                        ns.ReadTimeout = Global.SocketTimeout;
                        ns.WriteByte((byte)FileProtocol.UpdatePC);

                        byte[] response = new BinaryReader(ns).ReadBytes(4);
                        this._totalFileCount = BitConverter.ToInt32(response, 0);

                        for (int i = 0; i < this._totalFileCount; i++)
                        {
                            byte[] buffer = new byte[Global.SocketBufferSize];
                            int bytesRead = ns.Read(buffer, 0, buffer.Length);

                            string[] received = Encoding.Unicode.GetString(buffer, 0, bytesRead).Trim().Split('|');
                            long fileLength = received[0].To<long>();
                            string fileName = received[1];
                            string lastModified = received[2];
                            string directory = received[3];

                            string saveDirectory = Directory.GetCurrentDirectory() + directory;

                            string savePath = saveDirectory + @"\" + fileName;

                            var file = new FileInfo(savePath);
                            if (IsInsideDirectory(saveDirectory, Directory.GetCurrentDirectory()) &&
                                IsInsideDirectory(savePath, Directory.GetCurrentDirectory()) &&
                                (!file.Exists || file.LastWriteTimeUtc.ToString(Global.DateFormat) != lastModified))
                            {
                                // Intermediate folders are created too, so nested directory fields
                                // need no prior setup.
                                if (!Directory.Exists(saveDirectory))
                                    Directory.CreateDirectory(saveDirectory);

                                // Yes asks the server to send fileLength raw bytes, which the loop
                                // below reads until that count is reached.
                                ns.WriteByte((byte)FileProtocol.Yes);

                                Stopwatch stopwatch = new Stopwatch();
                                stopwatch.Start();
                                using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                                using (var writer = new BinaryWriter(fs))
                                {
                                    long totalBytesReceived = 0;

                                    buffer = new byte[Global.SocketBufferSize];
                                    // A zero-byte read means the connection closed early and
                                    // raises EndOfStreamException. A stall past the read timeout
                                    // makes Read throw instead.
                                    while (totalBytesReceived < fileLength)
                                    {
                                        bytesRead = ns.Read(buffer, 0, buffer.Length);
                                        if (bytesRead == 0)
                                            throw new EndOfStreamException();
                                        writer.Write(buffer, 0, bytesRead);
                                        writer.Flush();
                                        totalBytesReceived += bytesRead;

                                        // Progress is throttled to about one event per 10 ms so a
                                        // fast transfer does not flood the handler.
                                        if (stopwatch.ElapsedMilliseconds > 10)
                                        {
                                            if (FileTransferProgressChanged != null)
                                            {
                                                FileTransferProgressChangedEventArgs args = new FileTransferProgressChangedEventArgs(this._totalFileCount, i + 1, fileLength, totalBytesReceived, fileName);
                                                FileTransferProgressChanged.Invoke(this, args);
                                            }

                                            stopwatch.Restart();
                                        }
                                    }
                                }

                                // Stamping the server time as the UTC write time makes a later
                                // CheckFile format the same string and treat the file as current.
                                DateTime lastWriteTime = DateTime.ParseExact(lastModified, Global.DateFormat, null);
                                file.LastWriteTimeUtc = lastWriteTime;

                                // ETX is sent only after the file is fully written and stamped.
                                ns.WriteByte((byte)FileProtocol.ETX);
                            }
                            else
                            {
                                ns.WriteByte((byte)FileProtocol.No);
                            }
                            
                            // Sent for every listed file, downloaded or skipped, with transferred
                            // equal to total so the percentage reads 100. The third of five files
                            // reports position 3 of 5.
                            var e = new FileTransferProgressChangedEventArgs(this._totalFileCount, i + 1, fileLength, fileLength, fileName);
                            FileTransferProgressChanged?.Invoke(this, e);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Both paths are made absolute, resolving '..', and given a trailing separator before a
        /// case-insensitive prefix test. Base C:\app\ accepts C:\app\sub\ but rejects C:\apple\ and
        /// C:\app\..\x\.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDirectory)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            string basePath = Path.GetFullPath(baseDirectory);
            if (!basePath.EndsWith(separator))
                basePath += separator;

            string fullPath = Path.GetFullPath(path);
            if (!fullPath.EndsWith(separator))
                fullPath += separator;

            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One-byte codes on the wire; this class sends UpdatePC, Yes, No, Cancel and ETX.
    /// </summary>
    internal enum FileProtocol : byte
    {
        STX = 0x0a,
        ETX = 0x0b,
        FileUpload = 0x65,
        FileDownload = 0x66,
        UpdatePC = 0x6e,
        UpdatePDA = 0x6f,
        Yes = 0xc8,
        No = 0xc9,
        Cancel = 0xcb
    }
}

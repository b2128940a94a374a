/*
 * Drives UpdateFile and the updater executable over real loopback TCP. Files are served from one
 * temp folder by UpdateServer run under mono, and the client writes into a second temp folder set
 * as the current directory. The tests cover a full download with progress events and change
 * detection, a missing server, a connection cut mid-file, and the whole program end to end.
 * Dispose kills the server process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PJT_C_U.Classes;
using Xunit;

namespace PJT_C_U.Tests
{
    // One class, so that the tests which set the current directory don't run in parallel.
    public class UpdateFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh folders and its own
        /// port.
        /// </summary>
        private readonly string _serverFolder = NewFolder();
        private readonly string _clientFolder = NewFolder();
        private readonly int _port = FreePort();
        /// <summary>
        /// Set only by StartServer; it stays null in tests that listen themselves or start nothing,
        /// which Dispose checks.
        /// </summary>
        private Process _server;

        [Fact]
        public void CheckFile_And_DownloadUpdateFile_BringTheChangedFiles()
        {
            File.WriteAllText(Path.Combine(_serverFolder, "a.txt"), "first");
            // A whole-second time, since the file times are compared only to the second below.
            File.SetLastWriteTimeUtc(Path.Combine(_serverFolder, "a.txt"), new DateTime(2025, 3, 4, 5, 6, 7));
            // A nested folder checks that the relative directory sent in each header is recreated
            // on the client.
            Directory.CreateDirectory(Path.Combine(_serverFolder, "sub", "deeper"));
            // More than three socket buffers, so the file spans several reads and ends with a
            // partial one.
            byte[] big = new byte[Global.SocketBufferSize * 3 + 100];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(_serverFolder, "sub", "deeper", "big.bin"), big);
            StartServer();
            // The saved files are looked for under _clientFolder, so the download has to land
            // relative to the current directory.
            Directory.SetCurrentDirectory(_clientFolder);

            var updateFile = new UpdateFile("127.0.0.1", _port);
            var events = new List<FileTransferProgressChangedEventArgs>();
            updateFile.FileTransferProgressChanged += (sender, e) => events.Add(e);

            Assert.True(updateFile.CheckFile());
            updateFile.DownloadUpdateFile();

            foreach (string name in new[] { "a.txt", Path.Combine("sub", "deeper", "big.bin") })
            {
                var served = new FileInfo(Path.Combine(_serverFolder, name));
                var saved = new FileInfo(Path.Combine(_clientFolder, name));
                Assert.Equal(File.ReadAllBytes(served.FullName), File.ReadAllBytes(saved.FullName));
                // Compared as formatted strings, because the header carries the time only to the
                // second.
                Assert.Equal(served.LastWriteTimeUtc.ToString(Global.DateFormat), saved.LastWriteTimeUtc.ToString(Global.DateFormat));
            }
            var last = events[events.Count - 1];
            // The last event must report the final file at 100 percent.
            Assert.Equal(last.TotalFileCount, last.CurrentFilePosition);
            Assert.Equal(100, last.ProgressPercentage);
            // Nothing changed since the download, so a second check finds no update.
            Assert.False(updateFile.CheckFile());

            // Rewriting changes both content and last-write time, so the check sees a change
            // again.
            File.WriteAllText(Path.Combine(_serverFolder, "a.txt"), "second");
            Assert.True(updateFile.CheckFile());
            updateFile.DownloadUpdateFile();
            Assert.Equal("second", File.ReadAllText(Path.Combine(_clientFolder, "a.txt")));
        }

        [Fact]
        public void NoServer_CheckFileIsFalse_And_DownloadUpdateFileThrows()
        {
            var updateFile = new UpdateFile("127.0.0.1", _port);

            // Nothing listens on _port: the check reports false, while the download lets the
            // SocketException through.
            Assert.False(updateFile.CheckFile());
            Assert.ThrowsAny<SocketException>(() => updateFile.DownloadUpdateFile());
        }

        [Fact]
        public void ServerClosesBeforeTheFileEnds_DownloadUpdateFileThrows()
        {
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            // One-shot fake server that reads the opening byte and announces one 100-byte file. It
            // then reads the answer, sends only 10 bytes and closes.
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream ns = client.GetStream())
                {
                    ns.ReadByte();
                    ns.Write(BitConverter.GetBytes(1), 0, 4);
                    byte[] header = Encoding.Unicode.GetBytes("100|cut.bin|20250304050607|");
                    ns.Write(header, 0, header.Length);
                    ns.ReadByte();
                    ns.Write(new byte[10], 0, 10);
                }
            });
            Directory.SetCurrentDirectory(_clientFolder);

            Task download = Task.Run(() => new UpdateFile("127.0.0.1", _port).DownloadUpdateFile());
            // Waits at most ten seconds, so a client stuck waiting for the missing 90 bytes fails
            // the test instead of hanging it.
            bool ended = ((IAsyncResult)download).AsyncWaitHandle.WaitOne(10000);
            // Stopped before the asserts, so the port is released even when they fail.
            listener.Stop();
            Assert.True(ended);
            // Task.Exception wraps the error in an AggregateException, so the inner one must be an
            // IOException or a subclass.
            Assert.IsAssignableFrom<IOException>(download.Exception.InnerException);
        }

        [Fact]
        public void Program_UpdatesTheFolder_And_RestartsTheGivenProgram()
        {
            File.WriteAllText(Path.Combine(_serverFolder, "a.txt"), "served");
            StartServer();

            // The program to restart is /bin/sh with a command that writes restarted.txt. That
            // file appearing shows the given program was started with the given argument.
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" 127.0.0.1 {1} /bin/sh \"-c 'echo restarted > restarted.txt'\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PJT_C_U.exe"), _port));
            info.UseShellExecute = false;
            info.WorkingDirectory = _clientFolder;
            // The server sends directories with backslashes, and this Mono setting maps such
            // Windows-style paths onto the Unix file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process updater = Process.Start(info))
            {
                // A minute at most; a hung updater is killed so it does not outlive the test.
                bool exited = updater.WaitForExit(60000);
                if (!exited)
                    updater.Kill();
                Assert.True(exited);
            }

            string restarted = Path.Combine(_clientFolder, "restarted.txt");
            // The restarted shell runs apart from the updater, so the test polls up to ten seconds
            // for its file.
            for (int i = 0; i < 100 && !File.Exists(restarted); i++)
                Thread.Sleep(100);
            Assert.Equal("served", File.ReadAllText(Path.Combine(_clientFolder, "a.txt")));
            Assert.True(File.Exists(restarted));
        }

        public void Dispose()
        {
            if (_server != null && !_server.HasExited)
                _server.Kill();
        }

        /// <summary>
        /// Polls until the server accepts a connection, for about ten seconds. If it never does,
        /// this returns anyway and the test fails later.
        /// </summary>
        private void StartServer()
        {
            _server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe"), _port, _serverFolder)) { UseShellExecute = false });

            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", _port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static string NewFolder()
        {
            // A random name under the temp path, created at once so each test starts with an empty
            // folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is then released for the test to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

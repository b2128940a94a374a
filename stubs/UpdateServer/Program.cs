// Stand-in for the update server that PJT_C_U asks for changed files: serves the files under a folder on 127.0.0.1, one connection after another.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UpdateServer
{
    internal static class Program
    {
        private const int UpdatePC = 0x6e;
        private const int Yes = 0xc8;
        private const int No = 0xc9;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string folder = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream ns = client.GetStream())
                {
                    try
                    {
                        Serve(ns, folder);
                    }
                    catch (IOException ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                }
            }
        }

        private static void Serve(NetworkStream ns, string folder)
        {
            if (ns.ReadByte() != UpdatePC)
                return;

            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            ns.Write(BitConverter.GetBytes(files.Length), 0, 4);

            foreach (string path in files)
            {
                FileInfo file = new FileInfo(path);
                string directory = file.DirectoryName.Substring(folder.Length).Replace(Path.DirectorySeparatorChar, '\\');
                string header = string.Join("|", file.Length, file.Name, file.LastWriteTimeUtc.ToString("yyyyMMddHHmmss"), directory);
                byte[] buffer = Encoding.Unicode.GetBytes(header);
                ns.Write(buffer, 0, buffer.Length);

                int answer = ns.ReadByte();
                if (answer == Yes)
                {
                    using (FileStream fs = file.OpenRead())
                        fs.CopyTo(ns);
                    ns.ReadByte();
                }
                else if (answer != No)
                {
                    return;
                }
            }
        }
    }
}

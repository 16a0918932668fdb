// Stands in for the maker's update server: serves the files of <folder> to one client after another.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SocketLib.Client;
using SocketLib.Compression;
using SocketLib.Share;
using SocketPackageLib;

namespace AutoUpdateServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                SocketClient client = new SocketClient(listener.AcceptTcpClient());
                client.BinaryInput += data => Answer(client, new ReadBytesV2(data, Deflate.Decompress), folder, args);
                client.Receive();
            }
        }

        static void Answer(SocketClient client, ReadBytesV2 readBytes, string folder, string[] args)
        {
            int length, socketPackage;
            RequestServerFilePart request;
            readBytes.ReadInt32(out length);
            readBytes.ReadInt32(out socketPackage);
            if ((SocketPackage)socketPackage == SocketPackage.RequestUpdateFilePackage)
            {
                UpdateFilePackageShare ufp = new UpdateFilePackageShare { Version = args[2], Changelog = args[3], UpdateType = args.ElementAtOrDefault(4) };
                ufp.UpdateFiles = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(path => new UpdateFileShare
                {
                    FileName = path.Substring(folder.Length + 1),
                    FileCheckNum = UpdateFileShare.GetFileCheckNum(path),
                    Length = new FileInfo(path).Length
                }).ToList();
                client.Send((int)SocketPackage.SendUpdateFileList, ufp);
            }
            else if ((SocketPackage)socketPackage == SocketPackage.RequestServerFilePart && readBytes.ReadObject(out request))
            {
                using (FileStream stream = File.OpenRead(Path.Combine(folder, request.FileName)))
                {
                    foreach (long start in request.StartPostions)
                    {
                        byte[] data = new byte[request.PartLength];
                        stream.Position = start;
                        int read = stream.Read(data, 0, data.Length);
                        client.Send((int)SocketPackage.SendClientFilePart, new SendClientFilePart { FileName = request.FileName, StartPostion = start, FileData = data, Length = read });
                    }
                }
                client.Send((int)SocketPackage.SendClientFilePartDone, new SendClientFilePartDone { FileName = request.FileName });
            }
        }
    }
}

// Stands in for the maker's SocketLib: a TCP connection that raises one event per whole packet.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SocketLib.Compression;
using SocketLib.Share;

namespace SocketLib.Client
{
    public delegate void ClientMessageInputHandler(string message);

    public class SocketClient
    {
        private TcpClient tcpClient;
        public event Action<byte[]> BinaryInput;
        public event ClientMessageInputHandler Disconnet;

        public SocketClient(TcpClient tcpClient = null)
        {
            this.tcpClient = tcpClient;
        }

        public bool Connect(string host, int port)
        {
            try
            {
                tcpClient = new TcpClient(host, port);
            }
            catch (SocketException)
            {
                return false;
            }
            new Thread(Receive) { IsBackground = true }.Start();
            return true;
        }

        public void Send(int packageType, object obj)
        {
            byte[] packet = WriteBytesV2.Packet(packageType, obj, Deflate.Compress);
            lock (this)
                tcpClient.GetStream().Write(packet, 0, packet.Length);
        }

        public void Close()
        {
            tcpClient.Close();
        }

        public void Receive()
        {
            string message = "connection closed";
            try
            {
                BinaryReader reader = new BinaryReader(tcpClient.GetStream());
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte[] body = reader.ReadBytes(length - 4);
                    if (body.Length < length - 4)
                        break;
                    byte[] packet = new byte[length];
                    BitConverter.GetBytes(length).CopyTo(packet, 0);
                    body.CopyTo(packet, 4);
                    // each handler runs to its end, even when the program exits meanwhile
                    Thread.CurrentThread.IsBackground = false;
                    BinaryInput?.Invoke(packet);
                    Thread.CurrentThread.IsBackground = true;
                }
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            tcpClient.Close();
            Thread.CurrentThread.IsBackground = false;
            Disconnet?.Invoke(message);
        }
    }
}

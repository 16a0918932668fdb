/*
 * Holds the one SocketClient shared by the whole process and re-exposes its BinaryInput and
 * Disconnet events, forwarding add and remove straight to that client.
 */
using System;
using SocketLib.Client;

namespace AutoUpdateClientLib
{
    public static class SocketManager
    {
        public static readonly SocketClient Client = new SocketClient();

        public static event Action<byte[]> BinaryInput
        {
            add { Client.BinaryInput += value; }
            remove { Client.BinaryInput -= value; }
        }

        public static event ClientMessageInputHandler Disconnet
        {
            add { Client.Disconnet += value; }
            remove { Client.Disconnet -= value; }
        }
    }
}

// Stands in for the maker's SocketLib: reads and writes packets of [int32 length][int32 type][int32 n][n bytes].
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SocketLib.Share
{
    public class ReadBytesV2
    {
        private byte[] data;
        private Func<byte[], byte[]> decompress;
        private int position = 0;

        public int Length
        {
            get { return data.Length; }
        }

        public ReadBytesV2(byte[] data, Func<byte[], byte[]> decompress)
        {
            this.data = data;
            this.decompress = decompress;
        }

        public bool ReadInt32(out int value)
        {
            value = position + 4 <= data.Length ? BitConverter.ToInt32(data, position) : 0;
            position += 4;
            return position <= data.Length;
        }

        public bool ReadObject<T>(out T value)
        {
            int length;
            value = default(T);
            if (!ReadInt32(out length) || position + length > data.Length)
                return false;
            value = (T)new BinaryFormatter().Deserialize(new MemoryStream(decompress(new MemoryStream(data, position, length).ToArray())));
            position += length;
            return true;
        }
    }

    public static class WriteBytesV2
    {
        public static byte[] Packet(int packageType, object obj, Func<byte[], byte[]> compress)
        {
            MemoryStream packet = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(packet);
            writer.Write(0);
            writer.Write(packageType);
            if (obj != null)
            {
                MemoryStream objectBytes = new MemoryStream();
                new BinaryFormatter().Serialize(objectBytes, obj);
                byte[] compressed = compress(objectBytes.ToArray());
                writer.Write(compressed.Length);
                writer.Write(compressed);
            }
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)packet.Length);
            return packet.ToArray();
        }
    }
}

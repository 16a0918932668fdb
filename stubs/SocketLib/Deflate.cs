// Stands in for the maker's SocketLib: Deflate compression of packet objects.
using System.IO;
using System.IO.Compression;

namespace SocketLib.Compression
{
    public static class Deflate
    {
        public static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
                deflate.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                deflate.CopyTo(output);
            return output.ToArray();
        }
    }
}

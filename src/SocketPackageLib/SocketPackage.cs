/*
 * Defines the packet type codes and the serializable messages the update client and server
 * exchange, plus the MD5 checksum that decides whether a local file matches the server's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SocketPackageLib
{
    /// <summary>
    /// Sent as an int, so each member's position fixes its code, 0 to 4; reordering them changes
    /// codes that both sides must agree on.
    /// </summary>
    public enum SocketPackage
    {
        RequestUpdateFilePackage,
        SendUpdateFileList,
        RequestServerFilePart,
        SendClientFilePart,
        SendClientFilePartDone
    }

    [Serializable]
    public class UpdateFilePackageShare
    {
        public string UpdateType { get; set; }
        public string Version { get; set; }
        public string Changelog { get; set; }
        public List<UpdateFileShare> UpdateFiles { get; set; } = new List<UpdateFileShare>();
    }

    [Serializable]
    public class UpdateFileShare
    {
        public string FileName { get; set; }
        public string FileCheckNum { get; set; }
        public long Length { get; set; }

        public static string GetFileCheckNum(string path)
        {
            // Reads the whole file into memory and returns its MD5 as 32 lowercase hex characters;
            // a missing file throws.
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }
    }

    [Serializable]
    public class RequestServerFilePart
    {
        public string FileName { get; set; }
        public List<long> StartPostions { get; set; }
        public int PartLength { get; set; }
    }

    [Serializable]
    public class SendClientFilePart
    {
        public string FileName { get; set; }
        public long StartPostion { get; set; }
        public byte[] FileData { get; set; }
        public int Length { get; set; }
    }

    [Serializable]
    public class SendClientFilePartDone
    {
        public string FileName { get; set; }
    }
}

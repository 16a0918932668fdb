/*
 * End-to-end and unit tests of the update client. Each test gets its own temporary root holding a
 * server folder and an app folder, which becomes the current directory, and Dispose deletes that
 * root. RunClient copies the build output into the app folder, starts AutoUpdateServer on the
 * configured port and then the client under mono, and waits for both before the assertions check
 * the files left behind.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AutoUpdateClientLib;
using ObjectPersistenceLib;
using SocketPackageLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdateClient.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string server;

        public UpdateTests()
        {
            server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void ConnectFailsWhenNoServerListens()
        {
            // Nothing listens on the configured port in this test, so the connect gives false.
            Assert.False(new UpdateClient().AsynConnect()());
        }

        [Fact]
        public void LoadFromListUpdateFileShareTakesMissingAndChangedFilesInParts()
        {
            File.WriteAllText("same.txt", "same");
            File.WriteAllText("changed.txt", "old");
            // The saved package names same.txt and dropped.txt; only dropped.txt is missing from
            // the new package, so it is the single DeleteFiles entry.
            new UpdateFilePackageShare { UpdateFiles = { Share("same.txt", "", 4), Share("dropped.txt", "", 1) } }.SaveAsXML();
            // same.txt carries its real checksum and is skipped; changed.txt exists, but "new"
            // can't equal an MD5; big.bin and empty.txt don't exist locally.
            UpdateFilePackageShare ufp = new UpdateFilePackageShare { UpdateFiles =
            {
                Share("same.txt", UpdateFileShare.GetFileCheckNum("same.txt"), 4), Share("changed.txt", "new", 3),
                Share("big.bin", "big", 150000), Share("empty.txt", "empty", 0)
            } };

            LoadingFileList list = LoadingFileList.LoadFromListUpdateFileShare(ufp);

            Assert.Equal(new[] { "changed.txt", "big.bin", "empty.txt" }, list.LoadingFiles.Select(l => l.FileName));
            foreach (var file in list.LoadingFiles)
            {
                long next = 0;
                foreach (var part in file.FileParts)
                {
                    // Parts must be contiguous and their lengths must add up to the file's length.
                    Assert.Equal(next, part.StartPostion);
                    next += part.Length;
                }
                Assert.Equal(ufp.UpdateFiles.Single(u => u.FileName == file.FileName).Length, next);
            }
            // 150000 bytes give three parts; the zero-length empty.txt still gets exactly one.
            Assert.True(list.LoadingFiles[1].FileParts.Count > 1);
            Assert.Single(list.LoadingFiles[2].FileParts);
            Assert.Equal("dropped.txt", list.DeleteFiles.Single().FileName);
            list.LoadingFiles[1].FileParts[0].IsDownload = true;
            // Only the part marked downloaded counts, so the expected value is 65536.
            Assert.Equal(list.LoadingFiles[1].FileParts[0].Length, list.LoadedLength);
            Assert.True(list.IsNeedUpdate);
            list.LoadingFiles.SelectMany(l => l.FileParts).ToList().ForEach(p => p.IsDownload = true);
            Assert.False(list.IsNeedUpdate);
        }

        [Fact]
        public void DownloadReplacesChangedFilesAndDeletesDroppedOnes()
        {
            // 200000 bytes make four parts, so a single request of four parts covers the whole
            // file.
            WriteServerFile("big.bin");
            Directory.CreateDirectory(Path.Combine(server, "sub"));
            File.WriteAllText(Path.Combine(server, "sub/small.txt"), "small");
            File.WriteAllText(Path.Combine(server, "old.txt"), "new");
            // old.txt differs from the server copy and must be replaced; dropped.txt appears only
            // in the saved package, not on the server.
            File.WriteAllText("old.txt", "old copy");
            File.WriteAllText("dropped.txt", "dropped");
            new UpdateFilePackageShare { UpdateFiles = { Share("dropped.txt", "", 7) } }.SaveAsXML();

            RunClient();

            foreach (string name in new[] { "big.bin", "sub/small.txt", "old.txt" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(server, name)), File.ReadAllBytes(name));
            Assert.False(File.Exists("dropped.txt"));
        }

        [Fact]
        public void UpToDateRunDownloadsNothing()
        {
            File.WriteAllText(Path.Combine(server, "a.txt"), "same");
            File.WriteAllText("a.txt", "same");
            // An empty UpdateFiles is laid down first, so the later assertion shows the run
            // removed it even though nothing was downloaded.
            Directory.CreateDirectory("UpdateFiles");

            RunClient();

            Assert.Equal("same", File.ReadAllText("a.txt"));
            Assert.False(Directory.Exists("UpdateFiles"));
            // Version 2.0 is the third argument that RunClient passes to the server.
            Assert.Equal("2.0", ObjectPersistence<UpdateFilePackageShare>.LoadFromXML().Version);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ResumeAsksOnlyForMissingPartsUnlessTheChecksumChanged(bool checksumChanged)
        {
            byte[] big = WriteServerFile("big.bin");
            // "old" is 3 characters and can never equal a 32-character MD5 hex string, so in that
            // case the checksums always differ.
            string checkNum = checksumChanged ? "old" : UpdateFileShare.GetFileCheckNum(Path.Combine(server, "big.bin"));
            LoadingFileList list = LoadingFileList.LoadFromListUpdateFileShare(new UpdateFilePackageShare { UpdateFiles = { Share("big.bin", checkNum, big.Length) } });
            // Part 1 covers bytes 65536 to 131071 and is marked downloaded before the list is
            // saved.
            var kept = list.LoadingFiles[0].FileParts[1];
            kept.IsDownload = true;
            list.SaveAsXML();
            Directory.CreateDirectory("UpdateFiles");
            // The .tmp holds the file reversed, so any span the client does not fetch again stays
            // reversed in the result.
            File.WriteAllBytes("UpdateFiles/big.bin.tmp", big.Reverse().ToArray());

            RunClient();

            if (!checksumChanged)
                Array.Copy(big.Reverse().ToArray(), kept.StartPostion, big, kept.StartPostion, kept.Length);
            Assert.Equal(big, File.ReadAllBytes("big.bin"));
        }

        private static UpdateFileShare Share(string fileName, string fileCheckNum, long length)
        {
            return new UpdateFileShare { FileName = fileName, FileCheckNum = fileCheckNum, Length = length };
        }

        private byte[] WriteServerFile(string name)
        {
            byte[] data = new byte[200000];
            // The fixed seed makes every call produce the same 200000 bytes.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(server, name), data);
            return data;
        }

        // Runs the client until it and the mover that it starts have ended.
        private void RunClient()
        {
            // File.Copy without overwrite works here only because each test starts with an empty
            // app folder.
            foreach (string file in Directory.GetFiles(bin))
                File.Copy(file, Path.GetFileName(file));
            // Arguments are the port, the quoted server folder, the version and the changelog.
            Process serverProcess = Start(bin, "AutoUpdateServer.exe " + ConfigurationManager.AppSettings["ServerPort"] + " \"" + server + "\" 2.0 log");
            try
            {
                // Waiting for the server's first output line keeps the client from connecting
                // before the listener has started.
                serverProcess.StandardOutput.ReadLine();
                Process client = Start(Environment.CurrentDirectory, "AutoUpdateClient.exe");
                if (!client.WaitForExit(60000))
                    client.Kill();
                // ReadToEnd returns only when the redirected output closes, not merely when the
                // client exits.
                client.StandardOutput.ReadToEnd();
            }
            finally
            {
                // The server loops forever, so it is always killed, even when starting or waiting
                // on the client throws.
                serverProcess.Kill();
            }
        }

        private static Process Start(string folder, string arguments)
        {
            // Redirecting standard output requires UseShellExecute to be false.
            return Process.Start(new ProcessStartInfo("mono", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
        }
    }
}

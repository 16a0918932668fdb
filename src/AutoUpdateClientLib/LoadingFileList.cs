/*
 * Works out which files of a server update package must be fetched, splits each into 64 KiB parts
 * and downloads them into .tmp files under UpdateFiles. LoadFromListUpdateFileShare builds the
 * list and the files to delete. StartDownload opens a stream per pending file and sends its first
 * request. LoopRequestServerFilePart asks for up to four pending parts at a time and, once none
 * remain, turns the .tmp into the finished file. A one-second watchdog re-requests stalled files
 * and closes the shared connection once every stream is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using ObjectPersistenceLib;
using SocketPackageLib;

namespace AutoUpdateClientLib
{
    public class LoadingFileList
    {
        private const int PartLength = 64 * 1024;
        private const int PartsPerRequest = 4;
        private const string UpdateFolder = "UpdateFiles";

        /// <summary>
        /// Static, so one subscriber list serves every instance; OnLoadedLength raises it with
        /// whatever total the caller passes.
        /// </summary>
        public static event Action<long> LoadedLengthHandler;

        public UpdateFilePackageShare serverUpdateFilePackage;
        public string UpdateType { get; set; }
        public string Version { get; set; }
        public string Changelog { get; set; }
        public List<LoadingFile> LoadingFiles { get; set; } = new List<LoadingFile>();
        public List<UpdateFileShare> DeleteFiles { get; set; } = new List<UpdateFileShare>();
        private Timer watchdog;

        public bool IsNeedUpdate
        {
            get { return LoadingFiles.Any(l => l.FileParts.Any(p => !p.IsDownload)); }
        }

        public long TotalLength
        {
            // Each length is cast to long before summing so that large packages can't overflow
            // int.
            get { return LoadingFiles.SelectMany(l => l.FileParts).Sum(p => (long)p.Length); }
        }

        public long LoadedLength
        {
            get { return LoadingFiles.SelectMany(l => l.FileParts).Where(p => p.IsDownload).Sum(p => (long)p.Length); }
        }

        public static void OnLoadedLength(long loadedLength)
        {
            LoadedLengthHandler?.Invoke(loadedLength);
        }

        public static LoadingFileList LoadFromListUpdateFileShare(UpdateFilePackageShare ufp)
        {
            LoadingFileList list = new LoadingFileList { serverUpdateFilePackage = ufp };
            foreach (UpdateFileShare file in ufp.UpdateFiles)
            {
                // A file that already exists and whose MD5 hex equals the server's is left out
                // entirely, so it gets no parts and no .tmp.
                if (File.Exists(file.FileName) && UpdateFileShare.GetFileCheckNum(file.FileName) == file.FileCheckNum)
                    continue;
                LoadingFile loadingFile = new LoadingFile { FileName = file.FileName, FileCheckNum = file.FileCheckNum };
                long start = 0;
                // The do-while gives every file at least one part, so a zero-length file gets one
                // part of length 0; for 150000 bytes the parts start at 0 and 65536 with 65536
                // bytes each, and at 131072 with 18928.
                do
                {
                    loadingFile.FileParts.Add(new LoadingFile.FilePart { StartPostion = start, Length = (int)Math.Min(PartLength, file.Length - start) });
                    start += PartLength;
                }
                while (start < file.Length);
                list.LoadingFiles.Add(loadingFile);
            }
            // Files in the previously saved package whose exact name is missing from the new
            // package become DeleteFiles; names are compared case-sensitively.
            list.DeleteFiles = ObjectPersistence<UpdateFilePackageShare>.LoadFromXML().UpdateFiles
                .Where(saved => !ufp.UpdateFiles.Any(u => u.FileName == saved.FileName)).ToList();
            return list;
        }

        public void StartDownload()
        {
            foreach (LoadingFile loadingFile in LoadingFiles.Where(l => l.FileParts.Any(p => !p.IsDownload)))
            {
                string path = Path.Combine(UpdateFolder, loadingFile.FileName + ".tmp");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // OpenOrCreate keeps the bytes of an existing .tmp, so a resumed list only needs
                // its parts that are still pending; SetLength then fixes the size at the file's
                // full length.
                loadingFile.fileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1);
                loadingFile.fileStream.SetLength(loadingFile.FileParts.Sum(p => (long)p.Length));
                loadingFile.LoopRequestServerFilePart();
            }
            // Started only after the streams are open, because Watch treats a file with no stream
            // as finished.
            watchdog = new Timer(Watch, null, 1000, 1000);
        }

        private void Watch(object state)
        {
            List<LoadingFile> unfinished = LoadingFiles.Where(l => l.fileStream != null).ToList();
            foreach (LoadingFile loadingFile in unfinished)
            {
                // passTime grows by one per tick, so after 10 ticks, about ten seconds, that
                // file's pending parts are requested again.
                if (++loadingFile.passTime >= 10)
                {
                    loadingFile.passTime = 0;
                    loadingFile.LoopRequestServerFilePart();
                }
            }
            // When no stream is open, including when no file needed downloading, the timer stops
            // and the shared connection closes.
            if (unfinished.Count == 0)
            {
                watchdog.Dispose();
                SocketManager.Client.Close();
            }
        }

        public void StopDownload()
        {
            watchdog?.Dispose();
            foreach (LoadingFile loadingFile in LoadingFiles)
                loadingFile.fileStream?.Close();
        }

        public void Delete()
        {
            // Removes <type name>.xml from the working folder and the whole UpdateFiles tree.
            File.Delete(GetType().Name + ".xml");
            if (Directory.Exists(UpdateFolder))
                Directory.Delete(UpdateFolder, true);
        }

        public class LoadingFile
        {
            public string FileName { get; set; }
            public string FileCheckNum { get; set; }
            public List<FilePart> FileParts { get; set; } = new List<FilePart>();
            /// <summary>
            /// XmlIgnore keeps the runtime stream and tick count out of a saved list, so a reloaded
            /// list starts with no stream and a count of 0.
            /// </summary>
            [XmlIgnore]
            public FileStream fileStream;
            [XmlIgnore]
            public int passTime;

            public void LoopRequestServerFilePart()
            {
                // The lock keeps the watchdog thread and other callers from running this at once,
                // so a finished file is not closed and moved twice.
                lock (this)
                {
                    if (fileStream == null)
                        return;
                    // Takes up to four pending parts in list order; each is asked for with the
                    // full PartLength, even when the last part is shorter.
                    List<long> starts = FileParts.Where(p => !p.IsDownload).Take(PartsPerRequest).Select(p => p.StartPostion).ToList();
                    if (starts.Count > 0)
                    {
                        SocketManager.Client.Send((int)SocketPackage.RequestServerFilePart, new RequestServerFilePart { FileName = FileName, StartPostions = starts, PartLength = PartLength });
                        return;
                    }
                    // With nothing pending, nulling the stream marks the file finished for Watch,
                    // and the .tmp replaces any earlier file of that name under UpdateFiles;
                    // File.Delete does nothing when there is none.
                    fileStream.Close();
                    fileStream = null;
                    string path = Path.Combine(UpdateFolder, FileName);
                    File.Delete(path);
                    File.Move(path + ".tmp", path);
                }
            }

            public class FilePart
            {
                public long StartPostion { get; set; }
                public int Length { get; set; }
                public bool IsDownload { get; set; }
            }
        }
    }
}

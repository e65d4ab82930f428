/*
 * Keeps local copies of remote directories up to date. CacheConfig reads the mirror list from XML,
 * and FileCache uses it after Init. CheckAndUpdate compares an id stored beside the change log
 * with one stored in the application directory. When the remote id is higher, it copies the files
 * named in the log, or mirrors every directory when the log gives no list, and then stores the
 * remote id locally. GetLocalFilePath maps a remote path to its cached copy by swapping the
 * configured source directory text for the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using log4net;
using System.Threading;
using System.Diagnostics;
using Weldatix.Linux;
using System.Management;

namespace Weldatix.IO
{
    public class CacheConfig
    {
        List<CacheDirEntry> cacheList;
        string cacheLogFilePath;

        public List<CacheDirEntry> CacheDirList
        {
            get
            {
                return cacheList;
            }
        }

        public string CacheLogFilePath
        {
            get
            {
                return cacheLogFilePath;
            }
        }

        public string IdFilePath
        {
            get
            {
                // For a log path of changes.log, the id file is changes.log.maxid.
                return cacheLogFilePath + ".maxid";
            }
        }

        /// <summary>
        /// Expects Cache holding CacheLogFilePath and then ToMirror, whose Entry elements hold an
        /// optional RsyncCommand first, then SrcDir and DestDir; other element orders make the
        /// reader throw XmlException.
        /// </summary>
        public CacheConfig(XmlTextReader reader)
        {
            cacheList = new List<CacheDirEntry>();
            reader.ReadStartElement("Cache");
            cacheLogFilePath = reader.ReadElementString("CacheLogFilePath");
            reader.ReadStartElement("ToMirror");
            while (reader.IsStartElement())
            {
                reader.ReadStartElement("Entry");
                string rsyncCommand = null;
                if (reader.Name == "RsyncCommand")
                {
                    rsyncCommand = reader.ReadElementString("RsyncCommand");
                }
                string sourceDir = reader.ReadElementString("SrcDir");
                string destinationDir = reader.ReadElementString("DestDir");
                cacheList.Add(new CacheDirEntry(sourceDir, destinationDir, rsyncCommand));
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
        }
    }

    public class CacheDirEntry
    {
        string srcDir;
        string destDir;
        string rsyncCommand;

        public string SrcDir
        {
            get
            {
                return srcDir;
            }
        }
        public string DestDir
        {
            get
            {
                return destDir;
            }
        }
        public string RsyncCommand
        {
            get
            {
                return rsyncCommand;
            }
        }

        public CacheDirEntry(string srcDir, string destDir, string rsyncCommand)
        {
            this.srcDir = srcDir;
            this.destDir = destDir;
            this.rsyncCommand = rsyncCommand;
        }
    }

    /// <summary>
    /// Allineatore di directories
    /// </summary>
    public class FileCache
    {
        protected CacheConfig cacheConfig;

        static FileCache singleton;
        public static FileCache Singleton
        {
            get
            {
                if (singleton == null)
                {
                    singleton = new FileCache();
                }
                return singleton;
            }
        }

        /// <summary>
        /// Must run before CheckAndUpdate, which otherwise fails on the null config and only logs
        /// the error; until then GetLocalFilePath returns paths unchanged.
        /// </summary>
        public void Init(CacheConfig cacheConfig)
        {
            this.cacheConfig = cacheConfig;
        }

        string LocalStateFilePath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maxId");
            }
        }

        public void CheckAndUpdate()
        {
            try
            {
                // A missing local id reads as -1, so on a first run any remote id of 0 or more
                // counts as newer.
                int localMaxId = GetLastLocalUpdateID();
                int remoteMaxId = GetLastRemoteUpdateID();
                if (remoteMaxId == -1)
                {
                    return;
                }
                if (remoteMaxId > localMaxId)
                {
                    // Example: with local 5 and remote 8, the log is asked for changes through id
                    // 6; a null result means a full mirror instead.
                    List<string> fileToUpdate = GetFilesToUpdate(localMaxId);
                    bool canUpdateId = false;
                    if (fileToUpdate == null)
                    {
                        UpdateAll();
                        canUpdateId = true;
                    }
                    else
                    {
                        canUpdateId = Update(fileToUpdate);
                    }
                    // The remote id is stored only after a full mirror that returns without
                    // throwing, or after every listed file was copied, so failed files are retried
                    // on the next call.
                    if (canUpdateId)
                    {
                        SaveLastUpdateID(remoteMaxId);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as one from a malformed RsyncCommand, is logged and
                // swallowed, and the local id is then not saved.
                log.Error(e.ToString());
            }
        }

        private void UpdateAll()
        {
            foreach (CacheDirEntry entry in cacheConfig.CacheDirList)
            {
                if (entry.RsyncCommand != null)
                {
                    log.Debug("Starting rsync for " + entry.SrcDir);
                    // The command is split at its first space into program and arguments, so rsync
                    // -a src dst gives rsync and -a src dst; a command without a space makes
                    // Substring throw.
                    LinuxCommand command = new LinuxCommand(entry.RsyncCommand.Substring(0, entry.RsyncCommand.IndexOf(' ')),
                        entry.RsyncCommand.Substring(entry.RsyncCommand.IndexOf(' ') + 1));
                    command.Parse = false;
                    command.Run();
                    log.Info(command.StdOut);
                }
                else
                {
                    log.Debug("No rsync command. Files will be copied. (" + entry.SrcDir + ")");
                    // Directory here is Weldatix.IO.Directory, which copies without overwriting,
                    // so cached files that already exist are kept; its result is not checked.
                    Directory.Copy(entry.SrcDir, entry.DestDir, true);
                }
            }
        }

        /// <summary>
        /// Maps each listed path to its cache path and copies the file over any existing copy,
        /// creating folders as needed. An unmapped path or a failed copy marks the run as failed,
        /// but the remaining files are still copied.
        /// </summary>
        protected virtual bool Update(List<string> filesToUpdate)
        {
            bool ok = true;
            foreach (string file in filesToUpdate)
            {
                string destFile = GetLocalFilePath(file, false);
                if (destFile == null)
                {
                    log.Error("Cannot find entry for: " + file);
                    ok = false;
                    continue;
                }
                try
                {
                    Directory.CreateRecursiv(Path.GetDirectoryName(destFile));
                    File.Copy(file, destFile, true);
                    log.Info("File copyed to cache: " + destFile);
                }
                catch (Exception e)
                {
                    log.Error(e.ToString());
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// Returns the input when there is no config or the path is null, and null when no entry's
        /// SrcDir occurs in the path. The first matching entry in configured order wins, and
        /// Replace swaps every occurrence of SrcDir, not only a leading one.
        /// </summary>
        public string GetLocalFilePath(string remoteFilePath, bool validate)
        {
            string localPath = null;
            if (cacheConfig == null || cacheConfig.CacheDirList == null)
            {
                return remoteFilePath;
            }
            if (remoteFilePath == null)
            {
                return remoteFilePath;
            }
            // Paths on drive z are matched without regard to case: Z:/Data/a.txt becomes
            // z:\data\a.txt, which matches SrcDir Z:\Data and, with DestDir C:\Cache, maps to
            // C:\Cache\a.txt. Other paths match case-sensitively.
            if (remoteFilePath.StartsWith("z:") || remoteFilePath.StartsWith("Z:"))
            {
                remoteFilePath = remoteFilePath.ToLower();
                remoteFilePath = remoteFilePath.Replace('/', '\\');
                foreach (CacheDirEntry dir in cacheConfig.CacheDirList)
                {
                    if (remoteFilePath.Contains(dir.SrcDir.ToLower()))
                    {
                        localPath = remoteFilePath.Replace(dir.SrcDir.ToLower(), dir.DestDir);
                        break;
                    }
                }
            }
            else
            {
                foreach (CacheDirEntry dir in cacheConfig.CacheDirList)
                {
                    if (remoteFilePath.Contains(dir.SrcDir))
                    {
                        localPath = remoteFilePath.Replace(dir.SrcDir, dir.DestDir);
                        break;
                    }
                }
            }

            // With validate set, a mapped path whose cached file is missing yields null.
            if (validate && localPath != null && !File.Exists(localPath))
            {
                log.Warn("File does not exist in local cache. LocalPath: " + localPath + " remotePath: " + remoteFilePath);
                return null;
            }
            return localPath;
        }

        protected log4net.ILog log = LogManager.GetLogger("FileCache");

        /// <summary>
        /// Does nothing here; it is virtual and runs before the log file is read on each partial
        /// update.
        /// </summary>
        protected virtual void UpdateLogFile()
        {

        }

        /// <summary>
        /// Reads tab-separated id and path lines from the start of the log, collecting every path
        /// up to and including the first line whose id is localMaxId + 1. Example: ids 8, 7, 6, 5
        /// with local 5 return the paths of 8, 7 and 6. Reaching the end without that id, or any
        /// read or parse error, gives null.
        /// </summary>
        private List<string> GetFilesToUpdate(int localMaxId)
        {
            UpdateLogFile();
            int i = 0;
            List<string> l = new List<string>();
            try
            {
                using (StreamReader reader = new StreamReader(cacheConfig.CacheLogFilePath))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] spl = line.Split('\t');
                        int id = int.Parse(spl[0]);
                        l.Add(spl[1]);

                        if (id == (localMaxId + 1))
                            return l;
                    }
                }
            }
            catch (Exception e)
            {
                // i stays 0, so a failure logs a warning and waits two seconds before returning
                // null.
                if (i < 10)
                {
                    log.Warn("Cant acces " + cacheConfig.CacheLogFilePath);
                    Thread.Sleep(2000);
                }
                else
                {
                    log.Error("Cant acces " + cacheConfig.CacheLogFilePath + " " + e.ToString());
                }
            }
            return null;
        }

        private int GetLastLocalUpdateID()
        {
            return GetID(LocalStateFilePath);
        }

        protected virtual int GetLastRemoteUpdateID()
        {
            return GetID(cacheConfig.IdFilePath);
        }

        /// <summary>
        /// Returns the integer on the file's first line, or -1 when the file is missing, empty or
        /// does not hold a whole number.
        /// </summary>
        private int GetID(string idFilePath)
        {
            if (!File.Exists(idFilePath))
            {
                log.Warn("File not exists: " + idFilePath);
                return -1;
            }
            try
            {
                using (StreamReader reader = new StreamReader(idFilePath))
                {
                    string line = reader.ReadLine();
                    return int.Parse(line);
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                return -1;
            }
        }

        private void SaveLastUpdateID(int id)
        {
            try
            {
                // A failed write is only logged, so the same update repeats on the next call.
                using (StreamWriter writer = new StreamWriter(LocalStateFilePath, false))
                {
                    writer.WriteLine(id.ToString());
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
        }
    }
}

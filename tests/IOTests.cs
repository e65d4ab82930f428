using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;
using Weldatix.IO;
using Directory = Weldatix.IO.Directory;

namespace Weldatix.Tests
{
    public class IOTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own instance, so each gets its own temporary root and tests never
        /// share files under it.
        /// </summary>
        string root = Path.Combine(Path.GetTempPath(), "wdx" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// FileCache keeps its local id in this file beside the test binaries. Every test reuses
        /// it, which works only because xUnit runs the tests of one class one after another.
        /// </summary>
        string localState = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maxId");

        public IOTests()
        {
            System.IO.Directory.CreateDirectory(Path.Combine(root, "src/sub"));
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(root, true);
            File.Delete(localState);
        }

        string Write(string relative, string text)
        {
            string path = Path.Combine(root, relative);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void DirectoryMovesCopiesAndCreates()
        {
            Write("src/a.txt", "a");
            Write("src/sub/b.txt", "b");
            Directory.CreateRecursiv(Path.Combine(root, "x/y/z"));
            Assert.True(System.IO.Directory.Exists(Path.Combine(root, "x/y/z")));
            Directory.Copy(Path.Combine(root, "src"), Path.Combine(root, "copy"), true);
            Assert.Equal("b", File.ReadAllText(Path.Combine(root, "copy/sub/b.txt")));
            Write("copy/a.txt", "kept");
            // Without overwrite an existing file is kept, even though the source differs.
            Directory.Copy(Path.Combine(root, "src"), Path.Combine(root, "copy"), false);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "copy/a.txt")));
            // An existing output directory makes Move fail before anything is moved.
            IOException e = Assert.Throws<IOException>(() => Directory.Move(Path.Combine(root, "src"), Path.Combine(root, "copy")));
            Assert.Equal("Output directory exists", e.Message);
            Directory.Move(Path.Combine(root, "src"), Path.Combine(root, "moved"));
            Assert.True(File.Exists(Path.Combine(root, "moved/sub/b.txt")));
            Assert.False(System.IO.Directory.Exists(Path.Combine(root, "src")));
            Assert.Throws<ArgumentException>(() => Directory.Copy(Path.Combine(root, "none"), Path.Combine(root, "n2"), false));

            // the move falls back to copying (a file stands in the way) and a file can't be copied
            Write("target", "in the way");
            // FileShare.None keeps c.txt from being read, so the copy that the move falls back to
            // has to fail.
            using (new FileStream(Write("moved/sub/c.txt", "c"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Throws<IOException>(() => Directory.Move(Path.Combine(root, "moved"), Path.Combine(root, "target")));
            // The failed move leaves the source and its content in place.
            Assert.Equal("c", File.ReadAllText(Path.Combine(root, "moved/sub/c.txt")));
        }

        /// <summary>
        /// Each call replaces the singleton's configuration. The extra entry goes before the
        /// src-to-dest one, the remote id goes beside the log, and log lines are
        /// "id&lt;tab&gt;path".
        /// </summary>
        FileCache Configure(string entry, string localId, string remoteId, params string[] log)
        {
            string xml = "<Cache><CacheLogFilePath>" + root + "/changes.log</CacheLogFilePath><ToMirror>" + entry
                + "<Entry><SrcDir>" + root + "/src</SrcDir><DestDir>" + root + "/dest</DestDir></Entry></ToMirror></Cache>";
            FileCache.Singleton.Init(new CacheConfig(new XmlTextReader(new StringReader(xml))));
            File.WriteAllText(localState, localId);
            Write("changes.log.maxid", remoteId);
            Write("changes.log", string.Join("\n", log));
            return FileCache.Singleton;
        }

        [Fact]
        public void FileCacheMapsPathsAndMirrorsFromTheChangeLog()
        {
            FileCache cache = Configure("<Entry><SrcDir>z:\\Data</SrcDir><DestDir>/cache</DestDir></Entry>", "2", "5");
            // The source directory matches without regard to case. The rest of the path is
            // lower-cased and joined with backslashes: "Z:/DATA/Sub/F.txt" gives
            // "/cache\sub\f.txt".
            Assert.Equal("/cache\\sub\\f.txt", cache.GetLocalFilePath("Z:/DATA/Sub/F.txt", false));
            Assert.Equal(root + "/dest/a.txt", cache.GetLocalFilePath(root + "/src/a.txt", false));
            // With true the same mapped path gives null.
            Assert.Null(cache.GetLocalFilePath(root + "/src/a.txt", true));
            Assert.Null(cache.GetLocalFilePath("/elsewhere/a.txt", false));

            string[] files = { Write("src/a.txt", "1"), Write("src/sub/b.txt", "2"), Write("src/c.txt", "3"), Write("src/d.txt", "4") };
            // With local id 2 and remote id 5 only ids 3 to 5 are copied (b, c and d), not a.txt
            // at id 2, and the local id becomes 5.
            Configure(null, "2", "5", "5\t" + files[3], "4\t" + files[2], "3\t" + files[1], "2\t" + files[0]).CheckAndUpdate();
            Assert.Equal("2", File.ReadAllText(Path.Combine(root, "dest/sub/b.txt")));
            Assert.True(File.Exists(Path.Combine(root, "dest/d.txt")));
            Assert.False(File.Exists(Path.Combine(root, "dest/a.txt")));
            Assert.Equal("5", File.ReadAllText(localState).Trim());

            // the remote id is not above the local one: nothing to do
            Configure(null, "5", "5", "5\t" + files[0]).CheckAndUpdate();
            Assert.False(File.Exists(Path.Combine(root, "dest/a.txt")));

            // id 1 is not in the log: full copy
            Configure(null, "0", "6", "6\t" + files[3]).CheckAndUpdate();
            Assert.Equal("1", File.ReadAllText(Path.Combine(root, "dest/a.txt")));
            Assert.Equal("6", File.ReadAllText(localState).Trim());
        }

        [Fact]
        public void FileCacheRunsTheEntryRsyncCommand()
        {
            Write("src/sub/r.txt", "r");
            // The trailing slash makes rsync copy the contents of src rather than src itself. This
            // needs rsync installed.
            Configure("<Entry><RsyncCommand>rsync -a " + root + "/src/ " + root + "/rsynced</RsyncCommand><SrcDir>/s</SrcDir><DestDir>/d</DestDir></Entry>", "-1", "3", "3\t/x").CheckAndUpdate();
            Assert.Equal("r", File.ReadAllText(Path.Combine(root, "rsynced/sub/r.txt")));
        }

        [Fact]
        public void FileSyncLocksAndReleasesAroundEachOperation()
        {
            List<string> events = new List<string>();
            FileSyncHandler locked = (p, m) => events.Add("lock " + Path.GetFileName(p) + " " + m);
            FileSyncHandler unlocked = (p, m) => events.Add("unlock " + Path.GetFileName(p) + " " + m);
            FileSync.Singleton.FileLocked += locked;
            FileSync.Singleton.FileUnlocked += unlocked;
            try
            {
                string a = Write("a.txt", "a");
                string b = Path.Combine(root, "b.txt");
                FileSync.Copy(a, b);
                FileSync.Move(b, Path.Combine(root, "c.txt"));
                FileSync.Delete(a);
                FileStream s = FileSync.Open(Path.Combine(root, "c.txt"), FileMode.Open);
                // An opened file stays locked until Close.
                Assert.Equal(1, FileSync.Singleton.Count);
                FileSync.Close(Path.Combine(root, "c.txt"), s);
                // A failing call must still release its lock, so the count drops back to 0.
                Assert.Throws<FileNotFoundException>(() => FileSync.Copy(a, b));
                Assert.Throws<FileNotFoundException>(() => FileSync.Open(a, FileMode.Open));
                Assert.Equal(0, FileSync.Singleton.Count);
                Assert.False(File.Exists(a));
                // Only the first twelve events are compared, since the failing calls may add more.
                Assert.Equal(new[] {
                    "lock a.txt CopyFrom", "lock b.txt CopyTo", "unlock a.txt CopyFrom", "unlock b.txt CopyTo",
                    "lock b.txt MoveFrom", "lock c.txt MoveTo", "unlock b.txt MoveFrom", "unlock c.txt MoveTo",
                    "lock a.txt Delete", "unlock a.txt Delete", "lock c.txt Open", "unlock c.txt Open" }, events.GetRange(0, 12));
            }
            finally
            {
                FileSync.Singleton.FileLocked -= locked;
                FileSync.Singleton.FileUnlocked -= unlocked;
            }

            // a lock held for over 20 minutes is taken over by a thread that waits for it
            string held = Write("held.txt", "h");
            FileStream first = FileSync.Open(held, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Backdating by 21 minutes puts the lock past the 20-minute limit without waiting for
            // it.
            FileSync.Singleton.Values[0].InsertTime = DateTime.Now.AddMinutes(-21);
            Exception failure = null;
            Thread waiter = new Thread(() =>
            {
                try
                {
                    FileSync.Close(held, FileSync.Open(held, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            waiter.Start();
            Assert.True(waiter.Join(10000));
            Assert.Null(failure);
            // Closing the first stream after its lock was taken over still leaves no entry.
            FileSync.Close(held, first);
            Assert.Equal(0, FileSync.Singleton.Count);
        }
    }
}

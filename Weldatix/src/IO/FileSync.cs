/*
 * Serializes file operations within this process by path. Open, Move, Copy, Delete and Rename
 * register the full path in a shared table. A second caller for the same path retries every 500 ms
 * until the path is released, and takes over an entry held longer than 20 minutes. Open keeps the
 * path registered until Close, while the other operations release it when they finish. FileLocked,
 * FileWaiting and FileUnlocked report each step, and exceptions from their handlers are written to
 * the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace Weldatix.IO
{
	public class FileSyncEntry
	{
		public string filePath;
		public FileSyncMode Mode;
		/// <summary>
		/// Set on creation; a waiter releases the entry once it is more than 20 minutes old.
		/// </summary>
		public DateTime InsertTime;
		
		public FileSyncEntry(string filePath, FileSyncMode mode) {
			this.filePath = filePath;
			Mode = mode;
			InsertTime = DateTime.Now;
		}
	}
	
	public class FileSync
	{
		Hashtable fileOpenMap = new Hashtable();

		#region Singleton
		static FileSync singleton;
		public static FileSync Singleton {
			get {
				if (singleton == null) {
					singleton = new FileSync();
				}
				return singleton;
			}
		}
		#endregion		
		
		private FileSync()
		{
		}
		
		/// <summary> Get informations about currente file locks </summary>
		public FileSyncEntry[] Values {
			get {				
				// The array has two slots more than there are entries, and the trailing slots are
				// null.
				FileSyncEntry[] entrys = new FileSyncEntry[fileOpenMap.Count+2];
				fileOpenMap.Values.CopyTo(entrys, 0);
				return entrys;
			}
		}
		
		#region Events
	
		public event FileSyncHandler FileLocked;
		public event FileSyncHandler FileUnlocked;
		public event FileSyncHandler FileWaiting;

		/// <summary> Number of locked files </summary>
		public int Count {
			get {
				return fileOpenMap.Values.Count;
			}
		}
		
		#endregion
		
		#region Private Functions
		void LockFile(string path, FileSyncMode mode) {
			// Full paths let relative and absolute forms of one file share an entry; keys compare
			// case-sensitively, so paths that differ in case get separate entries.
			path = Path.GetFullPath(path);
			FileSyncEntry entry;
			bool free;
			// Looking up and taking the path is one step, so two threads cannot both find it free.
			lock (fileOpenMap) {
				free = !fileOpenMap.ContainsKey(path);
				if (free) {
					fileOpenMap[path] = new FileSyncEntry(path, mode);
				}
				entry = (FileSyncEntry)fileOpenMap[path];
			}
			if (free) {
				try {
					if (FileLocked != null) {
						FileLocked(path, mode);
					}
				}
				catch(Exception e) {
					Console.WriteLine(e.ToString());
				}
				// The entry is entered on the locking thread; UnlockFile exits it only on that thread.
				System.Threading.Monitor.Enter(entry);
			}
			else {
				//file locked...
				try {
					if (FileWaiting != null) {
						FileWaiting(path, mode);
					}
				}
				catch(Exception e) {
					Console.WriteLine(e.ToString());
				}

				// Example: a path locked at minute 0 is released by the first waiter that checks
				// after minute 20, and that waiter can take it on its next try.
				if (DateTime.Now.Subtract(entry.InsertTime).TotalMinutes > 20) {
					UnlockFile(entry.filePath);
				}

				System.Threading.Thread.Sleep(500);
				// Each retry recurses, so waiting the full 20 minutes nests about 2400 calls.
				LockFile(path, mode);
			}
		}
		
		void UnlockFile(string path) {	
			path = Path.GetFullPath(path);
			FileSyncEntry value = null;
			lock (fileOpenMap) {
				if (fileOpenMap.ContainsKey(path)) {
					value = (FileSyncEntry)fileOpenMap[path];
					fileOpenMap.Remove(path);
				}
			}
			if (value != null) {
				try {
					if (FileUnlocked != null) {
						FileUnlocked(value.filePath, value.Mode);
					}
				}
				catch(Exception e) {
					Console.WriteLine(e.ToString());
				}
				// A waiter that releases an expired entry does not hold its monitor.
				if (System.Threading.Monitor.IsEntered(value)) {
					System.Threading.Monitor.Exit(value);
				}
			}
		}
		#endregion
		
		#region Internal Functions
		/// <summary>
		/// The path stays locked after this returns; Close, given a name that resolves to the same
		/// full path, releases it.
		/// </summary>
		FileStream _Open(string path, FileMode mode) {
			LockFile(path, FileSyncMode.Open);
			// If File.Open throws, the lock taken just before is released again.
			try {
				return File.Open(path, mode);
			}
			catch {
				UnlockFile(path);
				throw;
			}
		}
		
		FileStream _Open(string path, FileMode mode, FileAccess fileAccess) {
			LockFile(path, FileSyncMode.Open);
			try {
				return File.Open(path, mode, fileAccess);
			}
			catch {
				UnlockFile(path);
				throw;
			}
		}
		
		FileStream _Open(string path, FileMode mode, FileAccess fileAccess, FileShare fileShare) {
			LockFile(path, FileSyncMode.Open);
			try {
				return File.Open(path, mode, fileAccess, fileShare);
			}
			catch {
				UnlockFile(path);
				throw;
			}
		}

		/// <summary>
		/// Disposes the stream before releasing the path, so the next waiter finds the file closed.
		/// </summary>
		void _Close(string fileName, FileStream stream) {
			if (stream != null) {
				stream.Dispose();
			}
			UnlockFile(fileName);
		}
		
		void _Move(string from, string to)  {
			try {
				// The source is locked before the destination; the finally block releases both,
				// and releasing a path that was never locked does nothing.
				LockFile(from, FileSyncMode.MoveFrom);
				LockFile(to, FileSyncMode.MoveTo);
				File.Move(from, to);
			}
			catch(Exception e) {
				throw(e); 
			}
			finally {
				UnlockFile(from);
				UnlockFile(to);
			}			
		}		
		
		void _Copy(string from, string to, bool over)  {
			try {
				LockFile(from, FileSyncMode.CopyFrom);
				LockFile(to, FileSyncMode.CopyTo);
				File.Copy(from, to, over);
			}
			catch(Exception e) {
				throw(e); 
			}
			finally {
				UnlockFile(from);
				UnlockFile(to);
			}			
		}		
		
		void _Delete(string fileName) {
			try {
				LockFile(fileName, FileSyncMode.Delete);
				File.Delete(fileName);
			}
			catch(Exception e) {
				throw(e); 
			}
			finally {
				UnlockFile(fileName);
			}
		}
		#endregion		
		
		#region Public Static Functions
		public static FileStream Open(string fileName, FileMode mode) {
			return Singleton._Open(fileName, mode);
		}

		public static FileStream Open(string fileName, FileMode mode, FileAccess fileAccess) {
			return Singleton._Open(fileName, mode, fileAccess);
		}

		public static FileStream Open(string fileName, FileMode mode, FileAccess fileAccess, FileShare fileShare) {
			return Singleton._Open(fileName, mode, fileAccess, fileShare);
		}
		
		public static void Close(string fileName, FileStream stream) {
			Singleton._Close(fileName, stream);
		}
		
		public static void Move(string from, string to) {
			Singleton._Move(from, to);
		}
		
		/// <summary>
		/// Overwrites an existing destination by default.
		/// </summary>
		public static void Copy(string from, string to) {
			Singleton._Copy(from, to, true);
		}
		
		public static void Copy(string from, string to, bool over) {
			Singleton._Copy(from, to, over);
		}

		public static void Delete(string fileName) {
			Singleton._Delete(fileName);
		}
		
		public static void Rename(string oldFileName, string newFileName) {
			Singleton._Move(oldFileName, newFileName);
		}
		#endregion		
	}
}

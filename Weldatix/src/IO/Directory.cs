using System;
using System.IO;
using log4net;

namespace Weldatix.IO
{
    public class Directory
    {
        private static ILog log = LogManager.GetLogger("Directory");

        /// <summary>
        /// Move a directory including it's contents.
        /// If destination directory exists a system exception will be thrown
        /// </summary>
        public static void Move(string sourceDir, string destinationDir)
        {
            try
            {
                // A same-volume move is tried first. Any IOException falls back to
                // copy-then-delete.
                System.IO.Directory.Move(sourceDir, destinationDir);
            }
            catch (IOException)
            {
                //io exception
                if (System.IO.Directory.Exists(destinationDir))
                {
                    //directory exist -> exception
                    throw new IOException("Output directory exists");
                }
                else if (System.IO.File.Exists(destinationDir))
                {
                    //file exist wit the same name of directory -> delete file
                    System.IO.File.Delete(destinationDir);
                }
                //copy directory from source to dest; the source stays when a file was not copied
                if (!Copy(sourceDir, destinationDir, true))
                {
                    throw new IOException("Error copying " + sourceDir + " to " + destinationDir);
                }
                //remove source directory
                System.IO.Directory.Delete(sourceDir, true);
            }
        }


        public static void CreateRecursiv(string dir)
        {
            DirectoryInfo info = new DirectoryInfo(dir);
            CreateRecursiv(info);
        }

        public static void CreateRecursiv(DirectoryInfo dir)
        {
            // Creates missing parents first, from the root down. A path with no existing ancestor
            // stops at the root, whose Parent is null, and dir.Create then fails.
            if (!dir.Exists)
            {
                if (dir.Parent != null)
                    CreateRecursiv(dir.Parent);
                dir.Create();
            }
        }

        /// <summary>
        /// Does not overwrite, so existing destination files are logged as errors and kept.
        /// Returns false when a file was not copied.
        /// </summary>
        public static bool Copy(string sourceDir, string destinationDir, bool recursive)
        {
            return Copy(sourceDir, destinationDir, recursive, false);
        }

        public static bool Copy(string sourceDir, string destinationDir, bool recursive, bool overwrite)
        {
            DirectoryInfo sourceDirInfo;
            FileInfo[] files;
            DirectoryInfo[] dirs;
            string dest = "";
            bool copied = true;
            // The source is checked first, so a missing source leaves no destination directory.
            sourceDirInfo = new DirectoryInfo(sourceDir);
            if (!sourceDirInfo.Exists)
            {
                throw new ArgumentException("source dir doesn't exist -> " + sourceDir);
            }
            //Create the destination directory if necessary
            if (!System.IO.Directory.Exists(destinationDir))
            {
                System.IO.Directory.CreateDirectory(destinationDir);
            }
            //Get a list of files in the source directory
            files = sourceDirInfo.GetFiles();
            //Loop through each file and copy it to the destination directory
            foreach (FileInfo oFileInfo in files)
            {
                try
                {
                    dest = System.IO.Path.Combine(destinationDir, oFileInfo.Name);
                    oFileInfo.CopyTo(dest, overwrite);
                }
                catch (Exception)
                {
                    // A failed file is logged and skipped, and the copy continues.
                    log.Error("Error copying file " + oFileInfo.FullName + " to " + dest);
                    copied = false;
                }
            }
            //Free System resources
            files = null;
            if (!recursive)
            {
                return copied;
            }
            //if recursive is true call Copy recursively on for each subdirectory
            dirs = sourceDirInfo.GetDirectories();
            foreach (DirectoryInfo oDir in dirs)
            {
                dest = System.IO.Path.Combine(destinationDir, oDir.Name);
                // Subdirectories are copied after all the files at this level, with the same
                // overwrite flag.
                if (!Copy(oDir.FullName, dest, recursive, overwrite))
                {
                    copied = false;
                }
            }
            //Free System resources
            dirs = null;
            sourceDirInfo = null;
            return copied;
        }
    }
}

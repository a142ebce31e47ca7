/*
 * Implements the core IDirectory operations on the local file system with System.IO.
 */
using System;
using System.IO;
using System.Linq;
using Android.Media;
using Jalvotec.Core;

namespace Jalvotec
{
    public class PlatformDirectory : IDirectory
    {
        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public bool IsDirectoryEmpty (string path)
        {
            // A null or empty path throws; an existing path counts as empty when it has no files
            // or subdirectories, and a missing one throws DirectoryNotFoundException.
            if (string.IsNullOrEmpty (path))
                throw new ArgumentNullException ("path");

            var di = new DirectoryInfo (path);
            if (di.Exists) {
                return !Directory.EnumerateFileSystemEntries(path).Any();
            }

            throw new DirectoryNotFoundException ();
        }

        public void ClearDirectory (string path)
        {
            // Clearing deletes the directory recursively and recreates it empty; if it does not
            // exist, Delete throws.
            Directory.Delete(path, true);
            Directory.CreateDirectory (path);
        }
    }
}

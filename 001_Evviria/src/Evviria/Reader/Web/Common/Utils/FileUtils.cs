/*
 * Small static file-system helpers: one makes sure a directory exists, one copies a directory
 * tree, and two overloads write a stream or a byte array to a file. Both WriteDataToFile overloads
 * open the target by the same rule: a missing file is created only when bCreateNew is set, and an
 * existing file is truncated when bTruncate is set and appended to otherwise. Null or empty
 * arguments, and errors during the write itself, make them return false rather than throw.
 */
using System;
using System.IO;

namespace Evviria.Reader.Web.Common.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// Makes sure a directory exists and reports whether it exists afterwards; with
        /// bPathWithFileName set, the last path segment is dropped first, so "C:\data\out\file.pdf"
        /// becomes "C:\data\out".
        /// </summary>
        public static bool CreateDirectory(string strFullPath, bool bPathWithFileName)
        {
            if (bPathWithFileName)
            {
                // The last backslash is searched for first, and the forward slash is used only
                // when the path has no backslash at all; with neither, the whole string is taken
                // as the directory.
                int index = strFullPath.LastIndexOf('\\');
                if (index == -1)
                {
                    index = strFullPath.LastIndexOf('/');
                }
                if (index != -1)
                {
                    strFullPath = strFullPath.Substring(0, index);
                }
            }

            if (Directory.Exists(strFullPath) == false)
            {
                Directory.CreateDirectory(strFullPath);
            }

            return Directory.Exists(strFullPath);
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName, creating that directory if needed.
        /// When copySubDirs is set, it then recurses into each subdirectory with the same flag, so
        /// the whole tree is copied depth-first.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            string temppath;
            foreach (FileInfo file in files)
            {
                temppath = Path.Combine(destDirName, file.Name);
                // Overwrite is false, so a file of the same name already in the destination makes
                // CopyTo throw, and the copy stops partway.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        public static bool WriteDataToFile(string filePath, Stream inputStream,
            bool bCreateNew, bool bTruncate)
        {
            if (string.IsNullOrEmpty(filePath) || inputStream == null)
            {
                return false;
            }

            FileStream fs = null;
            // A missing file with bCreateNew set gets FileMode.Create. An existing file gets
            // FileMode.Truncate when bTruncate is set, which empties it, and FileMode.Append
            // otherwise.
            if (File.Exists(filePath) == false)
            {
                if (bCreateNew == false)
                {
                    return false;
                }
                fs = new FileStream(filePath, FileMode.Create);
            }
            else
            {
                if (bTruncate)
                {
                    fs = new FileStream(filePath, FileMode.Truncate);
                }
                else
                {
                    fs = new FileStream(filePath, FileMode.Append);
                }                
            }

            try
            {
                byte[] data = new byte[1024];
                int countRead = 0;
                // Copies in 1024-byte chunks from the stream's current position until Read returns
                // 0; a 2500-byte stream is written as 1024, 1024 and 452 bytes, each flushed at
                // once. The input stream is left open for the caller.
                while ((countRead = inputStream.Read(data, 0, data.Length)) != 0)
                {
                    fs.Write(data, 0, countRead);
                    fs.Flush();
                }
            }
            catch (Exception)
            {
                // A failure while reading or writing turns into false, and bytes written before it
                // stay in the file; the finally block still disposes the file stream.
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
            }
            return true; 
        }

        public static bool WriteDataToFile(string filePath, byte[] inputData,
            bool bCreateNew, bool bTruncate)
        {
            if (string.IsNullOrEmpty(filePath) || inputData == null)
            {
                return false;
            }

            FileStream fs = null;
            if (File.Exists(filePath) == false)
            {
                if (bCreateNew == false)
                {
                    return false;
                }
                fs = new FileStream(filePath, FileMode.Create);
            }
            else
            {
                if (bTruncate)
                {
                    fs = new FileStream(filePath, FileMode.Truncate);
                }
                else
                {
                    fs = new FileStream(filePath, FileMode.Append);
                }
            }

            try
            {
                // An empty array writes nothing but still returns true, after a missing file has
                // been created or an existing one truncated.
                fs.Write(inputData, 0, inputData.Length);
                fs.Flush();
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
            }
            return true;
        }
    }
}

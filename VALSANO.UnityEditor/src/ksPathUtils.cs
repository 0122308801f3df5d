using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEditor;
using UnityEngine;
using VALSANO.Reactor;


namespace VALSANO.Unity.Editor
{
    // This class provides utilities for working with file paths in Unity.
    [InitializeOnLoad]
    public class ksPathUtils
    {
        public enum LoggingFlags : byte
        {
            NONE = 0,
            EXCEPTIONS = 1,
            MISSING = 2,
            NOT_EMPTY = 4,
            ACTIONS = 8,
            ALL = 255
        }

        private static readonly string LOG_CHANNEL = typeof(ksPathUtils).ToString();
        private static string m_projectRoot;
        public static string ProjectRoot { get { return m_projectRoot; } }


        // This static constructor is called when the class is first loaded.
        // It cleans the path and sets the project root. The project root is
        // the root of the project directory, which is one level above the
        // Assets directory.
        static ksPathUtils()
        {
            // Application.dataPath ends in "Assets", so dropping its last 6 characters leaves the
            // project folder with a trailing separator, which Clean strips. For example
            // "C:/Proj/Assets" becomes "C:/Proj/" and then "C:\Proj".
            string projectRoot = Clean(Application.dataPath.Substring(0, Application.dataPath.Length - 6));
            // The root is stored with a trailing separator so that ToAssetPath can strip it as a
            // prefix and ToAbsolutePath can append a relative path to it directly.
            m_projectRoot = projectRoot + Path.DirectorySeparatorChar;
        }


        // This method gets the directory name of a file path. It finds the last
        // directory separator character in the path and returns the substring
        // up to that point.
        public static string GetDirectory(string path)
        {
            // The search starts one character before the end, so a trailing separator is ignored.
            // For example "a/b/" gives "a" and "a/b" gives "a". A path of fewer than 2 characters
            // makes the start index negative and throws.
            int sepIndex = path.LastIndexOfAny(new char[] { '/', '\\' }, path.Length - 2);
            if(sepIndex < 0)
                return "";

            return path.Substring(0, sepIndex);
        }


        // This method gets the file or folder name of a file path. It finds the
        // last directory separator character in the path and returns the substring
        // after that point.
        public static string GetName(string path, bool includeExt = true)
        {
            // A single trailing separator is dropped before the name is taken, so "a/b/" gives
            // "b". A path with no separator returns the whole string.
            int sepIndex = path.LastIndexOfAny(new char[] { '/', '\\' });
            if(sepIndex == path.Length - 1)
            {
                path = path.Substring(0, path.Length - 1);
                sepIndex = path.LastIndexOfAny(new char[] { '/', '\\' });
            }

            path = path.Substring(sepIndex + 1);
            if(includeExt == false)
            {
                // Only the text after the last dot is removed, so "x.tar.gz" gives "x.tar", and a
                // name like ".meta" becomes empty.
                sepIndex = path.LastIndexOf('.');
                if(sepIndex >= 0)
                    path = path.Substring(0, sepIndex);
            }

            return path;
        }


        // This method cleans a file path by replacing the directory separator
        // characters with the correct character for the current platform.
        public static string Clean(string path)
        {
            if(string.IsNullOrEmpty(path))
                return path;

            // Both separator kinds are converted to the platform separator, so mixed input such as
            // "a/b\c" comes out uniform.
            if('/' != Path.DirectorySeparatorChar)
                path = path.Replace('/', Path.DirectorySeparatorChar);
            else
                path = path.Replace('\\', Path.DirectorySeparatorChar);

            // Remove the trailing directory separator character if it exists.
            if(path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path = path.Substring(0, path.Length - 1);

            return path;
        }


        // This method checks if a directory is empty.
        public static bool IsEmptyDirectory(string path)
        {
            try
            {
                // A missing path counts as not empty, so callers that test !IsEmptyDirectory treat
                // a missing directory as occupied.
                return Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any();
            }
            catch(Exception e)
            {
                ksLog.Error(LOG_CHANNEL, "Error checking if '"+path+"' is an empty directory.", e);
            }

            return false;
        }


        // This method converts a path to an absolute path.
        public static string ToAbsolutePath(string path)
        {
            try
            {
                // Only a string that parses as an absolute URI is returned unchanged. Any other
                // string is treated as relative to the project root, with no cleaning or separator
                // check.
                new Uri(path);
                // If the path is already absolute, return it as is.
                return path;
            }
            catch(UriFormatException)
            {
                // The path is relative so return and absolute path.
                return ProjectRoot + path;
            }
        }


        // This method converts a path to an asset path.
        public static string ToAssetPath(string path)
        {
            // Clean the path.
            path = Clean(path);

            // Remove the project root from the path.
            if(path.StartsWith(m_projectRoot))
                path = path.Substring(m_projectRoot.Length);

            return path;
        }


        // This method creates a path relative to another path.
        public static string MakeRelative(string path, string relativeTo)
        {
            // Both paths are resolved against the project root, so relative inputs are read as
            // project-relative. The relativeTo path needs a trailing separator to be treated as a
            // folder, because otherwise its last segment is dropped.
            Uri baseUri = new Uri(ProjectRoot);
            Uri proxyUri = new Uri(baseUri, relativeTo);

            // MakeRelativeUri returns forward slashes and escapes characters such as spaces. The
            // result is unescaped and Clean converts the separators.
            return Clean(Uri.UnescapeDataString(proxyUri.MakeRelativeUri(new Uri(baseUri, path)).ToString()));
        }


        // This method moves a file or directory. It recursively copies files and
        // folders to the destination.
        public static bool Move(string source, string dest, bool overwrite = false, LoggingFlags logging = LoggingFlags.EXCEPTIONS, bool moveMetaFile = true)
        {
            // Clean the paths
            source = Clean(source);
            dest = Clean(dest);

            try
            {
                if(!Directory.Exists(source) && !File.Exists(source))
                {
                    if((logging & LoggingFlags.MISSING) != 0)
                        ksLog.Warning(LOG_CHANNEL, "Could not move '"+source+"' to '"+dest+"' because the source file was not found.");
                    return false;
                }

                if(Directory.Exists(dest))
                {
                    // If we're moving a folder and the destination folder already exists,
                    // recursively move files/sub-folders into the existing directory.
                    if(Directory.Exists(source))
                    {
                        bool success = true;
                        foreach(string subsource in Directory.GetFileSystemEntries(source))
                        {
                            string name = GetName(subsource);
                            // Child entries are moved without their meta files (moveMetaFile is
                            // false). Meta files that sit beside children inside the source folder
                            // are moved as ordinary entries. The success flag is placed last so
                            // that every entry is attempted even after one fails.
                            success = Move(subsource, Path.Combine(dest, name), overwrite, logging, false) && success;
                        }

                        // The source folder is deleted only if it is now empty, because
                        // deleteNonEmptyDirectory is false. The source folder's own meta file is
                        // deleted, not moved, on this path.
                        Delete(source, false, logging);
                        return success;
                    }

                    // If we're moving a file into a folder that already exists, only overwite if forced
                    if(!overwrite && !IsEmptyDirectory(dest))
                    {
                        if((logging & LoggingFlags.NOT_EMPTY) != 0)
                            ksLog.Warning(LOG_CHANNEL, "Could not move '"+source+"' to '"+dest+"' because it would ovewrite the existing destination directory.");
                        return false;
                    }

                    // An empty destination folder is removed even when overwrite is false. A
                    // non-empty one is removed recursively only when overwrite is true.
                    Directory.Delete(dest, overwrite);

                    if((logging & LoggingFlags.ACTIONS) != 0)
                        ksLog.Info(LOG_CHANNEL, "Deleted '"+dest+"'.");
                }
                else if(File.Exists(dest))
                {
                    // If we're moving a file to an existing file location, only overwrite if forced
                    if(!overwrite)
                    {
                        if((logging & LoggingFlags.NOT_EMPTY) != 0)
                            ksLog.Warning(LOG_CHANNEL, "Could not move '"+source+"' to '"+dest+"' because it would ovewrite the existing destination file.");
                        return false;
                    }

                    File.Delete(dest);
                }

                // Create the destination folder
                Create(dest, false, logging);

                // Move the file/folder
                Directory.Move(source, dest);
                if((logging & LoggingFlags.ACTIONS) != 0)
                    ksLog.Info(LOG_CHANNEL, "Moved '"+source+"' to '"+dest+"'.");

                if(moveMetaFile)
                {
                    // Move the meta file
                    source += ".meta";
                    dest += ".meta";

                    if(File.Exists(source))
                    {
                        if(File.Exists(dest))
                        {
                            if(!overwrite)
                            {
                                if((logging & LoggingFlags.NOT_EMPTY) != 0)
                                    ksLog.Warning(LOG_CHANNEL, "Could not move '"+source+"' to '"+dest+"' because it would ovewrite the existing destination file.");
                                // The main move has already succeeded, so true is returned even
                                // though the source meta file stays at its old path.
                                return true;
                            }

                            File.Delete(dest);

                            if((logging & LoggingFlags.ACTIONS) != 0)
                                ksLog.Info(LOG_CHANNEL, "Deleted '"+dest+"'.");
                        }

                        File.Move(source, dest);
                        if((logging & LoggingFlags.ACTIONS) != 0)
                            ksLog.Info(LOG_CHANNEL, "Moved '"+source+"' to '"+dest+"'.");
                    }
                }
            }
            catch(Exception e)
            {
                if((logging & LoggingFlags.EXCEPTIONS) != 0)
                    ksLog.Error(LOG_CHANNEL, "Error moving '"+source+"' to '"+dest+"'.", e);
                return false;
            }

            return true;
        }


        // This method copies files from one directory to another.
        public static bool CopyFiles(string fromDir, string toDir, string[] extensions = null, string[] ignoreFiles = null, LoggingFlags logging = LoggingFlags.EXCEPTIONS)
        {
            bool success = true;

            // Clean the paths
            fromDir = Clean(fromDir);
            toDir = Clean(toDir);

            try
            {
                // Create the destination directory if it doesn't exist.
                Create(toDir, true, logging);

                // Copy the files.
                foreach(string filePath in Directory.GetFiles(fromDir))
                {
                    string fileName = Path.GetFileName(filePath);

                    // Filter by extension
                    if(extensions != null && !extensions.Contains(Path.GetExtension(filePath)))
                        continue;

                    // Filter by name
                    if(ignoreFiles != null && ignoreFiles.Contains(Path.GetFileNameWithoutExtension(filePath)))
                        continue;

                    // Copy the file.
                    string toPath = Path.Combine(toDir, fileName);
                    try
                    {
                        File.Copy(filePath, toPath, true);
                    }
                    catch(Exception e)
                    {
                        if((logging & LoggingFlags.EXCEPTIONS) != 0)
                            ksLog.Error(LOG_CHANNEL, "Error copying '"+filePath+"' to '"+toPath+"'.", e);
                        // A single failed copy only marks the result as failed, and the remaining
                        // files are still copied.
                        success = false;
                        continue;
                    }
                    if((logging & LoggingFlags.ACTIONS) != 0)
                        ksLog.Info(LOG_CHANNEL, "Copied '"+filePath+"' to '"+toPath+"'.");
                }
            }
            catch(Exception e)
            {
                if((logging & LoggingFlags.EXCEPTIONS) != 0)
                    ksLog.Error(LOG_CHANNEL, "Error copying files from '"+fromDir+"' to '"+toDir+"'.", e);
                return false;
            }

            return success;
        }


        // This method deletes a file or directory, including its meta file.
        public static bool Delete(string path, bool deleteNonEmptyDirectory = false, LoggingFlags logging = LoggingFlags.EXCEPTIONS, bool deleteMetaFile = true)
        {
            try
            {
                if(File.Exists(path))
                {
                    File.Delete(path);
                    if((logging & LoggingFlags.ACTIONS) != 0)
                        ksLog.Info(LOG_CHANNEL, "Deleted '"+path+".");
                }
                else if(Directory.Exists(path))
                {
                    if(!deleteNonEmptyDirectory && !IsEmptyDirectory(path))
                    {
                        if((logging & LoggingFlags.NOT_EMPTY) != 0)
                            ksLog.Warning(LOG_CHANNEL, "Could not delete '"+path+" because it is a non-empty directory.");
                        return false;
                    }

                    Directory.Delete(path, deleteNonEmptyDirectory);
                    if((logging & LoggingFlags.ACTIONS) != 0)
                        ksLog.Info(LOG_CHANNEL, "Deleted '"+path+".");
                }
                else
                {
                    if((logging & LoggingFlags.MISSING) != 0)
                        ksLog.Warning(LOG_CHANNEL, "Could not delete '"+path+"' because it could not be found.");
                    // A missing path counts as success. Its meta file is not checked in that case.
                    return true;
                }

                if(deleteMetaFile)
                {
                    path += ".meta";
                    if(File.Exists(path))
                    {
                        File.Delete(path);
                        if((logging & LoggingFlags.ACTIONS) != 0)
                            ksLog.Info(LOG_CHANNEL, "Deleted '"+path+".");
                    }
                }
            }
            catch(Exception e)
            {
                if((logging & LoggingFlags.EXCEPTIONS) != 0)
                    ksLog.Error(LOG_CHANNEL, "Error deleting '"+path+"'.", e);
                return false;
            }

            return true;
        }


        // This method creates a directory at the specified path.
        public static bool Create(string path, bool isFolder = false, LoggingFlags logging = LoggingFlags.EXCEPTIONS)
        {
            if(isFolder == false)
                path = GetDirectory(path);

            try
            {
                // Create the directory if it doesn't already exist
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    if((logging & LoggingFlags.ACTIONS) != 0)
                        ksLog.Info(LOG_CHANNEL, "Created directory '"+path+"'.");
                }
            }
            catch(Exception e)
            {
                if((logging & LoggingFlags.EXCEPTIONS) != 0)
                    ksLog.Error(LOG_CHANNEL, "Error creating directory '"+path+"'.", e);
                return false;
            }

            return true;
        }


        // This method extracts a ZIP file to the destination directory.
        public static void Unzip(string zipFile, string destDir)
        {
            // If the ZIP file exists and the destination directory can be created, extract the ZIP file
            // to the destination directory.
            if(File.Exists(zipFile) && Create(destDir, true, LoggingFlags.EXCEPTIONS))
                ZipFile.ExtractToDirectory(zipFile, destDir);
        }
    }
}

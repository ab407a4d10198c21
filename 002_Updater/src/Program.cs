/*
 * A two-stage self-updater chosen by the first argument. With -u or -U and a zip path, it extracts
 * the archive into the zip's own folder, deletes the zip, and starts the Updater.exe there with -I
 * and this process's folder. With -i or -I, that new copy waits for a key, copies its own folder's
 * contents over the target folder, and then starts AtlasPacker.exe there. AppPath is the state
 * both stages share: it is the install target in the first stage and the copy source in the
 * second. A missing or unknown mode does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace Updater
{
    class Program
    {
        private const string UpdaterApp = "Updater.exe";
        private const string AtlasPackerAppName = "AtlasPacker.exe";
        /// <summary>
        /// Taken from the entry assembly's location, not the current directory, so it names the
        /// folder holding the running executable.
        /// </summary>
        private static string AppPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        static void Main(string[] args)
        {

            System.Console.WriteLine("Updater");

            // The empty defaults make a call with no arguments match neither branch, so Main just
            // exits.
            string Mode = "";
            string Value = "";

            if (args != null)
            {
                if (args.Count() > 0)
                {
                    Mode = args[0];

                    if (args.Count() > 1)
                    {
                        Value = args[1];

                    }
                }
            }

            if (Mode == "-u" || Mode == "-U")
            {
                UnzipAndLaunch(Value);
            }
            else if (Mode == "-i" || Mode == "-I")
            {
                InstallUpdate(Value);
            }
        }

        private static void UnzipAndLaunch(string value)
        {
            System.Console.WriteLine(value);
            if (value == null) return;
            if (value == "") return;
            if (!File.Exists(value)) return;

            System.Console.WriteLine("Updating files...");

            string zipfolder = Path.GetDirectoryName(value);
            ZipArchive archive = ZipFile.OpenRead(value);

            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string buildpath = Path.Combine(zipfolder, entry.FullName);

                try
                {
                    // Entries such as "../x.dll" resolve outside zipfolder and are skipped, not
                    // written.
                    if (!IsInsideFolder(buildpath, zipfolder))
                    {
                        System.Console.WriteLine("Skipping " + entry.FullName + ": outside of " + zipfolder);
                        continue;
                    }

                    if (!Directory.Exists(Path.GetDirectoryName(buildpath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(buildpath));
                    }

                    // A directory entry (name ending in a slash) resolves to a folder that the
                    // step above has just created, so it is skipped here rather than extracted as
                    // a file.
                    if (!Directory.Exists(buildpath))
                    {
                        System.Console.WriteLine("Extracting " + entry.FullName + " to " + buildpath);
                        entry.ExtractToFile(buildpath, true);
                    }
                }
                catch (Exception exception)
                {
                    // A failed entry stops the update: the archive is kept for a retry and
                    // nothing is launched.
                    System.Console.WriteLine(exception.Message);
                    archive.Dispose();
                    return;
                }
            }

            archive.Dispose();
            // The zip is deleted only after every entry has been handled without an exception.
            File.Delete(value);

            zipfolder = Path.Combine(zipfolder, UpdaterApp);
            System.Console.WriteLine("Extraction finished");

            LaunchUpdater(zipfolder);

        }

        private static void LaunchUpdater(string path)
        {
            System.Console.WriteLine(Directory.GetCurrentDirectory());
            // Path.Combine returns path unchanged when it is rooted, so AppPath only matters if
            // the zip path was relative.
            var updaterPath = Path.Combine(AppPath, path);

            System.Console.WriteLine("Launcinging updater: " + updaterPath);

            // AppPath of this process becomes the install target given to the new updater's -I
            // mode, quoted so that a folder with spaces stays one argument.
            string args = "-I \"" + AppPath + "\"";
            Launch(updaterPath, args);
        }
        
        private static void Launch(string targetpath, string args)
        {
            // A missing executable returns silently, so nothing is started and no error is shown.
            if (!File.Exists(targetpath)) return;
            
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = targetpath;
            startInfo.Arguments = args;
            Process.Start(startInfo);
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetRelativePath(string path, string root)
        {
            return path.Remove(0, root.Length).TrimStart('\\', '/');
        }

        /// <summary>
        /// Subfolders are created and recursed into before the files at each level are copied,
        /// overwriting existing ones. A failure is printed and that item skipped, so the copy can
        /// end partly done; recursion still runs after a failed folder creation.
        /// </summary>
        private static void CopyRecursive(string from, string to)
        {
            // dive inside every subfolder
            var dirs = Directory.GetDirectories(from);
            foreach (var dir in dirs)
            {
                var folderRelativeToUpdate = GetRelativePath(dir, from);
                var destFolder = Path.Combine(to, folderRelativeToUpdate);

                try
                {
                    if (!Directory.Exists(destFolder))
                    {
                        Directory.CreateDirectory(destFolder);
                    }
                }
                catch (Exception exception)
                {
                    System.Console.WriteLine(exception.Message);
                }

                CopyRecursive(dir, destFolder);
            }

            //copy files
            var files = Directory.GetFiles(from);
            foreach (var file in files)
            {
                var fileRelativeToUpdate = GetRelativePath(file, from);
                var destFile = Path.Combine(to, fileRelativeToUpdate);

                try
                {
                    System.Console.WriteLine("Copy " + file + " to " + destFile);
                    File.Copy(file, destFile, true);
                }
                catch (Exception exception)
                {
                    System.Console.WriteLine(exception.Message);
                }
            }
        }

        private static void InstallUpdate(string targetPath)
        {
            var dir = AppPath;

            System.Console.WriteLine("Installing updates to " + targetPath + " from " + dir);
            // Blocks until a key is pressed, so copying never starts without user input.
            System.Console.ReadKey();

            CopyRecursive(dir, targetPath);

            System.Console.WriteLine("Update installed");

            // Started with no arguments once copying ends, whether or not every file was copied.
            Launch(Path.Combine(targetPath, AtlasPackerAppName), "");

        }
    }
}

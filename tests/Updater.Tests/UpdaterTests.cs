/*
 * Tests the Updater's two command-line modes end to end. Each test copies the built Updater.exe
 * into a fresh temporary tree, runs it as a separate process, then inspects the files. With "-u"
 * the Updater is given an archive; it must unpack the archive beside itself, skip entries that
 * leave that folder, delete the archive and start the unpacked Updater, which then installs into
 * the original program folder. With "-i" it copies its own folder into a target. xUnit makes a new
 * instance per test, so every test gets its own root, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Runs the built Updater.exe as a user does: its own process (under mono off Windows), in a
    /// temporary folder, with standard input closed.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The tests copy this executable into their own folders and run the copy, because "-i"
        /// copies the folder that the running Updater sits in.
        /// </summary>
        private static readonly string UpdaterExe = Path.Combine(AppContext.BaseDirectory, "Updater.exe");
        /// <summary>
        /// A GUID-named subfolder, so that repeated or parallel runs don't share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "UpdaterTests", Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            try
            {
                // The delete is recursive, and an IOException (for example, a file still open) is
                // swallowed so that cleanup cannot fail a test.
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
        }

        private static void RunUpdater(string exe, string mode, string value)
        {
            // Off Windows the executable is run through mono, so its path becomes the first
            // argument. The value is quoted so that a path with a space stays one argument, as in
            // mono "…/program files/Updater.exe" -u "…/update.zip".
            var startInfo = new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? exe : "mono",
                Arguments = (OperatingSystem.IsWindows() ? "" : "\"" + exe + "\" ") + mode + " \"" + value + "\"",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                // Closing standard input at once means any read in the Updater sees end of input
                // instead of waiting. Draining standard output before the wait keeps a full pipe
                // from stalling the child.
                process.StandardInput.Close();
                process.StandardOutput.ReadToEnd();
                // WaitForExit returns false after 60 seconds, so a hung Updater fails the test
                // instead of blocking it.
                Assert.True(process.WaitForExit(60000), "the Updater did not exit");
            }
        }

        /// <summary>
        /// Creates the folder and any missing parents under root, then returns its path; calling it
        /// for a folder that already exists is harmless.
        /// </summary>
        private string Folder(params string[] parts)
        {
            string path = Path.Combine(root, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void UnpackExtractsBesideTheArchiveAndStartsTheUnpackedUpdater()
        {
            // A space in the program's folder must not split the path handed to the new Updater.
            string program = Folder("program files");
            File.Copy(UpdaterExe, Path.Combine(program, "Updater.exe"));
            string download = Folder("download");
            string archive = Path.Combine(download, "update.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                // The archive carries its own Updater.exe, the one that must be started after
                // unpacking.
                zip.CreateEntryFromFile(UpdaterExe, "Updater.exe");
                using (var writer = new StreamWriter(zip.CreateEntry("data/level.txt").Open()))
                {
                    writer.Write("level 2");
                }
                // Entries that climb out, into a sibling whose name starts like the folder's, or
                // to a rooted path are all skipped.
                foreach (string name in new[] { "../escaped.txt", "../download2/escaped.txt", Path.Combine(root, "rooted.txt") })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write("outside");
                    }
                }
            }

            RunUpdater(Path.Combine(program, "Updater.exe"), "-u", archive);

            Assert.Equal("level 2", File.ReadAllText(Path.Combine(download, "data", "level.txt")));
            Assert.True(File.Exists(Path.Combine(download, "Updater.exe")));
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
            Assert.False(File.Exists(Path.Combine(root, "download2", "escaped.txt")));
            Assert.False(File.Exists(Path.Combine(root, "rooted.txt")));
            // The archive must be gone once it is unpacked.
            Assert.False(File.Exists(archive));

            // The unpacked Updater runs on its own and copies the update into the program folder.
            string installed = Path.Combine(program, "data", "level.txt");
            // The unpacked Updater is not waited on, so the test polls every 200 ms for up to 60
            // seconds until the installed file appears.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!File.Exists(installed) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
            Assert.True(File.Exists(installed), "the unpacked Updater did not install the update");
        }

        [Fact]
        public void InstallCopiesItsFolderIntoTheTargetOverwritingFiles()
        {
            string update = Folder("update");
            File.Copy(UpdaterExe, Path.Combine(update, "Updater.exe"));
            File.WriteAllText(Path.Combine(update, "config.txt"), "new");
            // This file sits two folders deep, which checks that the nested folders are recreated
            // in the target.
            File.WriteAllText(Path.Combine(Folder("update", "textures", "ui"), "icon.txt"), "icon");
            string target = Folder("target");
            // The old config.txt in the target shows that files are overwritten, not kept.
            File.WriteAllText(Path.Combine(target, "config.txt"), "old");

            RunUpdater(Path.Combine(update, "Updater.exe"), "-i", target);

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "config.txt")));
            Assert.Equal("icon", File.ReadAllText(Path.Combine(target, "textures", "ui", "icon.txt")));
            // The Updater copies its own executable along with the rest of its folder.
            Assert.True(File.Exists(Path.Combine(target, "Updater.exe")));
        }

        [Fact]
        public void UnpackWithAMissingArchiveChangesNothing()
        {
            string program = Folder("program");
            File.Copy(UpdaterExe, Path.Combine(program, "Updater.exe"));
            string download = Folder("download");

            // missing.zip is never created.
            RunUpdater(Path.Combine(program, "Updater.exe"), "-u", Path.Combine(download, "missing.zip"));

            // The download folder stays empty and the program folder holds only Updater.exe, so
            // nothing was unpacked, installed or created.
            Assert.Empty(Directory.GetFileSystemEntries(download));
            Assert.Single(Directory.GetFileSystemEntries(program));
        }
    }
}

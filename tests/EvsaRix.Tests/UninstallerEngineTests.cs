/*
 * Runs UninstallerEngine.ExecuteUninstall against a fake install folder and fake app-data folders
 * built under a unique temp root. The constructor points HOME and the XDG variables into that
 * root, so the ApplicationData and LocalApplicationData folders resolve there on Unix. Dispose
 * restores the variables and deletes the root. Each test uninstalls through a helper that keeps
 * only the progress percentages, then checks which folders and processes remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EvsaRix;
using Xunit;

namespace EvsaRix.Tests
{
    public class UninstallerEngineTests : IDisposable
    {
        /// <summary>
        /// These are the variables .NET on Unix reads to find the home, config and data folders.
        /// They are saved before each test and restored after it.
        /// </summary>
        private static readonly string[] HomeVariables = { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
        private readonly Dictionary<string, string?> _savedVariables = new();
        /// <summary>
        /// The GUID makes the root unique for each test class instance, so tests never share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "EvsaRixTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _installDir;
        private readonly string[] _appDataFolders;

        public UninstallerEngineTests()
        {
            string home = Path.Combine(_root, "home");
            // Saved before any change, so Dispose can restore the originals, including null for
            // unset variables.
            foreach (string name in HomeVariables) _savedVariables[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable("HOME", home);
            // This must be set before GetFolderPath runs below, so that the roaming and local
            // paths land under _root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);

            _installDir = Path.Combine(_root, "DorriVo MOD");
            Directory.CreateDirectory(Path.Combine(_installDir, "resources"));
            File.WriteAllText(Path.Combine(_installDir, "DorriVo MOD.exe"), "program");
            File.WriteAllText(Path.Combine(_installDir, "resources", "app.dat"), "data");
            // The read-only file shows that the uninstall removes files that carry that attribute.
            string readOnlyFile = Path.Combine(_installDir, "settings.ini");
            File.WriteAllText(readOnlyFile, "read only");
            File.SetAttributes(readOnlyFile, FileAttributes.ReadOnly);

            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Five folders, covering both name spellings plus one more name, under both roaming
            // and local. With cleanAppData on, every one must be removed.
            _appDataFolders = new[]
            {
                Path.Combine(roaming, "DorriVo MOD"),
                Path.Combine(roaming, "dorrivo-mod"),
                Path.Combine(roaming, "rx3-studio"),
                Path.Combine(local, "dorrivo-mod"),
                Path.Combine(local, "DorriVo MOD")
            };
            foreach (string folder in _appDataFolders)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "cache.json"), "{}");
            }
        }

        public void Dispose()
        {
            foreach (var pair in _savedVariables) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            if (Directory.Exists(_root))
            {
                // Clears any read-only attribute a failed test left behind, before the recursive
                // delete.
                foreach (string file in Directory.GetFiles(_root, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(_root, true);
            }
        }

        /// <summary>
        /// Keeps only the percent from each progress callback and drops the message.
        /// </summary>
        private List<int> Uninstall(bool cleanAppData)
        {
            var reported = new List<int>();
            UninstallerEngine.ExecuteUninstall(_installDir, cleanAppData, (message, percent) => reported.Add(percent));
            return reported;
        }

        [Fact]
        public void UninstallRemovesInstallFolderAndAppDataAndReportsEachStep()
        {
            List<int> reported = Uninstall(true);

            Assert.False(Directory.Exists(_installDir));
            foreach (string folder in _appDataFolders) Assert.False(Directory.Exists(folder), folder);
            // With cleanup there are six reports, and 95 is the app-data step.
            Assert.Equal(new[] { 15, 35, 55, 80, 95, 100 }, reported);
        }

        [Fact]
        public void UninstallWithoutCleanAppDataKeepsAppDataAndSkipsItsStep()
        {
            List<int> reported = Uninstall(false);

            Assert.False(Directory.Exists(_installDir));
            foreach (string folder in _appDataFolders) Assert.True(Directory.Exists(folder), folder);
            // Without cleanup the 95 step is missing and the other five match.
            Assert.Equal(new[] { 15, 35, 55, 80, 100 }, reported);
        }

        /// <summary>
        /// Copies the system sleep binary under the given name and runs it for 60 seconds, giving a
        /// real process whose executable path is known.
        /// </summary>
        private static Process StartSleepAs(string folder, string name)
        {
            string exe = Path.Combine(Directory.CreateDirectory(folder).FullName, name);
            File.Copy("/bin/sleep", exe);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return Process.Start(exe, "60");
        }

        [Fact]
        public void UninstallEndsProcessesRunFromInstallFolderButNotSameNamedOnesElsewhere()
        {
            using Process inside = StartSleepAs(Path.Combine(_installDir, "resources"), "electron");
            using Process outside = StartSleepAs(Path.Combine(_root, "other program"), "electron");
            try
            {
                Uninstall(false);

                // Waits up to five seconds for the process inside the install folder to be ended.
                Assert.True(inside.WaitForExit(5000));
                Assert.False(outside.HasExited);
            }
            finally
            {
                // Kills any process still running, even after a failed assertion, so no 60-second
                // sleep outlives the test.
                foreach (Process process in new[] { inside, outside }) if (!process.HasExited) process.Kill();
            }
        }
    }
}

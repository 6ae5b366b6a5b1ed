/*
 * Performs the uninstall as a fixed sequence of steps: close processes, remove shortcuts, clean
 * the registry, delete the install folder, and optionally delete app-data folders. Each step is
 * reported to the optional callback with a fixed percentage (15, 35, 55, 80, 95 only when app data
 * is cleaned, then 100) and followed by a short pause. Each helper catches its own exceptions, so
 * one failing step does not stop the later ones. ScheduleSelfDelete is separate: it launches a
 * hidden cmd that deletes the temp copy of the executable two seconds later.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace EvsaRix
{
    public static class UninstallerEngine
    {
        public static void ExecuteUninstall(string installDir, bool cleanAppData, Action<string, int>? progressCallback)
        {
            try
            {
                // 1. Đóng tiến trình
                progressCallback?.Invoke("Đang kiểm tra và đóng các tiến trình DorriVo MOD đang hoạt động...", 15);
                // Processes are ended before any deletion, since files held by a running process
                // could not be removed.
                TerminateProcesses(installDir);
                System.Threading.Thread.Sleep(600);

                // 2. Xóa các phím tắt Desktop & Start Menu
                progressCallback?.Invoke("Đang xóa các phím tắt ngoài Desktop và trong Start Menu...", 35);
                RemoveShortcuts();
                System.Threading.Thread.Sleep(400);

                // 3. Dọn dẹp Registry
                progressCallback?.Invoke("Đang dọn dẹp thông tin đăng ký trong Windows Registry...", 55);
                CleanRegistry();
                System.Threading.Thread.Sleep(400);

                // 4. Xóa thư mục gốc
                progressCallback?.Invoke("Đang xóa toàn bộ tệp tin trong thư mục cài đặt...", 80);
                DeleteDirectorySafe(installDir);
                System.Threading.Thread.Sleep(500);

                // 5. Tùy chọn xóa %APPDATA% & %LOCALAPPDATA%
                if (cleanAppData)
                {
                    progressCallback?.Invoke("Đang xóa cấu hình cá nhân và bộ nhớ đệm ứng dụng...", 95);
                    CleanAppDataFolders();
                    System.Threading.Thread.Sleep(300);
                }

                progressCallback?.Invoke("Hoàn tất gỡ cài đặt DorriVo MOD!", 100);
            }
            catch (Exception)
            {
                // Ignore error and finish gently
            }
        }

        private static void TerminateProcesses(string installDir)
        {
            // Matching is by substring of the lower-cased process name. For example, "DorriVo MOD
            // Helper" contains "dorrivo mod" and is selected. "electron" is a name that other
            // programs' processes carry too, so it alone selects none: the program's own runtime
            // runs from the install folder and is selected by the path check below.
            string[] targetNames = new[] { "dorrivo mod", "dorrivo mod.exe", "rx3-studio", "electron" };
            try
            {
                foreach (var proc in Process.GetProcesses())
                {
                    try
                    {
                        string nameLower = proc.ProcessName.ToLowerInvariant();
                        bool isTarget = false;
                        foreach (var tn in targetNames)
                        {
                            if (nameLower.Contains(tn)) { isTarget = tn != "electron"; break; }
                        }

                        bool isInInstallDir = false;
                        if (!string.IsNullOrEmpty(installDir))
                        {
                            try
                            {
                                // Reading MainModule can throw for some processes. The inner catch
                                // keeps that from discarding a name match already found.
                                string path = proc.MainModule?.FileName ?? "";
                                if (!string.IsNullOrEmpty(path) && path.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    isInInstallDir = true;
                                }
                            }
                            catch { }
                        }

                        // This process is never ended, even when it runs from the install folder.
                        if ((isTarget || isInInstallDir) && proc.Id != Environment.ProcessId)
                        {
                            proc.Kill();
                            // Waits up to two seconds per process so its files are released before
                            // the folder is deleted.
                            proc.WaitForExit(2000);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void RemoveShortcuts()
        {
            try
            {
                // Desktop current user
                string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DorriVo MOD.lnk");
                // Any exception in this block jumps to the single catch, so the shortcut locations
                // after it are not tried.
                if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);

                // Desktop all users
                string commonDesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "DorriVo MOD.lnk");
                if (File.Exists(commonDesktopShortcut)) File.Delete(commonDesktopShortcut);

                // Start Menu current user
                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DorriVo MOD");
                if (Directory.Exists(startMenuDir)) Directory.Delete(startMenuDir, true);

                // Start Menu all users
                string commonStartMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "DorriVo MOD");
                if (Directory.Exists(commonStartMenuDir)) Directory.Delete(commonStartMenuDir, true);
            }
            catch { }
        }

        private static void CleanRegistry()
        {
            try
            {
                // Xóa nhánh Uninstall
                using (RegistryKey? uninstallRoot = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    // With throwOnMissingSubKey false, an absent key is ignored. A null root, when
                    // the Uninstall key itself is missing, is skipped by the null-conditional.
                    uninstallRoot?.DeleteSubKeyTree("DorriVoMOD", false);
                }

                // Xóa nhánh Software\DorriVo MOD CurrentUser
                using (RegistryKey? softwareRoot = Registry.CurrentUser.OpenSubKey(@"Software", true))
                {
                    // Both spellings of the product key are removed, with and without a space.
                    softwareRoot?.DeleteSubKeyTree("DorriVoMOD", false);
                    softwareRoot?.DeleteSubKeyTree("DorriVo MOD", false);
                }
            }
            catch { }
        }

        private static void DeleteDirectorySafe(string dirPath)
        {
            // Returns at once for an empty or nonexistent path, so there is nothing to delete or
            // fall back on.
            if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath)) return;

            try
            {
                // Loại bỏ readonly attribute nếu có
                foreach (string file in Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories))
                {
                    // Read-only files would make the recursive delete fail, so their attributes
                    // are reset first. Each file has its own catch.
                    try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(dirPath, true);
            }
            catch
            {
                // Thử xóa thông qua cmd process ẩn
                try
                {
                    // The fallback cmd waits one second, then removes the tree. It is started
                    // without waiting, so this method returns before the removal happens.
                    var startInfo = new ProcessStartInfo("cmd.exe", "/c timeout /t 1 /nobreak >nul & rmdir /s /q \"%TARGET_PATH%\"")
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    // The path is passed through an environment variable that cmd expands, rather
                    // than being written into the command string.
                    startInfo.Environment["TARGET_PATH"] = dirPath;
                    Process.Start(startInfo);
                }
                catch { }
            }
        }

        private static void CleanAppDataFolders()
        {
            try
            {
                string roamingAppDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localappDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                string[] foldersToClean = new[]
                {
                    Path.Combine(roamingAppDir, "DorriVo MOD"),
                    Path.Combine(roamingAppDir, "dorrivo-mod"),
                    Path.Combine(roamingAppDir, "rx3-studio"),
                    Path.Combine(localappDir, "dorrivo-mod"),
                    Path.Combine(localappDir, "DorriVo MOD")
                };

                // Each folder is deleted in its own try, so one locked folder does not stop the
                // rest.
                foreach (var folder in foldersToClean)
                {
                    if (Directory.Exists(folder))
                    {
                        try { Directory.Delete(folder, true); } catch { }
                    }
                }
            }
            catch { }
        }

        public static void ScheduleSelfDelete()
        {
            try
            {
                string exePath = Environment.ProcessPath ?? "";
                // Only a process running from the temp folder schedules deletion, which in
                // practice is the worker copy made by App. A launch from the install folder leaves
                // its executable alone.
                if (!string.IsNullOrEmpty(exePath) && exePath.Contains(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                {
                    // The two-second timeout gives this process time to exit and release its
                    // executable before del runs.
                    var startInfo = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & del /f /q \"%TARGET_PATH%\"")
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    // As in DeleteDirectorySafe, the path reaches cmd through an environment
                    // variable rather than the command text.
                    startInfo.Environment["TARGET_PATH"] = exePath;
                    Process.Start(startInfo);
                }
            }
            catch { }
        }
    }
}

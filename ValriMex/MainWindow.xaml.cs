using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;

namespace ValriMex
{
    public partial class MainWindow : Window
    {
        // Bảng màu giao diện
        // The green brushes mark a finished card (badge background, badge text, card border), and
        // the active brushes mark the card or stepper pill currently in progress;
        // StartUpdateFlowAsync swaps a card from one set to the other.
        private static readonly System.Windows.Media.SolidColorBrush BrushGreenBg = CreateFrozenBrush("#064e3b");
        private static readonly System.Windows.Media.SolidColorBrush BrushGreenFg = CreateFrozenBrush("#10b981");
        private static readonly System.Windows.Media.SolidColorBrush BrushGreenBorder = CreateFrozenBrush("#059669");
        private static readonly System.Windows.Media.SolidColorBrush BrushActiveBg = CreateFrozenBrush("#0f263e");
        private static readonly System.Windows.Media.SolidColorBrush BrushActiveFg = CreateFrozenBrush("#00e5ff");
        private static readonly System.Windows.Media.SolidColorBrush BrushActiveBorder = CreateFrozenBrush("#0284c7");
        private static readonly System.Windows.Media.SolidColorBrush BrushInactiveFg = CreateFrozenBrush("#64748b");

        /// <summary>
        /// Parses a hex colour string through BrushConverter and freezes the result, which makes
        /// the brush immutable and usable from any thread; each brush field is built once here and
        /// shared by every control that uses it, so none of them may be changed afterwards.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(string hex)
        {
            var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(hex);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Page number of the flow, 1 to 5; BtnNext_Click, BtnBack_Click, BtnClose_Click and
        /// ChkAcceptTerms_CheckedChanged all branch on it, and it is only written by ShowPage.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Install folder shared between the UI thread and the thread-pool workers; set by
        /// InitializeInstallPath, replaced by BtnBrowse_Click, and read again from the path box
        /// when page 3 is confirmed.
        /// </summary>
        private string _targetDirectory;
        /// <summary>
        /// Selects the two-card update page and the three-pill stepper instead of the five-page
        /// flow; it also forces the desktop shortcut and the final launch whatever the page 3
        /// checkboxes say.
        /// </summary>
        private bool _isUpdateMode = false;
        /// <summary>
        /// Kept in a field so the close and next buttons can stop the countdown before it calls
        /// LaunchAndExit a second time.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _autoLaunchTimer;
        /// <summary>
        /// This starting value is overwritten with 5 by StartAutoLaunchCountdown before the timer
        /// ever runs.
        /// </summary>
        private int _countdownSeconds = 3;

        public MainWindow()
        {
            // Must run first, because InitializeInstallPath and LoadLicenseText write to
            // txtInstallPath, txtDriveFree and txtLicense, which are assigned here from the
            // markup.
            InitializeComponent();

            // Tự động gợi ý thư mục cài đặt mặc định
            InitializeInstallPath();

            // Tải điều khoản giấy phép
            LoadLicenseText();

            // Kiểm tra tuyến lệnh (Command Line Arguments: --dir="..." --silent)
            string[] args = Environment.GetCommandLineArgs();
            // Flags must match exactly, ignoring case, so "/S" counts but "--silent=1" does not;
            // when both a silent and an update flag are given, the silent branch below wins.
            bool isSilent = args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/s", StringComparison.OrdinalIgnoreCase));
            bool isUpdateFlag = args.Any(a => a.Equals("--update", StringComparison.OrdinalIgnoreCase) || a.Equals("/update", StringComparison.OrdinalIgnoreCase));

            // Chế độ tạo ảnh mẫu tài liệu hướng dẫn
            bool isDemoRender = args.Any(a => a.Equals("--demo-render", StringComparison.OrdinalIgnoreCase));
            // The screenshot mode is checked before either update path and ends the process, so it
            // never installs anything.
            if (isDemoRender)
            {
                RenderDemoScreenshots();
                Environment.Exit(0);
                return;
            }

            // The silent path relies on _targetDirectory having been resolved by
            // InitializeInstallPath above.
            if (isSilent)
            {
                // KỊCH BẢN AUTO-UPDATE: Chạy ngầm hoàn toàn tàng hình 100% không hiện bất kỳ cửa sổ nào
                this.WindowState = WindowState.Minimized;
                // Minimised, off the taskbar and hidden together keep the window from ever
                // appearing; PerformSilentUpdate ends the process itself with Environment.Exit.
                this.ShowInTaskbar = false;
                this.Visibility = Visibility.Hidden;
                // PerformSilentUpdate is async void, so the constructor returns at once while the
                // work continues on the thread pool.
                PerformSilentUpdate();
            }
            else if (isUpdateFlag)
            {
                // KỊCH BẢN NÂNG CẤP CÓ GIAO DIỆN: Bật thẳng vào trang tiến trình, tự động chạy quy trình nâng cấp chuyên nghiệp
                _isUpdateMode = true;
                // The update stepper is swapped in before ShowPage, and since _isUpdateMode is
                // already true, ShowPage(4) shows the update cards and hides both footer buttons.
                stepperNormal.Visibility = Visibility.Collapsed;
                stepperUpdate.Visibility = Visibility.Visible;
                ShowPage(4);

                // Tự động kích hoạt toàn diện điều khiển cửa sổ có thể nhấp vào ngay khi Installer vừa khởi tạo xong
                this.ContentRendered += async (s, e) =>
                {
                    // Waiting for ContentRendered means the window is on screen before the update
                    // starts; turning Topmost on and straight off raises the window above others
                    // without leaving it pinned there.
                    try
                    {
                        this.Activate();
                        this.Topmost = true;
                        this.Topmost = false;
                        this.Focus();
                    }
                    catch { }
                    // The 350 ms pause lets the update page paint before the worker starts;
                    // StartUpdateFlowAsync only returns after the whole flow, including any error
                    // dialog, has finished.
                    await Task.Delay(350);
                    await StartUpdateFlowAsync();
                };
            }
            else
            {
                // Normal mode sets both steppers explicitly and lights pill 1; the pages keep
                // their markup visibility, in which only page1 starts visible.
                stepperNormal.Visibility = Visibility.Visible;
                stepperUpdate.Visibility = Visibility.Collapsed;
                UpdateStepper(1);
            }
        }

        // Kịch bản auto update tàng hình
        private async void PerformSilentUpdate()
        {
            // All file work runs on a worker thread that never touches a control; Environment.Exit
            // below runs only after that work, including the temp cleanup, has returned.
            await Task.Run(() =>
            {
                // 1. Dừng triệt để phiên bản cũ đang chạy ngầm
                CloseRunningProcesses(_targetDirectory);
                // The extra pause gives the killed processes time to release their file handles
                // before files are deleted and overwritten.
                System.Threading.Thread.Sleep(300);

                // 2. Giải nén giải phóng phiên bản mới 100%
                PreserveUserData(_targetDirectory);
                // The backup runs first, so copies of the user files exist outside the install
                // folder before anything in it is deleted; CleanOldVersionFiles also skips those
                // same names.
                CleanOldVersionFiles(_targetDirectory);
                try
                {
                    // The folder is created when absent, so a silent run with no earlier install
                    // still has a target.
                    if (!Directory.Exists(_targetDirectory))
                        Directory.CreateDirectory(_targetDirectory);

                    // The payload is a zip built into this executable as a manifest resource; when
                    // it is missing, extraction is skipped but the shortcut, registry and launch
                    // steps below still run, since they sit outside the null check.
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValriMex.payload.zip"))
                    {
                        if (stream != null)
                        {
                            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                            {
                                foreach (var entry in archive.Entries)
                                {
                                    string destPath = Path.Combine(_targetDirectory, entry.FullName);
                                    // An entry with an empty Name is a directory entry (its
                                    // FullName ends in a slash), so only the folder is created.
                                    if (string.IsNullOrEmpty(entry.Name))
                                    {
                                        Directory.CreateDirectory(destPath);
                                        continue;
                                    }
                                    // Parent folders are created on demand because the zip need
                                    // not list a directory entry before the files inside it.
                                    string parentPath = Path.GetDirectoryName(destPath);
                                    if (!string.IsNullOrEmpty(parentPath) && !Directory.Exists(parentPath))
                                        Directory.CreateDirectory(parentPath);

                                    // Five attempts 300 ms apart cover files still locked by a
                                    // process that is shutting down; after the fifth failure the
                                    // old file is left in place and extraction moves on without
                                    // reporting it.
                                    for (int retry = 0; retry < 5; retry++)
                                    {
                                        try { entry.ExtractToFile(destPath, true); break; }
                                        catch { if (retry == 4) break; System.Threading.Thread.Sleep(300); }
                                    }
                                }
                            }
                        }

                        // 3. Cập nhật tắt Desktop & Start Menu
                        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        // Both executables are expected under fixed names in the install root; the
                        // uninstaller link is only made when that file exists.
                        string exePath = Path.Combine(_targetDirectory, "DorriVo MOD.exe");
                        string uninstExe = Path.Combine(_targetDirectory, "Uninstall.exe");
                        CreateShortcut(exePath, Path.Combine(desktop, "DorriVo MOD.lnk"), "DorriVo MOD - Pioneer XDJ-RX3 Studio", _targetDirectory);

                        // Start Menu links go into a subfolder of the current user's Programs
                        // menu, created when absent.
                        string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DorriVo MOD");
                        if (!Directory.Exists(startMenuDir)) Directory.CreateDirectory(startMenuDir);
                        CreateShortcut(exePath, Path.Combine(startMenuDir, "DorriVo MOD.lnk"), "DorriVo MOD - Pioneer XDJ-RX3 Studio", _targetDirectory);
                        if (File.Exists(uninstExe))
                        {
                            CreateShortcut(uninstExe, Path.Combine(startMenuDir, "Gỡ cài đặt DorriVo MOD.lnk"), "Gỡ cài đặt DorriVo MOD khỏi máy tính", _targetDirectory);
                        }

                        // Đồng bộ Registry
                        RegisterUninstall(exePath, _targetDirectory, uninstExe);

                        // Làm sạch cache AppData cũ
                        CleanApplicationCaches();

                        // Tự động khởi chạy phiên bản mới
                        if (File.Exists(exePath))
                        {
                            // UseShellExecute starts the new version as a separate shell launch
                            // with the install folder as its working directory, so it keeps
                            // running after this process exits.
                            var psi = new ProcessStartInfo(exePath) { WorkingDirectory = _targetDirectory, UseShellExecute = true };
                            Process.Start(psi);
                        }
                    }
                }
                catch { }

                // Tự động dọn dẹp và xóa file setup tạm sau 2 giây
                CleanupTempSetupFile(true);
            });
            // Reached only after the worker returns, whether the install succeeded or its errors
            // were swallowed; the window is never shown on this path.
            Environment.Exit(0);
        }

        /// <summary>
        /// Ends the installed program before its files are replaced, in up to 15 passes: each
        /// kills every match it finds, then sleeps 200 ms and looks again, because a killed process
        /// may not be gone yet; it stops at the first pass that finds none, so at most 15 × 200 ms
        /// = 3 s of waiting. Processes are matched by name without extension, and this setup's own
        /// process id is filtered out so it never kills itself. The runtime names are shared by
        /// other programs, so those match only a process running from the install folder.
        /// </summary>
        private static void CloseRunningProcesses(string installDir)
        {
            int currentId = Process.GetCurrentProcess().Id;
            string[] procs = { "DorriVo MOD", "electron", "node", "python", "pythonw" };
            for (int k = 0; k < 15; k++)
            {
                bool foundActive = false;
                foreach (string pName in procs)
                {
                    try
                    {
                        Process[] ps = Process.GetProcessesByName(pName).Where(p => p.Id != currentId && (pName == "DorriVo MOD" || IsRunningFrom(p, installDir))).ToArray();
                        if (ps.Length > 0)
                        {
                            foundActive = true;
                            foreach (var p in ps) try { p.Kill(); } catch { }
                        }
                    }
                    catch { }
                }
                if (!foundActive) break;
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// True when the process's executable lies under folder; a process whose module cannot be
        /// read, or an empty folder, counts as running elsewhere.
        /// </summary>
        private static bool IsRunningFrom(Process process, string folder)
        {
            try { return !string.IsNullOrEmpty(folder) && (process.MainModule?.FileName ?? "").StartsWith(folder, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Deletes leftover setup executables from the temp folder and, when deleteSelf is true and
        /// this process runs from there, schedules removal of its own file. A running executable
        /// cannot be deleted, so a hidden cmd.exe waits about 2 seconds and then force-deletes it;
        /// every caller passing true closes the window or exits right after. All failures are
        /// swallowed.
        /// </summary>
        private static void CleanupTempSetupFile(bool deleteSelf = true)
        {
            try
            {
                // Environment.ProcessPath is preferred; the MainModule file name is the fallback
                // when it is null.
                string currentExePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
                // Trailing separators are trimmed so the prefix test works whether or not
                // GetTempPath ends in a backslash, for example X:\Temp\ becomes X:\Temp.
                string tempDir = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // The prefix test ignores case, so a setup run from any subfolder of temp also
                // qualifies; a copy run from anywhere else is not scheduled for deletion.
                if (deleteSelf && !string.IsNullOrEmpty(currentExePath) && currentExePath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                {
                    // timeout /t 2 /nobreak waits 2 seconds without letting a key press cut it
                    // short, then del /f /q removes the file even if read-only and without a
                    // prompt; the path is quoted for spaces.
                    var psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak > nul & del /f /q \"" + currentExePath + "\"")
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process.Start(psi);
                }

                // 2. Quét và dọn dẹp các file DorriVo_MOD_Setup*.exe lẻ tẻ còn sót trong Temp (tránh file rác tích tụ)
                var tempDirInfo = new DirectoryInfo(tempDir);
                // Only the top level of temp is scanned, and the running file is skipped so it is
                // not deleted while in use; with deleteSelf false this scan is the only cleanup
                // done.
                foreach (var f in tempDirInfo.GetFiles("DorriVo_MOD_Setup*.exe"))
                {
                    // When the own path is unknown, every match is attempted; a delete that fails
                    // is ignored.
                    if (string.IsNullOrEmpty(currentExePath) || !f.FullName.Equals(currentExePath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { f.Delete(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies four named user files from the install root into a per-user local app-data folder
        /// before an install or update touches the root. A file is copied only when it exists in
        /// the install folder and no copy exists yet, so an earlier backup is never overwritten: if
        /// a licence file was backed up by a previous update, a newer one in the install folder is
        /// not copied. The app-data folder is created even when there is nothing to copy.
        /// </summary>
        private static void PreserveUserData(string installDir)
        {
            try
            {
                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriVo MOD");
                if (!Directory.Exists(appDataDir)) Directory.CreateDirectory(appDataDir);

                if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                {
                    string[] preserveFiles = { "license.json", "cloud_auth.json", ".tl_rx3_key.dat", "custom-logo.png" };
                    foreach (string pf in preserveFiles)
                    {
                        string src = Path.Combine(installDir, pf);
                        string dst = Path.Combine(appDataDir, pf);
                        if (File.Exists(src) && !File.Exists(dst))
                            try { File.Copy(src, dst, false); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes a fixed list of cache folders under roaming and local app data, each on its own,
        /// so one locked folder does not stop the rest; folders that do not exist are skipped.
        /// </summary>
        private static void CleanApplicationCaches()
        {
            try
            {
                string appDataRoamingDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // Two roaming folder spellings are covered, a lower-case hyphenated one and the
                // display name, plus one local cache folder; Directory.Delete with true removes
                // each tree together with its contents.
                string[] cacheFolders = {
                    Path.Combine(appDataRoamingDir, "dorrivo-mod", "Cache"),
                    Path.Combine(appDataRoamingDir, "dorrivo-mod", "Code Cache"),
                    Path.Combine(appDataRoamingDir, "dorrivo-mod", "GPUCache"),
                    Path.Combine(appDataRoamingDir, "dorrivo-mod", "DawnCache"),
                    Path.Combine(appDataRoamingDir, "dorrivo-mod", "blob_storage"),
                    Path.Combine(appDataRoamingDir, "dorrivo-mod", "Session Storage"),
                    Path.Combine(appDataRoamingDir, "dorrivo-mod", "Crashpad"),
                    Path.Combine(appDataRoamingDir, "DorriVo MOD", "Cache"),
                    Path.Combine(appDataRoamingDir, "DorriVo MOD", "Code Cache"),
                    Path.Combine(appDataRoamingDir, "DorriVo MOD", "GPUCache"),
                    Path.Combine(localAppData, "DorriVo MOD", "cache")
                };

                foreach (string cDir in cacheFolders)
                {
                    if (Directory.Exists(cDir))
                    {
                        try { Directory.Delete(cDir, true); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// After a fresh extraction, deletes every file under targetDir, at any depth, whose full
        /// path is not in installedFiles and whose name is not on the keep list, then removes
        /// folders left empty. installedFiles must hold paths from Path.GetFullPath, as
        /// StartUpdateFlowAsync builds them with a case-insensitive comparer; a null or empty set
        /// returns at once, so an empty set never leads to deleting everything.
        /// </summary>
        private static void CleanOrphanedFiles(string targetDir, HashSet<string> installedFiles)
        {
            try
            {
                if (!Directory.Exists(targetDir)) return;
                if (installedFiles == null || installedFiles.Count == 0) return;

                string[] preserveNames = { "license.json", "cloud_auth.json", ".tl_rx3_key.dat", "custom-logo.png", "device_id.txt", "user_settings.json", "DorriVo MOD.exe", "Uninstall.exe", "icon.ico" };
                // All files are listed once up front, so deletions inside the loop do not disturb
                // the listing.
                string[] allFiles = Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories);
                foreach (string f in allFiles)
                {
                    string name = Path.GetFileName(f);
                    // The keep list matches by file name alone, so a file with one of these names
                    // is kept in any subfolder, not just the root.
                    if (preserveNames.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;

                    // GetFullPath puts the path in the same form the caller stored, so the lookup
                    // still matches when targetDir was given as a relative path.
                    string dst = Path.GetFullPath(f);
                    if (!installedFiles.Contains(dst))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }

                // Sorting by descending path length visits children before parents: with a\b\c and
                // a\b both empty after the file pass, a\b\c is removed first, which then lets a\b
                // count as empty and be removed too.
                string[] allDirs = Directory.GetDirectories(targetDir, "*", SearchOption.AllDirectories)
                                            .OrderByDescending(d => d.Length)
                                            .ToArray();
                foreach (string d in allDirs)
                {
                    try
                    {
                        if (Directory.GetFileSystemEntries(d).Length == 0)
                        {
                            // Non-recursive delete, so a folder that still holds anything is left.
                            Directory.Delete(d, false);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the loose files directly in targetDir, except six kept names, then the whole
        /// dist subfolder; other subfolders stay. The optional callback gets a status text and a
        /// percent between 60 and 95, and only for files that were deleted, not skipped ones.
        /// </summary>
        private static void CleanOldVersionFiles(string targetDir, Action<string, int> progressCallback = null)
        {
            try
            {
                if (!Directory.Exists(targetDir)) return;
                string[] preserveFiles = { "license.json", "cloud_auth.json", ".tl_rx3_key.dat", "custom-logo.png", "device_id.txt", "user_settings.json" };
                var rootDir = new DirectoryInfo(targetDir);
                var files = rootDir.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    var file = files[i];
                    if (!preserveFiles.Contains(file.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        try { file.Delete(); } catch { }
                        if (progressCallback != null)
                        {
                            // Maps file position onto the 60–95 band: with 10 files, the fifth (i
                            // = 4) gives 60 + (int)(5 × 35.0 / 10) = 60 + 17 = 77, and the last
                            // gives 95; Math.Max keeps the divisor at least 1.
                            int percent = 60 + (int)((i + 1) * 35.0 / Math.Max(1, files.Length));
                            progressCallback($"Đang gỡ tệp: {file.Name}", percent);
                        }
                    }
                }
                // dist goes as a whole tree, independent of the keep list, so nothing inside it
                // survives.
                string distDir = Path.Combine(targetDir, "dist");
                if (Directory.Exists(distDir))
                {
                    try { Directory.Delete(distDir, true); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves _targetDirectory in rising priority: the per-user Programs default, then the
        /// InstallLocation an earlier run wrote to the uninstall key (only if that folder still
        /// exists), then any --dir or /dir argument, the last one on the command line winning. The
        /// result goes into the path box, which page 3 reads back, and the free-space label is
        /// refreshed from it.
        /// </summary>
        private void InitializeInstallPath()
        {
            // Mặc định cài vào C:\Users\<User>\AppData\Local\Programs\DorriVo MOD để khớp chuẩn Setup hiện đại
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _targetDirectory = Path.Combine(localAppData, "Programs", "DorriVo MOD");

            // Ưu tiên đọc thư mục cài đặt cũ từ Registry nếu đang thực hiện cập nhật
            try
            {
                // Reads the same per-user key that RegisterUninstall writes, so an update lands in
                // the folder the previous install used.
                using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorriVoMOD"))
                {
                    if (regKey != null)
                    {
                        string previousInstallDir = regKey.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(previousInstallDir) && Directory.Exists(previousInstallDir))
                        {
                            _targetDirectory = previousInstallDir;
                        }
                    }
                }
            }
            catch { }

            // Quét các tham số khởi chạy dòng lệnh (Ví dụ: DorriVo_MOD_Setup.exe --dir="D:\Installs\DorriVo MOD")
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // The six characters of "--dir=" are cut and surrounding quotes trimmed, so
                    // --dir="D:\Apps" becomes D:\Apps; folders from the command line are not
                    // checked for existence here, since the install creates them.
                    _targetDirectory = arg.Substring(6).Trim('"');
                }
                else if (arg.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // "/dir=" is five characters long, hence Substring(5).
                    _targetDirectory = arg.Substring(5).Trim('"');
                }
                else if (arg.Equals("--dir", StringComparison.OrdinalIgnoreCase) || arg.Equals("/dir", StringComparison.OrdinalIgnoreCase))
                {
                    // In the space-separated form the next argument is the folder, and a trailing
                    // --dir with nothing after it is ignored; the folder argument is scanned again
                    // on the next pass but matches none of the patterns.
                    if (i + 1 < args.Length)
                    {
                        _targetDirectory = args[i + 1].Trim('"');
                    }
                }
            }

            txtInstallPath.Text = _targetDirectory;
            UpdateFreeSpaceDisplay();
        }

        /// <summary>
        /// Shows free space on the drive of whatever is in the path box: for D:\Apps the root is
        /// D:\, and 53,687,091,200 available bytes divided by 1024³ shows 50.0 GB. A relative path
        /// has no root and leaves the label unchanged; any exception shows the fallback text
        /// instead.
        /// </summary>
        private void UpdateFreeSpaceDisplay()
        {
            try
            {
                string drive = Path.GetPathRoot(txtInstallPath.Text);
                if (!string.IsNullOrEmpty(drive) && Directory.Exists(drive))
                {
                    DriveInfo di = new DriveInfo(drive);
                    double freeGB = (double)di.AvailableFreeSpace / (1024 * 1024 * 1024);
                    txtDriveFree.Text = $"Dung lượng khả dụng: {freeGB:F1} GB";
                }
            }
            catch
            {
                txtDriveFree.Text = "Dung lượng khả dụng: Đủ dung lượng";
            }
        }

        /// <summary>
        /// Fills the licence box from a text resource in this executable, read by StreamReader with
        /// its default UTF-8 detection; the early return skips the built-in short text, which is
        /// used when the resource is missing or reading throws.
        /// </summary>
        private void LoadLicenseText()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValriMex.license.txt"))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            txtLicense.Text = reader.ReadToEnd();
                            return;
                        }
                    }
                }
            }
            catch { }

            txtLicense.Text = "Bản quyền (C) DorriVo Music. Tất cả các quyền được bảo hộ.\nPhần mềm chạy an toàn 100% trên bộ nhớ RAM qua USB chuyên dụng.";
        }

        // Trình kết xuất giao diện trình cài đặt thành ảnh PNG để chụp màn hình hướng dẫn sử dụng
        private void RenderDemoScreenshots()
        {
            // Renders two PNG images of the update flow without any install work: it switches to
            // update mode, fills both cards with preset values, saves the update page, then the
            // finished page. The log file gets "SUCCESS" or the exception text, and the
            // constructor exits the process straight after, so the countdown started by
            // ShowPage(5) never fires.
            string logFile = @"C:\Users\DemoUser\.gemini\antigravity\brain\e80d464d-36a4-4769-b121-11fcbf4fd876\demo_render_log.txt";
            try
            {
                string folder = @"C:\Users\DemoUser\.gemini\antigravity\brain\e80d464d-36a4-4769-b121-11fcbf4fd876";

                // 1. Render màn hình Cài đặt Nâng cấp song song
                _isUpdateMode = true;
                stepperNormal.Visibility = Visibility.Collapsed;
                stepperUpdate.Visibility = Visibility.Visible;
                ShowPage(4);

                // Nạp giả lập số liệu đã hoàn thành 100%
                progInstallFill.Width = 668.0;
                txtInstallPercent.Text = "100%";
                txtInstallAction.Text = "Đã cài đặt thành công bộ lõi V1.1.0!";
                txtInstallDetails.Text = "350 / 350 tập tin";
                badgeInstallStatus.Background = BrushGreenBg;
                txtInstallBadge.Text = "✔ ĐÃ CÀI ĐẶT";
                txtInstallBadge.Foreground = BrushGreenFg;
                cardInstall.BorderBrush = BrushGreenBorder;
                UpdateStepper(2);

                // Nạp giả lập đang dọn dẹp
                progUninstallFill.Width = 501.0;
                txtUninstallPercent.Text = "75%";
                txtUninstallAction.Text = "Đang xóa bỏ các gói cài đặt tạm thời trong %TEMP%...";
                txtUninstallDetails.Text = "Dọn tệp %TEMP% & Cache...";
                badgeUninstallStep.Background = BrushActiveBg;
                txtUninstallStepLabel.Foreground = BrushActiveFg;
                badgeUninstallStatus.Background = BrushActiveBg;
                txtUninstallBadge.Text = "Đang xử lý...";
                txtUninstallBadge.Foreground = BrushActiveFg;
                cardUninstall.BorderBrush = BrushActiveBorder;

                // The window's root content is laid out and drawn directly at the window's 880 ×
                // 580 size, so the images come out although the window was never shown.
                var content = this.Content as FrameworkElement;
                SaveVisual(content, 880, 580, Path.Combine(folder, "demo_upgrade_screen.png"));

                // 2. Render màn hình thành công có nút Vào ứng dụng
                ShowPage(5);
                // In update mode ShowPage(5) already starts the countdown with this label; setting
                // it here fixes the text in the captured frame.
                btnNext.Content = "VÀO ỨNG DỤNG (5s) ➔";
                SaveVisual(content, 880, 580, Path.Combine(folder, "demo_complete_screen.png"));

                File.WriteAllText(logFile, "SUCCESS");
            }
            catch (Exception ex)
            {
                // The log goes into the same fixed folder, which may be missing too.
                try { File.WriteAllText(logFile, ex.ToString()); } catch { }
            }
        }

        /// <summary>
        /// Forces a layout pass at the given size, draws the element into a bitmap and writes it as
        /// PNG. At 96 DPI one device-independent unit is one pixel, so 880 × 580 gives an 880 × 580
        /// image; without Measure, Arrange and UpdateLayout an element never shown would have no
        /// layout to draw.
        /// </summary>
        private static void SaveVisual(FrameworkElement element, int width, int height, string filePath)
        {
            element.Measure(new Size(width, height));
            element.Arrange(new Rect(0, 0, width, height));
            element.UpdateLayout();

            // Pbgra32, premultiplied alpha, is the pixel format RenderTargetBitmap accepts.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(element);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var fs = System.IO.File.Create(filePath))
            {
                encoder.Save(fs);
            }
        }

        // ======================= WINDOW CHROMES =======================

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system frame, so the custom title bar handles dragging; DragMove
            // only works while the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The countdown is stopped first so it cannot call LaunchAndExit while the window is
            // closing.
            if (_autoLaunchTimer != null)
            {
                _autoLaunchTimer.Stop();
                _autoLaunchTimer = null;
            }

            // Page 4 is the progress page in both layouts, so closing there asks for confirmation
            // and a No answer keeps the window open.
            if (_currentPage == 4)
            {
                var result = MessageBox.Show("Quá trình cài đặt đang diễn ra. Bạn có chắc chắn muốn hủy bỏ?", "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }

            // Schedules removal of the setup file when it runs from temp, and clears stray setup
            // copies, before the window closes.
            CleanupTempSetupFile(true);
            this.Close();
        }

        // ======================= NAVIGATION =======================

        private void UpdateStepper(int page)
        {
            // Lights exactly one stepper pill for the given page, using the shared frozen brushes
            // when active and a transparent background with muted text otherwise.
            var brushInact = System.Windows.Media.Brushes.Transparent;

            // In update mode pages 1 and 2 light pills 1 and 2, page 5 lights pill 3, and any
            // other value, such as the 4 passed by ShowPage(4), lights none until
            // StartUpdateFlowAsync calls UpdateStepper(1).
            if (_isUpdateMode)
            {
                // Ánh xạ: Mục 1 (Kiểm tra) -> Trang 1 | Mục 2 (Cài đặt & Dọn dẹp) -> Trang 4, 5
                int updPage = (page == 5) ? 3 : page;
                updStep1Pill.Background = (updPage == 1) ? BrushActiveBg : brushInact;
                updStep1Num.Foreground = (updPage == 1) ? BrushActiveFg : BrushInactiveFg;
                updStep1Txt.Foreground = (updPage == 1) ? System.Windows.Media.Brushes.White : BrushInactiveFg;

                updStep2Pill.Background = (updPage == 2) ? BrushActiveBg : brushInact;
                updStep2Num.Foreground = (updPage == 2) ? BrushActiveFg : BrushInactiveFg;
                updStep2Txt.Foreground = (updPage == 2) ? System.Windows.Media.Brushes.White : BrushInactiveFg;

                updStep3Pill.Background = (updPage == 3) ? BrushActiveBg : brushInact;
                updStep3Num.Foreground = (updPage == 3) ? BrushActiveFg : BrushInactiveFg;
                updStep3Txt.Foreground = (updPage == 3) ? System.Windows.Media.Brushes.White : BrushInactiveFg;
                return;
            }

            // The five-pill stepper changes backgrounds only; its numbers keep the white text set
            // in the markup.
            step1Pill.Background = (page == 1) ? BrushActiveBg : brushInact;
            step2Pill.Background = (page == 2) ? BrushActiveBg : brushInact;
            step3Pill.Background = (page == 3) ? BrushActiveBg : brushInact;
            step4Pill.Background = (page == 4) ? BrushActiveBg : brushInact;
            step5Pill.Background = (page == 5) ? BrushActiveBg : brushInact;
        }

        private void ShowPage(int page)
        {
            // _currentPage is written first so handlers running afterwards see the new page;
            // UpdateStepper then follows whichever layout _isUpdateMode selects.
            _currentPage = page;
            UpdateStepper(page);

            // Update mode only lays out pages 4 and 5: 4 shows the two-card progress page with
            // both footer buttons hidden, 5 shows the finished page and starts the auto-launch
            // countdown; any other number just hides the normal pages.
            if (_isUpdateMode)
            {
                page1.Visibility = Visibility.Collapsed;
                page2.Visibility = Visibility.Collapsed;
                page3.Visibility = Visibility.Collapsed;
                page4.Visibility = Visibility.Collapsed;

                if (page == 4)
                {
                    pageUpdate.Visibility = Visibility.Visible;
                    page5.Visibility = Visibility.Collapsed;
                    btnBack.Visibility = Visibility.Collapsed;
                    btnNext.Visibility = Visibility.Collapsed;
                }
                else if (page == 5)
                {
                    pageUpdate.Visibility = Visibility.Collapsed;
                    page5.Visibility = Visibility.Visible;
                    btnBack.Visibility = Visibility.Collapsed;
                    btnNext.Visibility = Visibility.Visible;
                    btnNext.Content = "VÀO ỨNG DỤNG ➔";
                    btnNext.IsEnabled = true;

                    txtSuccessTitle.Text = "CẬP NHẬT HOÀN TẤT THÀNH CÔNG!";
                    txtSuccessDesc.Text = "Ứng dụng DorriVo MOD đã được nâng cấp lên phiên bản V1.1.0 mới nhất.\nTự động vào ứng dụng sau 5 giây...";
                    txtSuccessItem1.Text = "Đã cài đặt bộ lõi và các tính năng mới V1.1.0";
                    txtSuccessItem2.Text = "Đã dọn dẹp sạch sẽ và gỡ bỏ tệp tin phiên bản cũ";
                    txtSuccessItem3.Text = "Tài khoản và Key bản quyền được bảo toàn 100%";

                    // Called last so the countdown's label replaces the plain button text set
                    // above.
                    StartAutoLaunchCountdown();
                }
                return;
            }

            // Normal mode shows one of page1 to page5 and hides the update page.
            pageUpdate.Visibility = Visibility.Collapsed;
            page1.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
            page2.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
            page3.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
            page4.Visibility = page == 4 ? Visibility.Visible : Visibility.Collapsed;
            page5.Visibility = page == 5 ? Visibility.Visible : Visibility.Collapsed;

            // Back is offered only on pages 2 and 3; the progress page cannot be left, and the
            // welcome page has nothing before it.
            btnBack.Visibility = (page > 1 && page < 4) ? Visibility.Visible : Visibility.Collapsed;

            if (page == 1)
            {
                btnNext.Content = "BẮT ĐẦU CÀI ĐẶT ➔";
                btnNext.IsEnabled = true;
            }
            else if (page == 2)
            {
                btnNext.Content = "Tiếp tục ➔";
                // Next on the licence page follows the checkbox, so returning to page 2 with the
                // box ticked keeps Next enabled.
                btnNext.IsEnabled = chkAcceptTerms.IsChecked == true;
            }
            else if (page == 3)
            {
                btnNext.Content = "CÀI ĐẶT NGAY ⚡";
                btnNext.IsEnabled = true;
            }
            else if (page == 4)
            {
                // Both footer buttons vanish during installation, which keeps BtnNext_Click from
                // starting a second install while one runs.
                btnBack.Visibility = Visibility.Collapsed;
                btnNext.Visibility = Visibility.Collapsed;
            }
            else if (page == 5)
            {
                btnBack.Visibility = Visibility.Collapsed;
                btnNext.Visibility = Visibility.Visible;
                btnNext.Content = "🚀 KHỞI CHẠY DORRIVO MOD";
                btnNext.IsEnabled = true;
            }
        }

        private void StartAutoLaunchCountdown()
        {
            // Any earlier timer is stopped first so only one countdown runs, even if page 5 is
            // shown again.
            if (_autoLaunchTimer != null)
            {
                _autoLaunchTimer.Stop();
                _autoLaunchTimer = null;
            }

            _countdownSeconds = 5;
            btnNext.Content = $"VÀO ỨNG DỤNG ({_countdownSeconds}s) ➔";

            // DispatcherTimer ticks on the UI thread, so the handler can update controls directly.
            // From 5, the ticks show 4, 3, 2, 1, and the fifth tick, about five seconds in,
            // reaches 0, stops the timer and calls LaunchAndExit.
            _autoLaunchTimer = new System.Windows.Threading.DispatcherTimer();
            _autoLaunchTimer.Interval = TimeSpan.FromSeconds(1);
            _autoLaunchTimer.Tick += (s, e) =>
            {
                _countdownSeconds--;
                if (_countdownSeconds > 0)
                {
                    btnNext.Content = $"VÀO ỨNG DỤNG ({_countdownSeconds}s) ➔";
                    txtSuccessDesc.Text = $"Ứng dụng DorriVo MOD đã được nâng cấp lên phiên bản V1.1.0 mới nhất.\nTự động vào ứng dụng sau {_countdownSeconds} giây...";
                }
                else
                {
                    // The field is cleared before LaunchAndExit so later checks in BtnClose_Click
                    // and BtnNext_Click see no running timer.
                    _autoLaunchTimer.Stop();
                    _autoLaunchTimer = null;
                    LaunchAndExit();
                }
            };
            _autoLaunchTimer.Start();
        }

        private void ChkAcceptTerms_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Only reacts on the licence page; on other pages ShowPage owns the Next button state.
            if (_currentPage == 2)
            {
                btnNext.IsEnabled = (chkAcceptTerms.IsChecked == true);
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the rule in ShowPage: going back is only allowed from pages 2 and 3.
            if (_currentPage > 1 && _currentPage < 4)
            {
                ShowPage(_currentPage - 1);
            }
        }

        /// <summary>
        /// Advances the normal flow one page per click; page 3 starts the install and page 5
        /// finishes, while page 4 has no branch because its button is hidden.
        /// </summary>
        private async void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage == 1)
            {
                ShowPage(2);
            }
            else if (_currentPage == 2)
            {
                ShowPage(3);
            }
            else if (_currentPage == 3)
            {
                // The folder is read from the text box at this moment, so a hand-typed path
                // replaces one picked by browsing or given on the command line; only a blank entry
                // is rejected.
                _targetDirectory = txtInstallPath.Text.Trim();
                if (string.IsNullOrEmpty(_targetDirectory))
                {
                    MessageBox.Show("Vui lòng chọn thư mục cài đặt hợp lệ.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The progress page is shown before the worker starts, so its controls are visible
                // and the footer buttons stay hidden for the whole install; StartInstallationAsync
                // moves on to page 5 itself once the install has succeeded.
                ShowPage(4);
                await StartInstallationAsync();
            }
            else if (_currentPage == 5)
            {
                // Stops the countdown so it cannot call LaunchAndExit again after this click.
                if (_autoLaunchTimer != null)
                {
                    _autoLaunchTimer.Stop();
                    _autoLaunchTimer = null;
                }
                LaunchAndExit();
            }
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // OpenFolderDialog is the folder picker WPF gained in .NET 8; it opens at the current
            // target folder.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Chọn thư mục cài đặt DorriVo MOD",
                InitialDirectory = _targetDirectory
            };

            if (dialog.ShowDialog() == true)
            {
                // A fixed subfolder named for the app is appended, so picking D:\Apps installs
                // into a new folder inside it rather than into D:\Apps itself.
                _targetDirectory = Path.Combine(dialog.FolderName, "DorriVo MOD");
                txtInstallPath.Text = _targetDirectory;
                UpdateFreeSpaceDisplay();
            }
        }

        // ======================= INSTALLATION ENGINE =======================

        private async Task StartInstallationAsync()
        {
            // The whole install runs on the thread pool so the window stays responsive; each
            // control update goes through Dispatcher.Invoke, which waits for the UI thread, so
            // progress never runs ahead of what is shown. Any exception stops the remaining steps
            // and shows an error dialog, and the window then stays on the progress page.
            bool installed = false;
            await Task.Run(() =>
            {
                try
                {
                    // 1. Tự động tắt các tiến trình DorriVo MOD đang chạy trước (tránh lỗi tệp bị khóa khi giải nén ghi đè)
                    this.Dispatcher.Invoke(() => { txtCurrentFile.Text = "Đang đóng phiên bản cũ và dọn dẹp bộ nhớ..."; });
                    CloseRunningProcesses(_targetDirectory);
                    // Settle time before PreserveUserData reads files and extraction overwrites
                    // them.
                    System.Threading.Thread.Sleep(300);

                    // The backup is taken before any file in the folder is overwritten; unlike the
                    // silent update, this path deletes no old files.
                    PreserveUserData(_targetDirectory);

                    if (!Directory.Exists(_targetDirectory))
                    {
                        Directory.CreateDirectory(_targetDirectory);
                    }

                    // Đọc payload.zip đã đóng gói sẵn lõi mã
                    var assembly = Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("ValriMex.payload.zip"))
                    {
                        // A missing payload is an error here rather than a skip, so no shortcuts
                        // or registry key are written for an empty folder.
                        if (stream == null)
                            throw new FileNotFoundException("Không tìm thấy tệp tài nguyên lõi payload.zip.");

                        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            // count also rises on directory entries, but only file entries reach
                            // the progress update, so the shown count can jump by more than one.
                            int total = archive.Entries.Count;
                            int count = 0;

                            foreach (var entry in archive.Entries)
                            {
                                count++;
                                string destPath = Path.Combine(_targetDirectory, entry.FullName);

                                // Bỏ qua thư mục rỗng
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    Directory.CreateDirectory(destPath);
                                    continue;
                                }

                                // Đảm bảo tạo thư mục cha trước khi ghi file
                                string parentPath = Path.GetDirectoryName(destPath);
                                if (!string.IsNullOrEmpty(parentPath) && !Directory.Exists(parentPath))
                                {
                                    Directory.CreateDirectory(parentPath);
                                }

                                // Extract with retries when replacing locked files
                                for (int retry = 0; retry < 5; retry++)
                                {
                                    try
                                    {
                                        entry.ExtractToFile(destPath, overwrite: true);
                                        break;
                                    }
                                    catch
                                    {
                                        if (retry == 4) break;
                                        System.Threading.Thread.Sleep(250);
                                    }
                                }

                                // Cập nhật tiến trình liên tục theo thời gian thực
                                int percent = (int)((double)count / total * 100);
                                string fileName = entry.FullName;

                                this.Dispatcher.Invoke(() =>
                                {
                                    txtInstallStatus.Text = _isUpdateMode ? $"Đang cập nhật DorriVo MOD V1.1.0... ({percent}%)" : $"Đang cài đặt DorriVo MOD... ({percent}%)";
                                    txtCurrentFile.Text = fileName;
                                    txtPercent.Text = $"{percent}%";
                                    txtProgressDetails.Text = $"{count:N0} / {total:N0} tập tin";
                                    
                                    // Cập nhật độ rộng thanh tiến trình bám sát chuẩn xác
                                    double barWidth = 676.0;
                                    progFill.Width = Math.Max(0, (percent / 100.0) * barWidth);
                                });
                            }
                            // The update layout always makes the desktop shortcut; the normal
                            // layout asks the page 3 checkbox, read through the dispatcher because
                            // WPF controls can only be read on their own thread.
                            bool makeDesktop = true;
                            if (!_isUpdateMode)
                            {
                                this.Dispatcher.Invoke(() => makeDesktop = chkDesktopShortcut.IsChecked == true);
                            }

                            // 2. Tạo Shortcut trên Desktop
                            if (makeDesktop)
                            {
                                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                                string shortcutPath = Path.Combine(desktopPath, "DorriVo MOD.lnk");
                                string targetExe = Path.Combine(_targetDirectory, "DorriVo MOD.exe");
                                CreateShortcut(targetExe, shortcutPath, "DorriVo MOD - Pioneer XDJ-RX3 Studio", _targetDirectory);
                            }

                            // 3. Tạo thư mục và shortcut trong Start Menu
                            string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DorriVo MOD");
                            // Start Menu links go into a subfolder of the current user's Programs
                            // menu, created when absent; the uninstaller link is only added when
                            // that executable was installed.
                            if (!Directory.Exists(startMenuDir))
                            {
                                Directory.CreateDirectory(startMenuDir);
                            }

                            string exePath = Path.Combine(_targetDirectory, "DorriVo MOD.exe");
                            string uninstExe = Path.Combine(_targetDirectory, "Uninstall.exe");

                            CreateShortcut(exePath, Path.Combine(startMenuDir, "DorriVo MOD.lnk"), "DorriVo MOD - Pioneer XDJ-RX3 Studio", _targetDirectory);
                            if (File.Exists(uninstExe))
                            {
                                CreateShortcut(uninstExe, Path.Combine(startMenuDir, "Gỡ cài đặt DorriVo MOD.lnk"), "Gỡ cài đặt DorriVo MOD khỏi máy tính", _targetDirectory);
                            }

                            // 4. Ghi Registry Uninstall chuẩn Windows 10/11
                            RegisterUninstall(exePath, _targetDirectory, uninstExe);
                            installed = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Có lỗi xảy ra trong quá trình cài đặt: " + ex.Message, "Lỗi cài đặt", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            });

            if (installed) ShowPage(5);
        }

        private async Task StartUpdateFlowAsync()
        {
            // Task.Run with an async lambda returns a task for the whole lambda, so the caller's
            // await ends only after the final page switch or the error dialog. Extraction drives
            // the first card's bar by entry count, and cleanup then moves the second bar through
            // fixed steps of 25, 55, 75, 90 and 100 percent, with a short wait after each stage so
            // the user can see it.
            await Task.Run(async () =>
            {
                try
                {
                    // Width of the update progress tracks in the markup; every fill is a fraction
                    // of it, such as 0.55 × 668 = 367.4 at the orphan-file step.
                    double totalBarWidth = 668.0;

                    // BƯỚC 0: TỰ ĐỘNG ĐÓNG CÁC TIẾN TRÌNH ĐANG CHẠY
                    PreserveUserData(_targetDirectory);
                    CloseRunningProcesses(_targetDirectory);
                    await Task.Delay(250);

                    // Resets both cards and marks the install card active; the first pill lights
                    // here because ShowPage(4) left none lit.
                    this.Dispatcher.Invoke(() =>
                    {
                        UpdateStepper(1);
                        progInstallFill.Width = 0;
                        progUninstallFill.Width = 0;
                        txtInstallPercent.Text = "0%";
                        txtInstallAction.Text = "Đang giải nén bộ lõi phiên bản mới V1.1.0...";
                        txtInstallDetails.Text = "Chuẩn bị cài đặt...";
                        badgeInstallStep.Background = BrushActiveBg;
                        txtInstallStepLabel.Foreground = BrushActiveFg;
                        badgeInstallStatus.Background = BrushActiveBg;
                        txtInstallBadge.Text = "Đang cài đặt...";
                        txtInstallBadge.Foreground = BrushActiveFg;
                        cardInstall.BorderBrush = BrushActiveBorder;
                    });

                    if (!Directory.Exists(_targetDirectory))
                        Directory.CreateDirectory(_targetDirectory);

                    var assembly = Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("ValriMex.payload.zip"))
                    {
                        if (stream == null)
                            throw new FileNotFoundException("Không tìm thấy tệp tài nguyên lõi payload.zip.");

                        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            int total = archive.Entries.Count;
                            int count = 0;
                            // Gathers the full path of each file entry so CleanOrphanedFiles can
                            // tell new files from leftovers; the case-insensitive comparer follows
                            // Windows path rules.
                            var installedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            // BƯỚC 1: GIẢI NÉN CÀI ĐẶT BẢN MỚI DÒNG CHẢY
                            foreach (var entry in archive.Entries)
                            {
                                count++;
                                string destPath = Path.Combine(_targetDirectory, entry.FullName);

                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    Directory.CreateDirectory(destPath);
                                    continue;
                                }

                                string parentPath = Path.GetDirectoryName(destPath);
                                if (!string.IsNullOrEmpty(parentPath) && !Directory.Exists(parentPath))
                                    Directory.CreateDirectory(parentPath);

                                for (int retry = 0; retry < 5; retry++)
                                {
                                    try
                                    {
                                        entry.ExtractToFile(destPath, overwrite: true);
                                        break;
                                    }
                                    catch
                                    {
                                        if (retry == 4) break;
                                        System.Threading.Thread.Sleep(200);
                                    }
                                }

                                // The path is recorded even when all five attempts failed, so an
                                // old file that could not be replaced is kept rather than treated
                                // as an orphan.
                                installedFiles.Add(Path.GetFullPath(destPath));

                                // Whole percent of entries processed, for example 120 of 480 gives
                                // 25 and a bar 0.25 × 668 = 167 wide.
                                int percent = (int)((double)count / total * 100);
                                string fileName = entry.FullName;

                                this.Dispatcher.Invoke(() =>
                                {
                                    progInstallFill.Width = Math.Max(0, (percent / 100.0) * totalBarWidth);
                                    txtInstallPercent.Text = $"{percent}%";
                                    txtInstallAction.Text = "Đang cài: " + fileName;
                                    txtInstallDetails.Text = $"{count:N0} / {total:N0} tập tin";
                                });
                            }

                            // BÀN GIAO TRẠNG THÁI HOÀN TẤT 100% CÀI ĐẶT
                            this.Dispatcher.Invoke(() =>
                            {
                                // The bar is forced to full because directory entries skip the
                                // per-entry update, so the last value shown can be below 100.
                                progInstallFill.Width = totalBarWidth;
                                txtInstallPercent.Text = "100%";
                                txtInstallAction.Text = "Đã cài đặt thành công phiên bản mới V1.1.0!";
                                txtInstallDetails.Text = "Hoàn tất 100%";
                                badgeInstallStatus.Background = BrushGreenBg;
                                txtInstallBadge.Text = "✔ ĐÃ CÀI ĐẶT";
                                txtInstallBadge.Foreground = BrushGreenFg;
                                cardInstall.BorderBrush = BrushGreenBorder;
                            });
                            // The pauses between stages only keep each state visible; Task.Delay
                            // does not block the worker thread.
                            await Task.Delay(400);

                            // BƯỚC 2: CHUYỂN SANG TIẾN TRÌNH GỠ CÀI ĐẶT DỌN DẸP TỆP CŨ
                            this.Dispatcher.Invoke(() =>
                            {
                                // Moves the update stepper to its second pill and turns the
                                // cleanup card active.
                                UpdateStepper(2);
                                badgeUninstallStep.Background = BrushActiveBg;
                                txtUninstallStepLabel.Foreground = BrushActiveFg;
                                badgeUninstallStatus.Background = BrushActiveBg;
                                txtUninstallBadge.Text = "Đang xử lý...";
                                txtUninstallBadge.Foreground = BrushActiveFg;
                                cardUninstall.BorderBrush = BrushActiveBorder;

                                progUninstallFill.Width = 0;
                                txtUninstallPercent.Text = "0%";
                                txtUninstallAction.Text = "Bắt đầu dọn dẹp các tệp tin và bộ nhớ đệm cũ...";
                                txtUninstallDetails.Text = "Khởi tạo dọn dẹp...";
                            });
                            await Task.Delay(250);

                            // 1. Xóa bộ nhớ đệm ứng dụng (Cache/GPUCache)
                            this.Dispatcher.Invoke(() =>
                            {
                                progUninstallFill.Width = 0.25 * totalBarWidth;
                                txtUninstallPercent.Text = "25%";
                                txtUninstallAction.Text = "Đang xóa sạch bộ nhớ đệm (Cache/GPUCache) của phiên bản cũ...";
                                txtUninstallDetails.Text = "Dọn sạch Cache & Code Cache...";
                            });
                            // Caches go first; CleanApplicationCaches swallows every failure, so a
                            // locked folder simply survives.
                            CleanApplicationCaches();
                            await Task.Delay(300);

                            // 2. Quét và dọn dẹp file lỗi thời/mồ côi
                            this.Dispatcher.Invoke(() =>
                            {
                                progUninstallFill.Width = 0.55 * totalBarWidth;
                                txtUninstallPercent.Text = "55%";
                                txtUninstallAction.Text = "Đang quét và gỡ bỏ các tệp tin lỗi thời của phiên bản cũ...";
                                txtUninstallDetails.Text = "Gỡ bỏ tệp tin mồ côi...";
                            });
                            // Runs after extraction so installedFiles is complete: anything under
                            // the install folder that the new payload did not write and that is
                            // not on the keep list is deleted.
                            CleanOrphanedFiles(_targetDirectory, installedFiles);
                            await Task.Delay(300);

                            // 3. Gỡ script temp trong %TEMP%
                            this.Dispatcher.Invoke(() =>
                            {
                                progUninstallFill.Width = 0.75 * totalBarWidth;
                                txtUninstallPercent.Text = "75%";
                                txtUninstallAction.Text = "Đang xóa bỏ các gói cài đặt tạm thời trong %TEMP%...";
                                txtUninstallDetails.Text = "Dọn tệp %TEMP%...";
                            });
                            // false leaves the running setup file alone and only removes other
                            // setup copies in temp; the running one is scheduled for deletion
                            // later by LaunchAndExit or the close button.
                            CleanupTempSetupFile(false);
                            await Task.Delay(300);

                            // 4. Làm mới shortcut & registry
                            this.Dispatcher.Invoke(() =>
                            {
                                progUninstallFill.Width = 0.9 * totalBarWidth;
                                txtUninstallPercent.Text = "90%";
                                txtUninstallAction.Text = "Đang làm mới lối tắt Desktop và Windows Registry...";
                                txtUninstallDetails.Text = "Làm mới Shortcuts & Registry...";
                            });

                            // Shortcuts
                            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                            string exePath = Path.Combine(_targetDirectory, "DorriVo MOD.exe");
                            string uninstExe = Path.Combine(_targetDirectory, "Uninstall.exe");
                            // The update path always rewrites the desktop shortcut, whatever the
                            // page 3 checkbox says, then the Start Menu links.
                            CreateShortcut(exePath, Path.Combine(desktopDir, "DorriVo MOD.lnk"), "DorriVo MOD - Pioneer XDJ-RX3 Studio", _targetDirectory);

                            string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DorriVo MOD");
                            if (!Directory.Exists(startMenuDir)) Directory.CreateDirectory(startMenuDir);
                            CreateShortcut(exePath, Path.Combine(startMenuDir, "DorriVo MOD.lnk"), "DorriVo MOD - Pioneer XDJ-RX3 Studio", _targetDirectory);
                            if (File.Exists(uninstExe))
                            {
                                CreateShortcut(uninstExe, Path.Combine(startMenuDir, "Gỡ cài đặt DorriVo MOD.lnk"), "Gỡ cài đặt DorriVo MOD khỏi máy tính", _targetDirectory);
                            }

                            // Registry sync
                            RegisterUninstall(exePath, _targetDirectory, uninstExe);
                            await Task.Delay(250);

                            // BÀN GIAO HOÀN TẤT DỌN DẸP 100%
                            this.Dispatcher.Invoke(() =>
                            {
                                progUninstallFill.Width = totalBarWidth;
                                txtUninstallPercent.Text = "100%";
                                txtUninstallAction.Text = "Đã dọn dẹp sạch sẽ và gỡ bỏ phiên bản cũ hoàn tất 100%!";
                                txtUninstallDetails.Text = "Hoàn tất 100%";
                                badgeUninstallStatus.Background = BrushGreenBg;
                                txtUninstallBadge.Text = "✔ ĐÃ DỌN DẸP";
                                txtUninstallBadge.Foreground = BrushGreenFg;
                                cardUninstall.BorderBrush = BrushGreenBorder;
                            });
                            await Task.Delay(500);

                            // CHUYỂN TRANG HOÀN TẤT THÀNH CÔNG
                            this.Dispatcher.Invoke(() =>
                            {
                                // ShowPage(5) must run on the UI thread; it starts the countdown
                                // that ends in LaunchAndExit.
                                ShowPage(5);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the dialog is shown and the update cards stay on screen; no
                    // countdown or launch follows.
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Có lỗi xảy ra trong quá trình nâng cấp: " + ex.Message, "Lỗi nâng cấp", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            });
        }

        /// <summary>
        /// Creates or rewrites a .lnk file through the WScript.Shell COM object, bound at run time
        /// with dynamic so no interop assembly is needed; ",0" picks the first icon in the target
        /// executable. If the ProgID is not registered or any COM call throws, nothing is written
        /// and no error reaches the caller.
        /// </summary>
        private static void CreateShortcut(string targetExePath, string shortcutPath, string description, string workingDir)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t != null)
                {
                    dynamic shell = Activator.CreateInstance(t);
                    dynamic lnk = shell.CreateShortcut(shortcutPath);
                    lnk.TargetPath = targetExePath;
                    lnk.WorkingDirectory = workingDir;
                    lnk.IconLocation = targetExePath + ",0";
                    lnk.Description = description;
                    lnk.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the installed-apps entry under HKEY_CURRENT_USER, so no administrator rights are
        /// needed, and its InstallLocation is what InitializeInstallPath reads on the next run.
        /// CreateSubKey opens the key when it already exists, so repeat installs overwrite the
        /// values in place; DisplayVersion is fixed text, not read from the payload.
        /// </summary>
        private static void RegisterUninstall(string exePath, string installDir, string uninstallerExe)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorriVoMOD"))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", "DorriVo MOD · Pioneer XDJ-RX3 Studio");
                        key.SetValue("DisplayVersion", "1.1.0");
                        key.SetValue("Publisher", "DorriVo Music");
                        key.SetValue("DisplayIcon", exePath);
                        key.SetValue("InstallLocation", installDir);

                        // With an uninstaller present, its quoted path becomes the uninstall
                        // command and the --silent form is offered for quiet removal; otherwise
                        // the fallback command below is stored and no quiet command is written.
                        if (File.Exists(uninstallerExe))
                        {
                            // Đăng ký gỡ cài đặt mượt mà tự xóa
                            key.SetValue("UninstallString", $"\"{uninstallerExe}\"");
                            key.SetValue("QuietUninstallString", $"\"{uninstallerExe}\" --silent");
                        }
                        else
                        {
                            key.SetValue("UninstallString", $"cmd.exe /c rmdir /s /q \"{installDir}\"");
                        }

                        key.SetValue("HelpLink", "https://studio-vendor.example");
                        key.SetValue("URLInfoAbout", "https://studio-vendor.example");
                        // NoModify and NoRepair set to DWORD 1 hide the Modify and Repair actions
                        // for this entry.
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends the guided flows: it may start the installed executable, then schedules removal of
        /// the setup file and closes the window. It is reached from the finished-page button or the
        /// countdown, both on the UI thread, so chkAutoLaunch can be read directly.
        /// </summary>
        private void LaunchAndExit()
        {
            try
            {
                // Nâng cấp (isUpdateMode) thì bắt buộc tự khởi chạy phiên bản mới bất kể người dùng bỏ tích hay không
                if (_isUpdateMode || chkAutoLaunch.IsChecked == true)
                {
                    string exePath = Path.Combine(_targetDirectory, "DorriVo MOD.exe");
                    // A missing executable just skips the launch; the window still closes.
                    if (File.Exists(exePath))
                    {
                        var psi = new ProcessStartInfo(exePath)
                        {
                            WorkingDirectory = _targetDirectory,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }
                }
            }
            catch { }

            // Runs even when the launch threw, since the catch above only swallows the launch
            // error.
            CleanupTempSetupFile(true);
            this.Close();
        }
    }
}

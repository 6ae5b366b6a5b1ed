/*
 * Decides at startup how the uninstaller runs. A first launch copies its own executable into the
 * temp folder, starts that copy with --temp-worker plus the resolved install folder, and exits, so
 * the running program no longer sits inside the folder that will be deleted. The worker copy waits
 * briefly, then either calls UninstallerEngine.ExecuteUninstall directly when --silent or /S is
 * present, or opens MainWindow. GetTargetInstallDir resolves the folder from the worker argument
 * first, then the per-user uninstall registry entry, then the default per-user Programs folder,
 * and last the executable's own folder if it holds the installed program; else it is empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;

namespace EvsaRix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Kiểm tra tham số dòng lệnh
            string[] args = e.Args;
            // Both switches match case-insensitively, so "/s" or "--SILENT" also count.
            bool isSilent = args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/S", StringComparison.OrdinalIgnoreCase));
            bool isWorker = args.Any(a => a.Equals("--temp-worker", StringComparison.OrdinalIgnoreCase));

            // Lấy đường dẫn cài đặt
            string targetInstallDir = GetTargetInstallDir(args);

            // If copying or starting the copy throws, the empty catch falls through and the
            // uninstall runs in this process instead.
            if (!isWorker)
            {
                // Khởi động tiến trình con trong thư mục tạm để xóa triệt để các tệp đang chạy (self-delete)
                try
                {
                    string? executablePath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(executablePath) && File.Exists(executablePath))
                    {
                        string tempDir = Path.GetTempPath();
                        // Eight hex characters from a new GUID give each run its own file name, so
                        // a copy left by an earlier run is not reused.
                        string tempExe = Path.Combine(tempDir, "DorriVoMOD_Uninstall_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                        File.Copy(executablePath, tempExe, true);

                        // The trailing backslash is trimmed because a backslash right before the
                        // closing quote would escape it under Windows argument parsing. For
                        // example, "C:\X\" would arrive as C:\X" plus whatever follows.
                        string workerArgs = $"--temp-worker \"{targetInstallDir.TrimEnd('\\')}\"";
                        if (isSilent)
                        {
                            workerArgs += " --silent";
                        }

                        Process.Start(new ProcessStartInfo(tempExe, workerArgs) {
                            UseShellExecute = true,
                            WorkingDirectory = tempDir
                        });

                        // Return as well, so this process neither runs the uninstall nor shows a
                        // window after requesting shutdown.
                        Shutdown(0);
                        return;
                    }
                }
                catch
                {
                }
            }

            if (isWorker)
            {
                // Gives the launching process half a second to finish exiting before its files are
                // deleted.
                System.Threading.Thread.Sleep(500);
            }

            if (isSilent)
            {
                // Silent mode passes true for cleanAppData, so personal settings and cache are
                // always removed, and it passes no progress callback. As the window's buttons do,
                // it then has a temp worker copy delete itself.
                UninstallerEngine.ExecuteUninstall(targetInstallDir, true, null);
                UninstallerEngine.ScheduleSelfDelete();
                Shutdown(0);
            }
            else
            {
                // Hiển thị cửa sổ gỡ cài đặt GUI
                var mainWindow = new MainWindow(targetInstallDir);
                mainWindow.Show();
            }
        }

        private static string GetTargetInstallDir(string[] args)
        {
            // 1. Kiểm tra tham số truyền từ worker
            for (int i = 0; i < args.Length; i++)
            {
                // The folder is expected as the very next argument. Surrounding quotes are
                // stripped, and an empty value falls through to the registry lookup.
                if (args[i].Equals("--temp-worker", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    string dir = args[i + 1].Trim('"');
                    if (!string.IsNullOrEmpty(dir))
                    {
                        return dir;
                    }
                }
            }

            // 2. Tra cứu trong Registry CurrentUser (nơi đăng ký bởi setup của DorriVo MOD CurrentUser)
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorriVoMOD"))
                {
                    if (key != null)
                    {
                        string? loc = key.GetValue("InstallLocation") as string;
                        // The registered location is used only if that folder still exists on
                        // disk.
                        if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc))
                        {
                            return loc;
                        }
                    }
                }
            }
            catch { }

            // 3. Lấy thư mục chứa file thực thi hiện tại
            string localAppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string defaultLocalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DorriVo MOD");
            // The executable's own folder is used only when this default folder is absent, and
            // only if it holds the installed program: an uninstaller started from elsewhere, such
            // as a downloads folder, gets no folder and so deletes none.
            if (Directory.Exists(defaultLocalPath))
            {
                return defaultLocalPath;
            }

            return File.Exists(Path.Combine(localAppDir, "DorriVo MOD.exe")) ? localAppDir : "";
        }
    }
}

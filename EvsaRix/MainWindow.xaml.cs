/*
 * Shows a confirmation page with the resolved install folder. On Uninstall, it runs
 * UninstallerEngine.ExecuteUninstall on a thread-pool thread and marshals each progress report
 * back to the UI thread to update the status text, percentage and bar, then shows the finished
 * page. _isUninstalling is true only while that task runs, and it makes the close button ask for
 * confirmation. The close, cancel and finish buttons each call ScheduleSelfDelete before closing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvsaRix
{
    public partial class MainWindow : Window
    {
        private readonly string _installDir;
        private bool _isUninstalling = false;

        public MainWindow(string installDir)
        {
            InitializeComponent();
            _installDir = installDir;
            // An empty path shows a placeholder message instead of a blank line.
            txtInstallDir.Text = !string.IsNullOrEmpty(_installDir) ? _installDir : "Không tìm thấy thư mục cài đặt gốc";
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing during the run asks first. Answering No leaves the window open.
            if (_isUninstalling)
            {
                var confirm = MessageBox.Show("Quá trình gỡ cài đặt đang diễn ra. Bạn có chắc muốn hủy bỏ?", "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }
            UninstallerEngine.ScheduleSelfDelete();
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            UninstallerEngine.ScheduleSelfDelete();
            Close();
        }

        private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox is read here on the UI thread, because the worker thread below cannot
            // touch controls.
            bool cleanAppData = chkCleanAppData.IsChecked == true;

            pageConfirm.Visibility = Visibility.Collapsed;
            pageProgress.Visibility = Visibility.Visible;
            btnCancel.Visibility = Visibility.Collapsed;
            btnUninstall.Visibility = Visibility.Collapsed;
            _isUninstalling = true;

            await Task.Run(() =>
            {
                UninstallerEngine.ExecuteUninstall(_installDir, cleanAppData, (statusText, percent) =>
                {
                    // Invoke blocks the worker until the UI has applied this update, so the steps
                    // and their displayed states stay in order.
                    Dispatcher.Invoke(() =>
                    {
                        txtStatus.Text = statusText;
                        txtPercent.Text = $"{percent}%";
                        // 576 matches the fixed width of the outer bar Border in the XAML. For
                        // example, 55% gives 0.55 × 576 = 316.8 pixels.
                        double barMaxWidth = 576.0;
                        progFill.Width = Math.Max(0, (percent / 100.0) * barMaxWidth);
                    });
                });
            });

            // After the await, execution is back on the UI thread, so the controls can be updated
            // directly.
            _isUninstalling = false;
            pageProgress.Visibility = Visibility.Collapsed;
            pageFinished.Visibility = Visibility.Visible;
            btnFinish.Visibility = Visibility.Visible;
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            UninstallerEngine.ScheduleSelfDelete();
            Close();
        }
    }
}

using Microsoft.Win32;
using Newtonsoft.Json;
using SelreRo.common;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Diagnostics;
namespace messageWindow
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Dll
        private const int INFINITE = -1;
        private const long HKEY_LOCAL_MACHINE = 2147483650L;
        private const long HKEY_CURRENT_USER = 2147483649;

        private const long REG_NOTIFY_CHANGE_NAME = (1L);

        /// <summary>
        /// 值改变
        /// </summary>
        private const long REG_NOTIFY_CHANGE_LAST_SET = (4L);

        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

        [DllImport("advapi32.dll")]
        private static extern IntPtr RegOpenKey(IntPtr key, string subKey, out IntPtr resultSubKey);

        /// <summary>
        /// Notice 
        /// </summary>
        /// <param name="watchSubTree">是否嵌套子项目</param>
        /// <param name="notifyFilter">监视类型</param>
        /// <param name="async">异步</param>
        [DllImport("advapi32.dll")]
        private static extern long RegNotifyChangeKeyValue(IntPtr key, bool watchSubTree, int notifyFilter, IntPtr regEvent, bool async);

        /// <summary>
        /// 等待
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern long WaitForSingleObject(IntPtr handle, int timeOut);

        /// <summary>
        /// 关闭
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr CloseHandle(IntPtr handle);
        #endregion

        const int WM_SETICON = 0x0080;
        const int ICON_SMALL = 0;
        const int ICON_BIG = 1;

        private System.Drawing.Icon _appIcon;
        public MainWindow()
        {
            InitializeComponent();

            // 初始化窗口任务栏图标（优先读 exe 自身图标）
            try
            {
                string exePath = null;
                // MainModule can throw, for example when access is denied, so the assembly
                // location is the fallback.
                try { exePath = Process.GetCurrentProcess().MainModule?.FileName; } catch { }
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                }

                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    // The icon is kept in a field because its Handle is sent again once the HWND
                    // exists. It is disposed when the window closes.
                    _appIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                    if (_appIcon != null)
                    {
                        this.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                            _appIcon.Handle,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
                    }
                }
            }
            catch { }

            // 释放 icon
            this.Closed += (s, args) =>
            {
                try { _appIcon?.Dispose(); } catch { }
                _appIcon = null;
            };

            // MonitorRegister_Notify never returns, so it runs on its own task instead of in the
            // constructor.
            Task.Factory.StartNew(() =>
            {
                MonitorRegister_Notify();
            });

            Task.Factory.StartNew(() =>
            {
                this.ClearLogs();
            });

        }

        /// <summary>
        /// 清除7天前的日志
        /// </summary>
        public void ClearLogs()
        {
            try
            {
                // Files whose last write is more than 7 days old are removed. At 12:00 on the
                // 10th, anything written before 12:00 on the 3rd goes. The first exception ends
                // the sweep, and the remaining files stay.
                foreach (var file in Directory.GetFiles(CommonResource.LogPath).Select(o => new
                {
                    LastWriteTime = Directory.GetLastWriteTime(o),
                    Url = o
                })
                .ToList()
                .Where(d => d.LastWriteTime < DateTime.Now.AddDays(-7)).ToList())
                {
                    File.Delete(file.Url);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 监听注册表是否需要进行变更
        /// CMD的监视
        /// </summary>
        public unsafe void MonitorRegister_Notify()
        {
            // One unnamed auto-reset event is shared by both registrations, so a change under
            // either key wakes the same wait.
            var evt = CreateEvent(IntPtr.Zero, false, false, null);
            // Creating the Command key first ensures it exists before RegOpenKey opens it below.
            var regis = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Command");

            IntPtr k, k2;
            while (true)
            {
                // unchecked wraps 2147483649 to the negative int with the same 32-bit pattern, and
                // IntPtr sign-extends it on 64-bit.
                RegOpenKey(new IntPtr(unchecked((int)HKEY_CURRENT_USER)), @"SOFTWARE\ObmeNo\RaywareCloud\Command", out k);
                RegOpenKey(new IntPtr(unchecked((int)HKEY_CURRENT_USER)), @"SOFTWARE\ObmeNo\MDTIntergrate\Called", out k2);

                // With async set, the call returns at once and signals evt on a change. The
                // registration fires only once, so both keys are registered again on every pass.
                // The filter covers value writes anywhere in the subtree, not key creation or
                // renaming.
                RegNotifyChangeKeyValue(k, true, ((int)REG_NOTIFY_CHANGE_LAST_SET), evt, true);
                RegNotifyChangeKeyValue(k2, true, ((int)REG_NOTIFY_CHANGE_LAST_SET), evt, true);

                // Blocks this worker thread until either key reports a value write. The event is
                // auto-reset, so releasing the wait returns it to non-signaled and the next pass
                // blocks again.
                WaitForSingleObject(evt, INFINITE);

                // This loop runs off the UI thread, so window members are touched through the
                // dispatcher. Setting Topmost on and then off brings the window to the front
                // without pinning it there.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Show();
                    this.WindowState = WindowState.Normal;
                    Topmost = true;
                    Topmost = false;
                }));
            }
        }


        #region OnClick
        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://support.obmeno.example/") { UseShellExecute = true });
            // Exits the whole process immediately after handing the link to the shell.
            Environment.Exit(0);
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            if (App.windowStatus == 5)
            {
                this.Hide();
            }
            else if (App.windowStatus == 3)
            {
                App.ShowWindow(4, this);
            }
            else
                Environment.Exit(0);
        }
        private void Btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }

        private void Btn_stop_Click(object sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }

        private void Btn_keep_Click(object sender, RoutedEventArgs e)
        {
            if (App.windowStatus == 4)
            {
                App.ShowWindow(3, this);
            }
        }
        private void Btn_resend_Click(object sender, RoutedEventArgs e)
        {
            App.RestartForTryAgain();
        }

        private void Btn_send_Click(object sender, RoutedEventArgs e)
        {
            App.StartSend();
        }

        private void chkBoxGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.checkBox.IsChecked.Value)
            {
                this.checkBox.IsChecked = false;
                App.SetOpenCloudDrive(false);

            }
            else
            {
                this.checkBox.IsChecked = true;
                App.SetOpenCloudDrive(true);
            }
        }

        /// <summary>
        /// The notice becomes visible when the pointer leaves an unchecked box and hides again on
        /// enter.
        /// </summary>
        private void checkbox_Mouse_Leave(object sender, MouseEventArgs e)
        {
            if (this.checkBox.IsChecked != null && !this.checkBox.IsChecked.Value)
                this.checkBoxNotice.Opacity = 1;
        }
        private void checkbox_Mouse_Enter(object sender, MouseEventArgs e)
        {
            if (this.checkBoxNotice.Opacity == 1)
                this.checkBoxNotice.Opacity = 0;
        }

        public void TitleBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Icon_Close_Click(object sender, RoutedEventArgs e)
        {
            if (App.windowStatus == 5)
            {
                this.Hide();
            }
            else if (App.windowStatus == 3 || App.windowStatus == 2)
            {
                App.ShowWindow(4, this);
            }
            else
                Environment.Exit(0);
        }
        #endregion

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                if (_appIcon == null) return;
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                var hIcon = _appIcon.Handle;
                // Sets both the small and big icons of the native window from the same handle.
                SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_SMALL, hIcon);
                SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_BIG, hIcon);
            }
            catch { }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The native handle first exists here, so WM_SETICON can only be sent from this point on.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            MainWindow_SourceInitialized(this, e);
        }
    }
}

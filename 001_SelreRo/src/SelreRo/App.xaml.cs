/*
 * Runs a single-instance WPF helper that turns its command-line file paths into an upload argument
 * string, then drives a separate SDK executable through blocking child-process calls while one
 * shared window shows each stage. OnStartup detects the source format, fills
 * CommonResource.parameter and CommonResource.source, shows the send prompt and starts a
 * named-pipe listener. StartSend checks the token and either uploads or begins authentication.
 * Lines sent later by the SDK over the pipe are posted to the UI thread and continue the flow in
 * ResponseToDesktopSDK. Every stage goes through ShowWindow, while a named mutex and current-user
 * registry values carry the single-instance lock, the bring-to-front signal and the cloud-drive
 * preference.
 */
using System;
using System.Windows;
using SelreRo.common;
using System.IO.Pipes; 
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;



namespace messageWindow
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public static int windowStatus = 99;  // 1 send prompt, 2 initializing, 3 device code, 4 confirm stop, 5 uploading, 6 upload done, 7 failure, 8 target files missing
        /// <summary>
        /// Joined command-line arguments; the separator is a space or a pipe depending on the
        /// detected source, and it decides how the parse methods split the text back into paths.
        /// </summary>
        public static string argsString = "";
        /// <summary>
        /// Text after the DEVICECODE: prefix of the latest pipe message, copied into the window by
        /// status 3.
        /// </summary>
        public static string deviceCode = "";
        /// <summary>
        /// Copy of the startup arguments so RestartForTryAgain can relaunch with the same list;
        /// when it is null the current process command line is used instead.
        /// </summary>
        private static string[] _startupArgs = null;
        /// <summary>
        /// Single window shared by every ShowWindow call; as a static field initializer it is
        /// created before the App instance exists, so it is ready when OnStartup runs.
        /// </summary>
        private static MainWindow mw = new MainWindow();
        /// <summary>
        /// Win32 handle close; SetLastError lets a caller read the failure code through
        /// Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// Named mutex created with initial ownership in IsNewInstance and kept for the process
        /// lifetime to mark the running instance; ReleaseAllMutexes disposes it and sets it back to
        /// null.
        /// </summary>
        public static Mutex mutex = null;
        /// <summary>
        /// Last status code given to ShowWindow, updated together with windowStatus.
        /// </summary>
        public static int messageType = 0;
        
        /// <summary>
        /// The mutex check comes before any parsing, so a second launch never overwrites the
        /// registry source value or the shared upload parameter of the running instance.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var args = e.Args;
            // Cloned so the relaunch list stays independent of the event's array.
            _startupArgs = args != null ? (string[])args.Clone() : null;
            // With no arguments there is nothing to upload, so the process ends before taking the
            // mutex or showing any window.
            if (args.Length == 0)
            {
                Environment.Exit(0);
            }

             
            // 实例已经运行  主进程关闭自身　　
            const string namedPipeForSDK = "MeditObmeNoIntergration56e097cf-e87d-d308-8dae-c50b314ae413";
            // A second launch only flips the bring-to-front registry value and exits, so only the
            // first process owns the pipe server and the window.
            if (!IsNewInstance())
            {
                NotifyPreviousProcessTop();
                Environment.Exit(0);
            }
            // The space join is used here only to look for the source marker; the other branch
            // rejoins with pipes so that a path containing spaces stays one entry for
            // SetCommonParameters.
            argsString = string.Join(" ", args);
            if (argsString.Contains("source:medit"))
            {
                argsString = string.Join(" ", args);
                CommonResource.source = "medit";
            }
            else
            {
                argsString = string.Join("|", args);
                CommonResource.source = "exocad";
            }
            // Written before parsing, so the registry records the source even when no usable file
            // is found.
            RecordTheSource();
            bool flag = false;
            if (CommonResource.source.Equals("medit"))
            {
                flag = SetParametersForMedit(argsString);
            }
            else
            {
                flag = SetCommonParameters(argsString);
            }
            // No usable file was found, so status 8 is shown and the pipe server is never started
            // for this run.
            if (flag == false)
            {
                ShowWindow(8, GetMw());
                return;
            }
            ShowWindow(1, GetMw());
            // Started after the prompt appears, so the device-code and login lines the SDK sends
            // during authentication have a listener.
            StartNamedPipeServer(namedPipeForSDK);
        }


        /// <summary>
        /// Shows status 2, then runs each blocking SDK call on the thread pool;
        /// ConfigureAwait(true) resumes on the UI thread, which ShowWindow needs. A valid token
        /// leads straight to upload, giving 5 and then 6 or 7; otherwise authentication runs, and
        /// on success the window stays at 2 because the next step arrives through the pipe.
        /// </summary>
        public static async void StartSend()
        {
            try
            {
                ShowWindow(2, GetMw());
                var isTokenValid = await Task.Run(() => IsTokenValid()).ConfigureAwait(continueOnCapturedContext: true);
                if (isTokenValid)
                {
                    ShowWindow(5, GetMw());
                    var isSendTreatment = await Task.Run(() => SendTreatment()).ConfigureAwait(continueOnCapturedContext: true);
                    if (isSendTreatment)
                    {
                        ShowWindow(6, GetMw());
                    }
                    else
                    {
                        ShowWindow(7, GetMw());
                    }
                }
                else
                {
                    // Authentication success shows nothing new here; only a false result moves the
                    // window to status 7.
                    ShowWindow(2, GetMw());
                    var isAuthenticate = await Task.Run(() => StartAuthenticate()).ConfigureAwait(continueOnCapturedContext: true);
                    if (!isAuthenticate)
                    {
                        ShowWindow(7, GetMw());
                    }
                }
            }
            catch(Exception ex)
            {
                // Inner exception text is appended on a new line so the message box shows both
                // causes.
                string error = ex.Message;
                if (ex.InnerException != null)
                {
                    error += Environment.NewLine + ex.InnerException.Message;
                }
                MessageBox.Show(error, "Upload fail", MessageBoxButton.OK, MessageBoxImage.Error);
                ShowWindow(7, GetMw());
            }
        }
        // Relaunch the app with the original arguments, then exit this process.
        public static void RestartForTryAgain()
        {
            try
            {
                // 关键：先释放本进程的互斥体，否则新进程的 IsNewInstance() 会失败而直接关掉，
                // 于是用户点 Try Again / Resend 时什么都不会发生。
                ReleaseAllMutexes();

                // Relaunches the same assembly file; when _startupArgs is null the current command
                // line minus its first entry (the executable) is used.
                string exePath = Assembly.GetExecutingAssembly().Location;
                // Each argument is re-quoted so entries containing spaces or quotes reach the new
                // process as the same separate arguments.
                string args = BuildArgumentsLine(_startupArgs ?? Environment.GetCommandLineArgs().Skip(1).ToArray());
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    UseShellExecute = true
                });
            }
            catch
            {
                // ignore, just exit
            }
            finally
            {
                try
                {
                    // Shutdown lets WPF close the window normally; Environment.Exit then ends the
                    // process whether or not the launch succeeded.
                    Current?.Shutdown();
                }
                catch
                {
                    // ignore
                }
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Releases and disposes the single mutex, each step guarded on its own, and sets the field
        /// to null so IsNewInstance would create a fresh object. Once this process holds no handle
        /// to the name, the relaunched process can see createdNew as true.
        /// </summary>
        private static void ReleaseAllMutexes()
        {
            try
            {
                if (mutex != null)
                {
                    try { mutex.ReleaseMutex(); } catch { /* 不是本线程持有则忽略 */ }
                    try { mutex.Dispose(); } catch { }
                    mutex = null;
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Joins each quoted argument with a single space; null or empty input gives an empty
        /// string. Example: ["a b", "c"] becomes "a b" in quotes, then a space, then c.
        /// </summary>
        private static string BuildArgumentsLine(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }
            return string.Join(" ", args.Select(QuoteCommandLineArg));
        }

        /// <summary>
        /// Arguments with no space and no double quote pass unchanged; others are wrapped in double
        /// quotes with each inner quote turned into backslash-quote. Example: say "hi" becomes "say
        /// \"hi\"" with outer quotes; null becomes an empty string.
        /// </summary>
        private static string QuoteCommandLineArg(string arg)
        {
            if (arg == null)
            {
                return string.Empty;
            }
            if (!arg.Contains(" ") && !arg.Contains("\""))
            {
                return arg;
            }
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Toggles the Bring2Front value under the current user's command key, deleting it when
        /// present and writing "1" when absent, so each blocked launch changes its state. Any
        /// registry error is ignored.
        /// </summary>
        private void NotifyPreviousProcessTop()
        {
            try
            {
                RegistryKey myKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Command", true);
                if (myKey.GetValue("Bring2Front") != null)
                {
                    myKey.DeleteValue("Bring2Front");
                }
                else
                {
                    myKey.SetValue("Bring2Front", "1");
                }
                myKey.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the key when it is missing and returns false only when the DontOpenCLD value
        /// exists; the value's content is not read.
        /// </summary>
        public static bool GetOpenCloudDrive()
        {
            RegistryKey myKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Command", true);
            if (myKey.GetValue("DontOpenCLD") != null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// true deletes the flag value when present, so GetOpenCloudDrive returns true; false
        /// writes the flag value with content "1".
        /// </summary>
        public static void SetOpenCloudDrive(bool bOpenCLD)
        {
            RegistryKey myKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Command", true);
            if (bOpenCLD == true)
            {
                if (myKey.GetValue("DontOpenCLD") != null)
                {
                    myKey.DeleteValue("DontOpenCLD");
                }
            }
            else
            {
                myKey.SetValue("DontOpencld", "1");
            }
        }
        /// <summary>
        /// Overwrites the Source value on every accepted launch with the detected source; registry
        /// failures are ignored.
        /// </summary>
        private void RecordTheSource()
        {
            try
            {
                RegistryKey myKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Source", true);
                myKey.SetValue("Source", CommonResource.source);
                myKey.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// When the field is already set, the constructor is skipped and createdNew stays false, so
        /// a repeat call in the same process reports an existing instance.
        /// </summary>
        private bool IsNewInstance()
        {
            bool createdNew = false;
            // 如果系统中不存在这个互斥体，系统会新建这个互斥体，并赋值给mutex，且传出的 createdNew 中的 值是：true
            // 如果系统中已存在这个互斥体，那么 createdNew 中的 值是 false表示这是一个已运行的实例
            if(mutex==null)
            mutex = new Mutex(true, "SelreRoMutex", out createdNew);
            return createdNew;
        }
        /// <summary>
        /// Handles one pipe line on the UI thread. A DEVICECODE: line stores the code, shows status
        /// 3 and runs the getusertoken call, moving to 7 only on failure; the exact line
        /// isUserLoggedIn:0 uploads, showing 5 and then 6 or 7; any other line shows 7.
        /// </summary>
        private static async Task ResponseToDesktopSDK(string message)
        {
            if (message.StartsWith("DEVICECODE:"))
            {
                // Replace removes every occurrence of the prefix; e.g. DEVICECODE:AB-12 gives
                // AB-12.
                deviceCode = message.Replace("DEVICECODE:", "");
                ShowWindow(3, GetMw());
                var isGetUserToken= await Task.Run(() => GetUserToken()).ConfigureAwait(continueOnCapturedContext: true);
                if (!isGetUserToken)
                {
                    ShowWindow(7, GetMw());
                }
            }
            else if (message.Equals("isUserLoggedIn:0"))
            {
                ShowWindow(5, GetMw());
                var isSendTreatment = await Task.Run(() => SendTreatment()).ConfigureAwait(continueOnCapturedContext: true);
                if (isSendTreatment)
                {
                    ShowWindow(6, GetMw());
                }
                else
                {
                    ShowWindow(7, GetMw());
                }
            }
            else
            {
                ShowWindow(7, GetMw());
            }
        }

        /// <summary>
        /// A pool thread loops forever: each pass creates a message-mode pipe allowing one
        /// instance, blocks for one client, reads lines until the client disconnects or ends the
        /// stream, then disposes the pipe and waits for the next client.
        /// </summary>
        private static void StartNamedPipeServer(string namedPipeForSDK)
        {
            // 创建一个线程池中的线程用于监听传入的连接
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (true)
                {
                    // A new server stream is created on every pass, because the using block
                    // disposes the previous one after its client leaves.
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(
                        namedPipeForSDK, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous))
                    {
                        pipeServer.WaitForConnection();
                        using (StreamReader sr = new StreamReader(pipeServer))
                        {
                            while (pipeServer.IsConnected)
                            {
                                // ReadLine returns null at end of stream, which ends this
                                // connection and returns to waiting.
                                string msg = sr.ReadLine();
                                if (msg == null)
                                {
                                    break;
                                }
                                if (string.IsNullOrWhiteSpace(msg))
                                {
                                    continue;
                                }
                                // BeginInvoke queues the handler without waiting, so reading
                                // continues while the UI thread works through earlier lines in
                                // order.
                                Application.Current.Dispatcher?.BeginInvoke((Action)delegate ()
                         {
                             // 根据需要更新发送端UI
                             ResponseToDesktopSDK(msg);
                         });
                            }

                        }
                    }
                }
            });
        }

        public static MainWindow GetMw()
        {
            return mw;
        }
        /// <summary>
        /// Hides every listed control, clears the texts, records the status, then shows the
        /// controls and text for that code. Codes outside 1 to 8 leave the window cleared without
        /// calling Show. Each branch is a separate if, but only one can match a given code.
        /// </summary>
        public static void ShowWindow(int type, MainWindow mw)
        {
            messageType = type;
            // Setting Topmost true then false lifts the window above others once without keeping
            // it pinned; statuses 3, 4, 6, 7 and 8 pin it again.
            mw.Topmost = true;
            mw.Topmost = false;
            mw.Title = "ObmeNo";
            mw.titleInfor.Text = "";
            mw.messageInfor.Text = "";
            mw.uploadingIcon.Visibility = Visibility.Hidden;
            mw.uploadedIcon.Visibility = Visibility.Hidden;
            mw.uploadedFailIcon.Visibility = Visibility.Hidden;
            mw.hyperlink_support.Visibility = Visibility.Hidden;
            mw.sp_message_deviceCode.Visibility = Visibility.Hidden;
            mw.blank.Visibility = Visibility.Hidden;
            mw.sp_checkbox.Visibility = Visibility.Hidden;
            mw.btn_resend.Visibility = Visibility.Hidden;
            mw.btn_keep.Visibility = Visibility.Hidden;
            mw.btn_stop.Visibility = Visibility.Hidden;
            mw.btn_send.Visibility = Visibility.Hidden;
            mw.btn_cancle.Visibility = Visibility.Hidden;
            mw.btn_close.Visibility = Visibility.Hidden;
            windowStatus = type;

            if (type == 1)
            {
                mw.btn_send.Visibility = Visibility.Visible;
                mw.btn_cancle.Visibility = Visibility.Visible;
                mw.sp_checkbox.Visibility = Visibility.Visible;
                mw.Title = "Send this case to ObmeNo Cloud?";
                mw.titleInfor.Text = "Send this case to ObmeNo Cloud?";
                mw.messageInfor.Text = "Once sent, your case files will be accessible \nin ObmeNo Cloud Drive.";
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // The checkbox mirrors the registry preference; the notice becomes visible only
                // when the preference is off and the mouse is not over the checkbox.
                mw.checkBoxNotice.Opacity = 0;
                if (GetOpenCloudDrive())
                {
                    mw.checkBox.IsChecked = true;
                }
                else
                {
                    mw.checkBox.IsChecked = false;
                    if (mw.checkBox.IsMouseOver == true)
                    {
                    }
                    else
                    {
                        mw.checkBoxNotice.Opacity = 1;
                    }
                }
                mw.Show();
            }
            if (type == 3)
            {

                mw.sp_message_deviceCode.Visibility = Visibility.Visible;
                mw.titleInfor.Text = "Device confirmation code";
                mw.Title = "Device confirmation code";
                mw.messageInfor.Text = "Confirm that the code below matches\nwhat you see in your browser.";
                mw.deviceCode.Text = deviceCode;
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                mw.Show();
                // Set after Show so the confirmation code stays above other windows while the user
                // compares it.
                mw.Topmost = true;
            }
            if (type == 2)
            {

                mw.uploadingIcon.Visibility = Visibility.Visible;
                mw.blank.Visibility = Visibility.Visible;
                mw.titleInfor.Text = "Initializing";
                mw.Title = "Initializing";
                mw.messageInfor.Text = "Establishing the connection to ObmeNo.\nDon't close this window.";
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                mw.Show();
            }
            if (type == 5)
            {

                mw.btn_close.Visibility = Visibility.Visible;
                mw.uploadingIcon.Visibility = Visibility.Visible;
                mw.blank.Visibility = Visibility.Visible;
                mw.titleInfor.Text = "Uploading";
                mw.Title = "Uploading";
                mw.messageInfor.Text = "Your files are now being transferred to ObmeNo.";
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                mw.Show();
            }
            // Shown from the window itself; keep and stop buttons let the user cancel or continue
            // the connection.
            if (type == 4)
            {
                mw.btn_keep.Visibility = Visibility.Visible;
                mw.btn_stop.Visibility = Visibility.Visible;
                mw.uploadedFailIcon.Visibility = Visibility.Visible;
                mw.titleInfor.Text = "Stop connecting to ObmeNo";
                mw.Title = "Stop connecting to ObmeNo";
                mw.messageInfor.Text = "If you close this window, you will need to restart the connection\n process to send the files to ObmeNo.";
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                mw.Topmost = true;
                mw.Show();
            }
            if (type == 6)
            {

                mw.btn_close.Visibility = Visibility.Visible;
                mw.blank.Visibility = Visibility.Visible;
                mw.uploadedIcon.Visibility = Visibility.Visible;
                mw.titleInfor.Text = "Uploaded";
                mw.Title = "Uploaded";
                mw.messageInfor.Text = "Your files were transferred to your Cloud Drive storage.";
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                mw.Topmost = true;
                mw.Show();
            }
            if (type == 7)
            {
                // Unlike status 8, a resend button is offered, alongside cancel and the support
                // link.
                mw.btn_resend.Visibility = Visibility.Visible;
                mw.btn_cancle.Visibility = Visibility.Visible;
                mw.hyperlink_support.Visibility = Visibility.Visible;
                mw.uploadedFailIcon.Visibility = Visibility.Visible;
                mw.titleInfor.Text = "Upload fail";
                mw.Title = "Upload fail";
                mw.messageInfor.Text = "Something went wrong while transferring files to your \nCloud Drive storage. Please try again, and if the issue persists,";
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                mw.Topmost = true;
                mw.Show();
            }
            if (type == 8)
            {
                // Startup parsing failed, so only cancel and the support link are offered; there
                // is no resend button.
                mw.btn_cancle.Visibility = Visibility.Visible;
                mw.hyperlink_support.Visibility = Visibility.Visible;
                mw.uploadedFailIcon.Visibility = Visibility.Visible;
                mw.titleInfor.Text = "Upload fail";
                mw.Title = "Upload fail";
                mw.messageInfor.Text = "Target files not exist or abnormal,";
                mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                mw.Topmost = true;
                mw.Show();
            }
     
        }

        /// <summary>
        /// Runs the SDK first with the initial key and then with authenticate, stopping at the
        /// first non-zero exit code; any exception also gives false.
        /// </summary>
        private static bool StartAuthenticate()
        {
            try
            {
                var initialStatus = InitSDK();
                if (initialStatus == false)
                {
                    return false;
                }
                var isAuthenticateToken = AuthenticateToken();
                if (isAuthenticateToken == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the Environment field from the JSON settings file and picks the key constant for
        /// that environment and the current source. An unmatched environment or source leaves the
        /// result empty. A missing field makes environmentType null, so Equals throws, and
        /// InitSDK's catch turns that into false.
        /// </summary>
        private static string GetInitialKey()
        {
            
            string environmentType = JObject.Parse(File.ReadAllText(CommonResource.appSetting))["Environment"]?.ToString();
            string initialKey = "";
            if (environmentType.Equals("Production"))//生产
            {
                if (CommonResource.source.Equals("medit"))
                {
                    initialKey = CommonResource.INITIAL_KEY_PRODUCTION_MEDIT;
                }
                if (CommonResource.source.Equals("exocad"))
                {
                    initialKey = CommonResource.INITIAL_KEY_PRODUCTION_EXOCAD;
                }
                if (CommonResource.source.Equals("shing3d"))
                {
                    initialKey = CommonResource.INITIAL_KEY_PRODUCTION_SHING3D;
                }
            }
            if (environmentType.Equals("Staging"))//临时
            {
                if (CommonResource.source.Equals("medit"))
                {
                    initialKey = CommonResource.INITIAL_KEY_STAGING_MEDIT;
                }
                if (CommonResource.source.Equals("exocad"))
                {
                    initialKey = CommonResource.INITIAL_KEY_STAGING_EXOCAD;
                }
                if (CommonResource.source.Equals("shing3d"))
                {
                    initialKey = CommonResource.INITIAL_KEY_STAGING_SHING3D;
                }
            }
            if (environmentType.Equals("Development"))//开发
            {
                if (CommonResource.source.Equals("medit"))
                {
                    initialKey = CommonResource.INITIAL_KEY_DEV_MEDIT;
                }
                if (CommonResource.source.Equals("exocad"))
                {
                    initialKey = CommonResource.INITIAL_KEY_DEV_EXOCAD;
                }
                if (CommonResource.source.Equals("shing3d"))
                {
                    initialKey = CommonResource.INITIAL_KEY_DEV_SHING3D;
                }
            }
            return initialKey;
        }

        /// <summary>
        /// Runs the SDK executable from this assembly's folder, hidden, with the upload argument
        /// string built at startup, and blocks until it exits. Exit code 0 means success; any other
        /// code or an exception gives false, so callers run it through Task.Run.
        /// </summary>
        public static bool SendTreatment()
        {
            try
            {
                string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string appPath = Path.Combine(applicationDirectory, CommonResource.desktopSDKAPP);
                using (Process testProcess = new Process())
                {
                    testProcess.StartInfo = new ProcessStartInfo
                    {
                        FileName = appPath,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        Arguments = CommonResource.parameter

                    };
                    testProcess.Start();
                    testProcess.WaitForExit();
                    int exitCode = testProcess.ExitCode;
                    testProcess.Close();
                    if (exitCode != 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex) {
                return false;
            }

        }

        /// <summary>
        /// Same hidden launch with the getusertoken argument. It runs while the device code is on
        /// screen, and only exit code 0 counts as success.
        /// </summary>
        private static bool GetUserToken()
        {
            try
            {
                string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string appPath = Path.Combine(applicationDirectory, CommonResource.desktopSDKAPP);
                String arguments = "getusertoken";
                using (Process testProcess = new Process())
                {
                    testProcess.StartInfo = new ProcessStartInfo
                    {
                        FileName = appPath,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        Arguments = arguments

                    };
                    testProcess.Start();
                    testProcess.WaitForExit();
                    if (testProcess.ExitCode != 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }

        }

        /// <summary>
        /// Passes the initial key as the whole argument string; an empty key still launches the
        /// SDK, just with no arguments.
        /// </summary>
        private static bool InitSDK()
        {
            try
            {
                string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string appPath = Path.Combine(applicationDirectory, CommonResource.desktopSDKAPP);
                string initialKey = GetInitialKey();
                using (Process testProcess = new Process())
                {
                    testProcess.StartInfo.FileName = appPath;
                    testProcess.StartInfo.UseShellExecute = false;
                    testProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    testProcess.StartInfo.CreateNoWindow = true;
                    testProcess.StartInfo.Arguments = initialKey;
                    testProcess.Start();
                    testProcess.WaitForExit();
                    if (testProcess.ExitCode != 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Hidden launch with the authenticate argument; a non-zero exit or a failure to start
        /// gives false.
        /// </summary>
        private static bool AuthenticateToken()
        {
            try
            {
                string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string appPath = Path.Combine(applicationDirectory, CommonResource.desktopSDKAPP);
                String arguments = "authenticate";
                using (Process testProcess = new Process())
                {
                    testProcess.StartInfo.FileName = appPath;
                    testProcess.StartInfo.UseShellExecute = false;
                    testProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    testProcess.StartInfo.CreateNoWindow = true;
                    testProcess.StartInfo.Arguments = arguments;
                    testProcess.Start();
                    testProcess.WaitForExit();
                    if (testProcess.ExitCode != 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }

        }

        /// <summary>
        /// Exit code 0 is taken as a valid token. Any other code, or a failed launch, returns false
        /// and sends StartSend into authentication.
        /// </summary>
        private static bool IsTokenValid()
        {
            try
            {
                string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string appPath = Path.Combine(applicationDirectory, CommonResource.desktopSDKAPP);
                String arguments = "istokenvalid";
                using (Process testProcess = new Process())
                {
                    testProcess.StartInfo.FileName = appPath;
                    testProcess.StartInfo.UseShellExecute = false;
                    testProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    testProcess.StartInfo.CreateNoWindow = true;
                    testProcess.StartInfo.Arguments = arguments;
                    testProcess.Start();
                    testProcess.WaitForExit();
                    if (testProcess.ExitCode != 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Splits the pipe-joined arguments and keeps each existing file with a supported extension
        /// once, comparing paths case-insensitively. Print-request files are added themselves and
        /// also expanded into the files they list. Example: a|b.stl|c.printrequest, where c lists
        /// d.ply and a does not exist, yields the quoted b.stl, c.printrequest and d.ply.
        /// </summary>
        private static bool SetCommonParameters(string argsString)
        {
            string fileParameter = "";
            var seenFilePaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] files = argsString.Split('|');
            for (int i = 0; i < files.Count(); i++)
            {
                string file = files[i];
                // A path that already appears as text inside the built string is skipped before
                // any extension check.
                if (File.Exists(file) && !fileParameter.Contains(file))
                {
                    var extension = Path.GetExtension(file).ToLower();
                    if (IsSupportedUploadFileExtension(extension) && seenFilePaths.Add(file))
                    {
                        fileParameter += " \"" + file + "\" ";
                    }
                    // Listed files go through the same set, so a file that is both passed directly
                    // and listed in a print request is added only once.
                    if (extension.Equals(".printrequest"))
                    {
                        foreach (var filePath in ExtractFilesFromPrintRequest(file))
                        {
                            if (seenFilePaths.Add(filePath))
                            {
                                fileParameter += " \"" + filePath + "\" ";
                            }
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(fileParameter))
            {
                MessageBox.Show("Parameter Error: Target file not exist!");
                return false;
            }
            // The double space after uploadfiles comes from the literal, and each path carries its
            // own quotes so paths with spaces arrive as single arguments.
            CommonResource.parameter = "uploadfiles  -f " + fileParameter;
            return true;
        }

        /// <summary>
        /// Expects the lower-cased extension with its leading dot, as produced by Path.GetExtension
        /// followed by ToLower.
        /// </summary>
        private static bool IsSupportedUploadFileExtension(string extension)
        {
            return extension.Equals(".stl") || extension.Equals(".obj") || extension.Equals(".ply")
                || extension.Equals(".jpg") || extension.Equals(".png") || extension.Equals(".pdf")
                || extension.Equals(".spr") || extension.Equals(".mp4") || extension.Equals(".printrequest");
        }

        /// <summary>
        /// Reads the file as text and matches every Path element with a case-insensitive regex that
        /// tolerates whitespace and spans lines. Each value is trimmed and its slashes turned into
        /// backslashes, then kept only if the file exists and has a supported extension other than
        /// print-request, so nested print requests are not followed. Any error returns what was
        /// collected before it.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ExtractFilesFromPrintRequest(string printRequestPath)
        {
            var result = new System.Collections.Generic.List<string>();
            try
            {
                var text = File.ReadAllText(printRequestPath);
                var pathMatches = System.Text.RegularExpressions.Regex.Matches(
                    text,
                    @"<\s*Path\s*>\s*(.*?)\s*<\s*/\s*Path\s*>",
                    System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                foreach (System.Text.RegularExpressions.Match match in pathMatches)
                {
                    // Example: "<Path> C:/cases/x.stl </Path>" gives C:\cases\x.stl.
                    var filePath = match.Groups[1].Value.Trim().Replace('/', '\\');
                    if (!File.Exists(filePath))
                    {
                        continue;
                    }
                    var extension = Path.GetExtension(filePath).ToLower();
                    if (IsSupportedUploadFileExtension(extension) && !extension.Equals(".printrequest"))
                    {
                        result.Add(filePath);
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Splits the space-joined arguments on commas. Each piece containing files: is split on
        /// question marks, and every segment, taken as is, is kept if it names an existing file
        /// with one of the listed extensions. Example: files:?C:\a.stl?C:\b.txt keeps only C:\a.stl
        /// when it exists. Repeats are appended again, and an empty result returns false without a
        /// message box.
        /// </summary>
        private static bool SetParametersForMedit(string argsString)
        {
            string fileParameter = "";

            string[] args = argsString.Split(',');
            for (int i = 0; i < args.Count(); i++)
            {
                string argsc = args[i];
                if (argsc.Contains("files:"))
                {
                    var paths = argsc.Split('?');
                    for (int j = 0; j < paths.Length; j++)
                    {
                        var file = paths[j];
                        // Print-request files are not in this list, so they are neither uploaded
                        // nor expanded for this source.
                        string[] formats = { ".stl", ".obj", ".ply", ".jpg", ".png", ".pdf", ".spr", ".mp4" };
                        string extension = Path.GetExtension(file).ToLower();
                        if (File.Exists(file) && formats.Any(e => e == extension))
                        {
                            fileParameter += " \"" + file + "\" ";
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(fileParameter))
            {
                return false;
            }
            CommonResource.parameter = "uploadfiles  -f " + fileParameter;
            CommonResource.source = "medit";
            return true;
        }


    }
}

using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeNo.Tests
{
    /// <summary>
    /// Runs PelveDex.exe under Mono from SelreRo's build output, as SelreRo runs it.
    /// </summary>
    internal static class PelveDexRunner
    {
        /// <summary>
        /// This must be the same name that PelveDex connects to.
        /// </summary>
        private const string PipeName = "MeditObmeNoIntergration56e097cf-e87d-d308-8dae-c50b314ae413";

        // The test assembly runs from tests/bin/<Configuration>/net48.
        internal static readonly DirectoryInfo OutputFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
        /// <summary>
        /// For example, /repo/tests/bin/Debug/net48 gives Configuration "Debug" and Root "/repo",
        /// four levels up.
        /// </summary>
        internal static readonly string Configuration = OutputFolder.Parent.Name;
        internal static readonly string Root = OutputFolder.Parent.Parent.Parent.Parent.FullName;
        /// <summary>
        /// Must match the SDK's store folder, so deleting it drops both the key and the store
        /// files.
        /// </summary>
        internal static readonly string StoreFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObmeNo", "CaldeNor");

        internal static int Run(string arguments)
        {
            var exe = Path.Combine(Root, "001_SelreRo", "src", "SelreRo", "bin", Configuration, "net48", "PelveDex.exe");
            // Arguments go through as written, so callers quote their own paths.
            using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false });
            // After 120 s the process is killed and the test fails instead of hanging.
            if (!process.WaitForExit(120 * 1000))
            {
                process.Kill();
                throw new TimeoutException("PelveDex " + arguments);
            }

            return process.ExitCode;
        }

        /// <summary>
        /// Runs a verb while listening on SelreRo's pipe, as SelreRo does: its exit code and the line that came on the pipe.
        /// </summary>
        internal static (int ExitCode, string Message) RunListening(string arguments)
        {
            // The server exists before the process starts, so PelveDex finds the pipe at once. If
            // no line arrives within 5 s of exit, Message is null.
            using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
            var message = Task.Run(() =>
            {
                server.WaitForConnection();
                return new StreamReader(server).ReadLine();
            });
            var exitCode = Run(arguments);
            return (exitCode, message.Wait(5000) ? message.Result : null);
        }

        internal static void FreshStore()
        {
            if (Directory.Exists(StoreFolder))
            {
                Directory.Delete(StoreFolder, true);
            }
        }

        internal static void Initialize()
        {
            FreshStore();
            Assert.Equal(0, Run("initialize -k key -c client -s secret"));
        }

        /// <summary>
        /// initialize, authenticate (which fails at the browser under Mono), then getusertoken.
        /// </summary>
        internal static void Login()
        {
            Initialize();
            Run("authenticate");
            // getusertoken exits 0 and sends "isUserLoggedIn:0" on the pipe.
            Assert.Equal((0, "isUserLoggedIn:0"), RunListening("getusertoken"));
        }

        internal static string NewFile(string extension)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            // The content includes the unique path, so each file's bytes differ and an upload can
            // be matched by content.
            File.WriteAllText(path, "solid " + path);
            return path;
        }
    }

    /// <summary>
    /// Starts the built ObmeNo cloud stand-in with a Store folder of its own, and stops it afterwards.
    /// </summary>
    public sealed class ObmeNoCloudFixture : IDisposable
    {
        private readonly Process _cloud;

        public string Store { get; } = Path.Combine(Path.GetTempPath(), "ObmeNoCloud-" + Guid.NewGuid().ToString("N"));

        public ObmeNoCloudFixture()
        {
            // The uploading verbs open the Cloud Drive in a browser unless this value is set; Mono can't open one.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Command").SetValue("DontOpenCLD", "1");

            var dll = Path.Combine(PelveDexRunner.Root, "stubs", "ObmeNoCloud", "bin", PelveDexRunner.Configuration, "net10.0", "ObmeNoCloud.dll");
            _cloud = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --Store \"{Store}\"") { UseShellExecute = false });
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient("localhost", 5080);
                    return;
                }
                catch (SocketException) when (attempt < 100 && !_cloud.HasExited)
                {
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// The text of the upload request that the stand-in kept for a file of that name.
        /// </summary>
        public string UploadRequestOf(string path)
        {
            // Single throws on zero or several matches, so file names must be unique per fixture;
            // NewFile's GUIDs ensure this. The kept text is the client's raw JSON, so the match
            // also depends on its formatting.
            return Directory.GetFiles(Store, "*.json").Select(File.ReadAllText).Single(r => r.Contains("\"FileName\":\"" + Path.GetFileName(path) + "\""));
        }

        public void Dispose()
        {
            // The process is stopped before its Store folder is deleted.
            _cloud.Kill();
            _cloud.WaitForExit();
            Directory.Delete(Store, true);
        }
    }
}

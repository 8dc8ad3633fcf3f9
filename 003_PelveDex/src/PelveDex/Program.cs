/*
 * Runs one command-line verb of a desktop helper executable: it loads appsettings.json, sets up
 * Serilog file logging, builds a dependency-injection container holding ObmeNoAPIService, and
 * dispatches the parsed verb to a matching Run method. Each Run method calls one service operation
 * and ends the process with an exit code that reports the outcome: 0 for success, 139 or 140 for
 * failures, and 141 for an invalid token. The authenticate and get-user-token verbs also send a
 * one-line message to a local named-pipe server before exiting.
 */
using CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using ObmeNo.PelveDex.Common.Options;
using ObmeNo.PelveDex.Services;
using CaldeNor.Extensions;
using System.IO.Pipes;
using System.Reflection;

namespace ObmeNo.PelveDex
{
    /// <summary>
    /// Holds the entry point and one handler per verb. Most handlers end the process through
    /// Environment.Exit, so any code after a handler's call never runs.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Used as the vendor folder name under the local application data path for logs.
        /// </summary>
        private const string _companyName = "ObmeNo";
        /// <summary>
        /// Set only by RunAuthenticate. Each process runs a single verb and exits, so this and the
        /// flags below never carry values between commands.
        /// </summary>
        private static string deviceCode = string.Empty;
        private static bool isUserLoggedIn = false;
        /// <summary>
        /// Reused by RunCreateTreatment for its own result, not just by uploads.
        /// </summary>
        private static bool isUploadSuccessful = false;

        private static async Task Main(string[] args)
        {
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();


            // A missing or unrecognised Environment setting makes TryParse fail, and the next
            // lines fall back to Production. Enum.TryParse also accepts numeric strings.
            bool parsed = Enum.TryParse(configuration.GetValue<string>("Environment"), out SDKEnvironment environment);
            Log.Error($"Enviroment is:{environment}");
            environment = parsed ? environment : SDKEnvironment.Production;

            // Builds the per-user folder as LocalApplicationData\ObmeNo\<executing assembly name>.
            // CreateDirectory also creates any missing parent folders.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _companyName, Assembly.GetExecutingAssembly().GetName().Name);

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var logFilePath = Path.Combine(folder, "Logs", "desktop-sdk-.log");
            Console.WriteLine("Writing logs to: " + logFilePath);

            // With a daily rolling interval, Serilog inserts the day's date before the extension
            // of the base name. Each file is capped at 1 GiB, and 31 files are kept.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .WriteTo.File(logFilePath, rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 31, outputTemplate: "[{Timestamp:yyyy-MM-dd} {Timestamp:HH:mm:ss} {Timestamp:zzzz} {Level:u3}] {Message}{NewLine}{Exception}")
                .CreateLogger();

            Log.Debug($"SDK executable started with command8 '{args}' ...");
            // AddSerilog with a null logger routes Microsoft.Extensions.Logging output through the
            // static Log.Logger set above. With dispose set to false, the provider does not
            // dispose that logger.
            ServiceProvider serviceProvider = new ServiceCollection()
                .AddLogging(config => config.AddSerilog(logger: null, dispose: false))
                .AddObmeNoServices(environment)
                .AddSingleton<ObmeNoAPIService>()
                .BuildServiceProvider();

            Log.Debug($"Selected environment is: {environment}");

            // GetService returns null if the type is not registered, and each handler receives
            // this value unchanged.
            ObmeNoAPIService? obmenoApiService = serviceProvider.GetService<ObmeNoAPIService>();

            // The options classes carry VerbAttribute, so args[0] selects the verb and exactly one
            // of the types below is produced on success.
            var parserResult = Parser.Default.ParseArguments<InitializeSDKOptions,
                                                AuthenticateOptions,
                                                CreateTreatmentOptions,
                                                GetUserTokenOptions,
                                                IsTokenValidOptions,
                                                RefreshTokenOptions,
                                                UploadFilesOptions
                                                >(args);

            // WithParsedAsync runs its delegate only when the parsed type matches, so at most one
            // of these awaits does any work. The rest complete immediately.
            await parserResult
                                                .WithParsedAsync<InitializeSDKOptions>(async options =>
                                                {
                                                    await RunInitializeSDK(obmenoApiService, options);
                                                });
            await parserResult
                                                .WithParsedAsync<AuthenticateOptions>(async options =>
                                                {
                                                    await RunAuthenticate(obmenoApiService);
                                                });
            await parserResult
                                                .WithParsedAsync<CreateTreatmentOptions>(async options =>
                                                {
                                                    await RunCreateTreatment(obmenoApiService, options);
                                                });
            await parserResult
                                                .WithParsedAsync<GetUserTokenOptions>(async options =>
                                                {
                                                    await RunGetUserToken(obmenoApiService);
                                                });
            await parserResult
                                                .WithParsedAsync<IsTokenValidOptions>(async options =>
                                                {
                                                    await RunIsTokenValid(obmenoApiService);
                                                });
            await parserResult
                                                .WithParsedAsync<RefreshTokenOptions>(async options =>
                                                {
                                                    await RunRefreshToken(obmenoApiService);
                                                });

            await parserResult
                                                .WithParsedAsync<UploadFilesOptions>(async options =>
                                                {
                                                    await RunUploadFiles(obmenoApiService, options);
                                                });
        }

        /// <summary>
        /// Exits with 0 when InitializeSDK returns true, and with 139 when it returns false.
        /// </summary>
        static async Task RunInitializeSDK(ObmeNoAPIService obmeNoAPIService, InitializeSDKOptions options)
        {
            // Reads the verb name declared on the options class only to log it. The null-forgiving
            // operator assumes the attribute is present.
            var commandAttribute = (VerbAttribute)Attribute.GetCustomAttribute(typeof(InitializeSDKOptions), typeof(VerbAttribute))!;
            Log.Debug($"SDK executable started with command1 '{commandAttribute.Name}' ...");

            if (await obmeNoAPIService.InitializeSDK(options.ApiKey, options.ClientId, options.ClientSecret) == true)
            {
                Environment.Exit(0);
            }
            else
            {
                Environment.Exit(139);
            }
        }

        /// <summary>
        /// Exits with 0 when IsUserLoggedIn reports true. Otherwise it exits with 141, a code
        /// distinct from the 139 used for operation failures.
        /// </summary>
        static async Task RunIsTokenValid(ObmeNoAPIService? obmenoApiService)
        {
            var commandAttribute = (VerbAttribute)Attribute.GetCustomAttribute(typeof(IsTokenValidOptions), typeof(VerbAttribute))!;
            Log.Debug($"SDK executable started with command2 '{commandAttribute.Name}' ...");
            bool IsTokenValid = await obmenoApiService.IsUserLoggedIn();

            if (IsTokenValid == true)
            {
                Environment.Exit(0);
            }
            else
            {
                //141 indicates token false
                Environment.Exit(141);
            }
        }

        static async Task RunAuthenticate(ObmeNoAPIService obmenoApiService)
        {
            var commandAttribute = (VerbAttribute)Attribute.GetCustomAttribute(typeof(AuthenticateOptions), typeof(VerbAttribute))!;
            Log.Debug($"SDK executable started with command3 '{commandAttribute.Name}' ...");

             // An empty or whitespace result from AuthenticateUser is treated as a failed start
             // and leads to exit code 139.
             deviceCode = await obmenoApiService.AuthenticateUser();
            if (string.IsNullOrWhiteSpace(deviceCode) == true)
            {

                Log.Error("Failed to initiate authentication!");
                Environment.Exit(139);
            }
            else
            {
                // The device code is sent with a prefix, for example a code ABC becomes the line
                // "DEVICECODE:ABC". If the pipe step fails, the process exits with 139 inside the
                // helper, so exit code 0 is never reached.
                NamedPipeWithDalmeviaServer("DEVICECODE:" + deviceCode);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Sends one line to a named-pipe server on the local machine (server name "."), using an
        /// outbound-only client.
        /// </summary>
        static void NamedPipeWithDalmeviaServer(string codeToServer)
        {
            try
            {
                // Create a named pipe client
                using (var namedPipeClientStream = new NamedPipeClientStream(".", "MeditObmeNoIntergration56e097cf-e87d-d308-8dae-c50b314ae413", PipeDirection.Out))
                {
                    // Wait for the server to create the pipe and connect
                    namedPipeClientStream.Connect(5 * 1000);
                    // Disposing the writer flushes it and closes the pipe stream before the outer
                    // using disposes the client.
                    using (StreamWriter sw = new StreamWriter(namedPipeClientStream))
                    {
                        // AutoFlush pushes the line to the pipe on each WriteLine rather than
                        // leaving it in the buffer.
                        sw.AutoFlush = true;
                        sw.WriteLine(codeToServer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including no server accepting the connection within 5000 ms, ends
                // the process with 139.
                Environment.Exit(139);
            }
        }

        /// <summary>
        /// Reports the result both over the pipe and through the exit code. A failure sends
        /// "isUserLoggedIn:139" and exits with 139. A success sends "isUserLoggedIn:0" and exits
        /// with 0.
        /// </summary>
        static async Task RunGetUserToken(ObmeNoAPIService? obmenoApiService)
        {
            isUserLoggedIn = await obmenoApiService.GetUserToken();

            int statusCode = 0;
            if (isUserLoggedIn == false)
            {
                Log.Error("Failed to get user token!");
                statusCode = 139;
            }
            else
            {
                statusCode = 0;
            }

            NamedPipeWithDalmeviaServer("isUserLoggedIn:" + statusCode);
            Environment.Exit(statusCode);
        }

        /// <summary>
        /// Exits with 139 when RefreshUserToken returns false, and with 0 otherwise.
        /// </summary>
        static async Task RunRefreshToken(ObmeNoAPIService? obmenoApiService)
        {
            if (await obmenoApiService.RefreshUserToken() == false)
            {
                Log.Error("Failed to refresh user access token!");
                Environment.Exit(139);
            }
            else
            {
                Environment.Exit(0);
            }
        }

        static async Task RunUploadFiles(ObmeNoAPIService? obmenoApiService, UploadFilesOptions options)
        {
            // Passes the Files option to UploadFiles as a list. A false result exits with 140, and
            // a true result exits with 0.
            isUploadSuccessful = await obmenoApiService.UploadFiles(options.Files.ToList());

            if (isUploadSuccessful == false)
            {
                Log.Error("Failed to upload files to cloud!");
                Environment.Exit(140);
            }
            else
            {
                Log.Information($"Files uploaded successfuly");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Only the failure path exits explicitly, with 140. On success this method returns, the
        /// remaining WithParsedAsync calls in Main do nothing, and the process ends with code 0
        /// when Main completes.
        /// </summary>
        static async Task RunCreateTreatment(ObmeNoAPIService? obmenoApiService, CreateTreatmentOptions options)
        {
            isUploadSuccessful = await obmenoApiService.CreateDraftTreatment(options);
            if (isUploadSuccessful == true)
            {
                Log.Information($"Draft treatment created successfuly");
            }
            else
            {
                Log.Warning("Draft treatment were not created in design services!");
                Environment.Exit(140);
            }
        }
    }
}

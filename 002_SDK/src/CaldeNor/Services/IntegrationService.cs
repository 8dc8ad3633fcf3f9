using CaldeNor.Common.Options;
using CaldeNor.Extensions;
using CaldeNor.InputModels;
using CaldeNor.Interfaces;
using CaldeNor.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Win32;

namespace CaldeNor.Services
{
    /// <summary>
    /// Public entry point of the SDK. It builds its own APIService and configures the static
    /// SecureStoreService in the constructor.
    /// </summary>
    public class IntegrationService : IIntegrationService
    {
        private APIService _apiService;
        private ILogger<IntegrationService> _logger;
        private IOptions<ApiUrlOptions> _apiUrlOptions;

        /// <summary>
        /// How many seconds AuthenticateUser keeps polling: 300 s, which is five minutes.
        /// </summary>
        private int _timeout = 300;

        public IntegrationService(IOptions<ApiUrlOptions> apiUrlOptions, ILogger<IntegrationService> logger = null)
        {
            _apiUrlOptions = apiUrlOptions;
            _logger = logger;
            // SecureStoreService is static, so the logger and environment set here apply to every
            // use of it in the process, and the last instance constructed wins.
            SecureStoreService.Logger = logger;
            _apiService = new APIService(apiUrlOptions, logger);
            SecureStoreService.SetEnvironment(apiUrlOptions.Value.Environment);
        }

        /// <summary>
        /// Initialize the SDK and store the secrets
        /// </summary>
        /// <param name="apiKey">API Key</param>
        /// <param name="clientId">Client Id</param>
        /// <param name="clientSecret">Client Secret</param>
        /// <returns>Boolean</returns>
        public async Task<bool> InitializeSDK(string apiKey, string clientId, string clientSecret)
        {
            _logger?.LogInformation("Initializing integration service...");
            return await SecureStoreService.InitializeSecrets(_apiUrlOptions.Value.Environment, apiKey, clientId, clientSecret);
        }

        /// <summary>
        /// Checks the stored credentials for the user to see if it is valid or not (true/false)
        /// </summary>
        /// <returns>Task<bool> that indicates if the user is logged in or not(true/false)</returns>
        public Task<bool> IsUserLoggedIn()
        {
            try
            {
                // Only local checks are made: presence, JWT shape and expiry. No signature check
                // or server call happens here.
                if (!SecureStoreService.TryGetValue("uat", out string userAccessToken) || string.IsNullOrWhiteSpace(userAccessToken))
                {
                    _logger?.LogWarning("User login check failed: No valid UserAccessToken found in secure storage");
                    return Task.FromResult(false);
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                if (!tokenHandler.CanReadToken(userAccessToken))
                {
                    _logger?.LogWarning("User login check failed: Stored token is not in a valid JWT string format");
                    return Task.FromResult(false);
                }

                try
                {
                    var jwtAccessToken = tokenHandler.ReadJwtToken(userAccessToken);
                    // ValidTo is in UTC and is DateTime.MinValue when the token has no exp claim,
                    // which reads as expired.
                    bool isTokenValid = jwtAccessToken.ValidTo > DateTime.UtcNow;

                    if (isTokenValid)
                        _logger?.LogInformation("User login check passed: Token is valid and not expired | Expire UTC Time: {ValidTo}", 
                            jwtAccessToken.ValidTo.ToString("yyyy-MM-dd HH:mm:ss"));
                    else
                        _logger?.LogWarning("User login check failed: Token has expired | Expire UTC Time: {ValidTo} | Current UTC Time: {CurrentUtcTime}", 
                            jwtAccessToken.ValidTo.ToString("yyyy-MM-dd HH:mm:ss"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));

                    // Returned as a completed task, because nothing in this method awaits.
                    return Task.FromResult(isTokenValid);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "User login check failed: Stored token is a malformed or invalid JWT");
                    return Task.FromResult(false);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "User login check failed due to an unexpected system exception");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// gets the UserCode to display back to the user
        /// </summary>
        /// <returns>usercode (string)</returns>
        public async Task<string> GetUserCode()
        {
            var userCode = string.Empty;
            var deviceCode = string.Empty;

            // On failure both codes stay empty and are still stored below, replacing any earlier
            // codes.
            var deviceCodeViewModel = await _apiService.GetDeviceCode();

            if (deviceCodeViewModel != null)
            {
                deviceCode = deviceCodeViewModel.DeviceCode;
                userCode = deviceCodeViewModel.Usercode;
            }
            else
            {
                _logger?.LogError("deviceCodeViewModel is null");
            }

            await SecureStoreService.SetKey("ucd", userCode);
            // Only the device code store is checked, because AuthenticateUser depends on it.
            var storeCodeSucceeded = await SecureStoreService.SetKey("dcd", deviceCode);

            if (!storeCodeSucceeded) throw new Exception("Could not store Device Code");

            if (deviceCodeViewModel != null)
            {
                // The browser opens only when a device code was received.
                _OpenBrowser(deviceCodeViewModel.VerificationUriComplete);
            }

            return userCode;
        }

        /// <summary>
        /// Polls the Identity Server to get the UserAccessToken and checks if the user has authenticated
        /// </summary>
        /// <returns> task bool (True/False)</returns>
        public async Task<bool> AuthenticateUser()
        {
            // Needs the device code stored by GetUserCode. An empty one, as stored after a failed
            // GetUserCode, throws here.
            if (!SecureStoreService.TryGetValue("dcd", out string deviceCode) || string.IsNullOrWhiteSpace(deviceCode))
            {
                _logger?.LogError("Could not retrieve Device Code: Device code is null or empty");
                throw new Exception("Could not retrieve Device Code: Device code is null or empty");
            }

            bool isUserLoggedIn = false; 
            var timer = new Stopwatch();
            timer.Start();

            // Polls every 3 s until a token is stored or 300 s pass, so at most about 100
            // requests, with each request's own time adding to the wait. The delay also runs after
            // success, so a successful return comes about 3 s later.
            while (timer.Elapsed.TotalSeconds < _timeout && !isUserLoggedIn)
            {
                isUserLoggedIn = await _apiService.GetUserToken(deviceCode);
                await Task.Delay(3000);
            }

            return isUserLoggedIn;
        }

        /// <summary>
        /// Attempts to use the stored UserRefreshToken to retrieve a new UserAccessToken
        /// </summary>
        /// <returns>Boolean on whether of not the UserAccessToken was retrieved and stored</returns>
        public async Task<bool> RefreshUserToken()
        {
            return await _apiService.GetRefreshToken();
        }

        /// <summary>
        /// Process and import 3d files into the RayWare Cloud Drive
        /// </summary>
        /// <param name="userAccessToken">The customer's user access Token</param>
        /// <param name="filePaths">List of 3d files to import</param>
        /// <param name="uploadFileParameters">Parameters for processing the file</param>
        /// <param name="launchRayWareCloud">Flag to launch the Cloud with the imported files and select them</param>
        /// <returns>View Model with the different file processing information and results</returns>
        public async Task<FileProcessViewModel> ImportFiles(string userAccessToken, List<string> filePaths, UploadFileParametersInputModel uploadFileParameters = null,
            bool launchRayWareCloud = true)
        {
            // The caller's token replaces the stored "uat" before any request reads it.
            var success = await _StoreUserAccessToken(userAccessToken);
            if (!success)
            {
                _logger?.LogError("SDK Application Error: Could not securely store User Access Token");
                return null;
            }

            return await ImportFiles(filePaths, uploadFileParameters, launchRayWareCloud);
        }

        /// <summary>
        /// Process and import 3d files into the RayWare Cloud Drive
        /// </summary>
        /// <param name="filePaths">List of 3d files to import</param>
        /// <param name="uploadFileParameters">Parameters for processing the file</param>
        /// <param name="launchRayWareCloud">Flag to launch the Cloud with the imported files and select them</param>
        /// <returns>View Model with the different file processing information and results</returns>
        public async Task<FileProcessViewModel> ImportFiles(List<string> filePaths, UploadFileParametersInputModel uploadFileParameters = null, 
            bool launchRayWareCloud = true)
        {
            // Files are handled one at a time. The first failure throws and skips the rest, and no
            // cleanup of earlier uploads is done.
            var fileResults = new Dictionary<string, ImportFileResult>();

            foreach (var filePath in filePaths)
            {
                var importFileResult = new ImportFileResult();
                // Add throws on a duplicate path, so each path may appear only once in filePaths.
                fileResults.Add(filePath, importFileResult);

                FileInfo localFileInfo = new FileInfo(filePath);
                if (!localFileInfo.Exists)
                {

                    importFileResult.ErrorMessage = "File Not Found";
                    // The result is filled in before the throw but is never returned to the
                    // caller.
                    throw new FileNotFoundException(filePath);
                }

                importFileResult.FileSize = localFileInfo.Length;
                importFileResult.FileName = Path.GetFileName(filePath);
                // The whole file is read into memory for the upload.
                var fileContent = File.ReadAllBytes(filePath);


                // Only TreatmentTypeId and ExternalCaseId are forwarded here. When
                // uploadFileParameters is null, both are null.
                var uploadLinkInputModel = new UploadLinkInputModel
                {
                    FileName = importFileResult.FileName,
                    FileSize = importFileResult.FileSize,
                    TreatmentTypeId = uploadFileParameters?.TreatmentTypeId,
                    ExternalCaseId = uploadFileParameters?.ExternalCaseId
                };
                string uploadLink = await _apiService.GetUploadLink(uploadLinkInputModel);


                if (string.IsNullOrEmpty(uploadLink))
                {
                    _logger?.LogError("SDK Internal Error: Was not able to get an upload link!");
                    importFileResult.ErrorMessage = "Unable to get an upload link";
                    throw new Exception("SDK Internal Error: Was not able to get an upload link!");
                }

                importFileResult.FileImported = await _apiService.UploadFile(uploadLink, fileContent);

                if (importFileResult.FileImported)
                {
                    var fileUri = new Uri(uploadLink);
                    // The job id is the link's last path segment without its extension, e.g. a
                    // path ending /4f3c2a10-8d2e-4b7a-9c1e-2f5a6b7c8d9e.stl. Guid.Parse throws a
                    // FormatException if that segment is not a GUID.
                    importFileResult.PlatformJobId = Guid.Parse(Path.GetFileNameWithoutExtension(fileUri.LocalPath));
                }
                else
                {
                    _logger?.LogError("FileUpload Failed for file " + filePath);
                    importFileResult.ErrorMessage = "Unable to get an upload link";
                    throw new Exception("FileUpload Failed for file " + filePath);
                }
            }


            var fileProcessViewModel = new FileProcessViewModel();
            fileProcessViewModel.FileResults = fileResults;
            // Every entry has a PlatformJobId by this point, because any file without one threw
            // above. An empty filePaths list gives empty results.
            fileProcessViewModel.PlatformJobIds = fileResults.Values.Select(r => r.PlatformJobId.Value).ToList();

            // The registry is read only when launching was requested.
            if (launchRayWareCloud && IsOpenCloudDrive())
            {
                _OpenBrowser(_apiUrlOptions.Value.CloudDriveBaseURL);
            }

            return fileProcessViewModel;    
        }

        /// <summary>
        /// Upload and create a draft treatment in RayCloud
        /// </summary>
        /// <param name="filePaths">List of 3d files to import</param>
        /// <param name="uploadFileParameters">Parameters for processing the file</param>
        /// <param name="launchDesignServices">Flag to launch the Design Services</param>
        public async Task<bool> UploadAndCreateDraftTreatment(List<string> filePaths, UploadFileParametersInputModel uploadFileParameters = null,
            bool launchDesignServices = true)
        {
            var fileResults = new Dictionary<string, ImportFileResult>();
            var inboxFileGuids = new List<string>();

            foreach (var filePath in filePaths)
            {
                var importFileResult = new ImportFileResult();
                fileResults.Add(filePath, importFileResult);

                FileInfo localFileInfo = new FileInfo(filePath);
                if (!localFileInfo.Exists)
                {

                    importFileResult.ErrorMessage = "File Not Found";
                    throw new FileNotFoundException(filePath);
                }

                importFileResult.FileSize = localFileInfo.Length;
                importFileResult.FileName = Path.GetFileName(filePath);
                var fileContent = File.ReadAllBytes(filePath);


                // Same flow as ImportFiles, but TreatmentFileType and Patient are forwarded as
                // well.
                var uploadLinkInputModel = new UploadLinkInputModel
                {
                    FileName = importFileResult.FileName,
                    FileSize = importFileResult.FileSize,
                    TreatmentTypeId = uploadFileParameters?.TreatmentTypeId,
                    TreatmentFileType = uploadFileParameters?.TreatmentFileType,
                    Patient = uploadFileParameters?.Patient ,
                    ExternalCaseId = uploadFileParameters?.ExternalCaseId
                };
                string uploadLink = await _apiService.GetUploadLink(uploadLinkInputModel);


                if (string.IsNullOrEmpty(uploadLink))
                {
                    _logger?.LogError("SDK Internal Error: Was not able to get an upload link for file " + filePath + "!");
                    importFileResult.ErrorMessage = "Unable to get an upload link";
                    throw new Exception("SDK Internal Error: Was not able to get an upload link for file " + filePath + "!");
                }

                importFileResult.FileImported = await _apiService.UploadFile(uploadLink, fileContent);

                if (importFileResult.FileImported)
                {
                    var fileUri = new Uri(uploadLink);
                    // The file id is kept as a string, so a non-GUID file name does not throw
                    // here, unlike in ImportFiles.
                    var fileGUID = Path.GetFileNameWithoutExtension(fileUri.LocalPath);
                    inboxFileGuids.Add(fileGUID);
                }
                else
                {
                    _logger?.LogError("FileUpload Failed for file " + filePath);
                    importFileResult.ErrorMessage = "Unable to get an upload link";
                    throw new Exception("FileUpload Failed for file " + filePath);
                }
            }

            if (launchDesignServices && IsOpenCloudDrive())
            {
                _OpenBrowser(_apiUrlOptions.Value.CloudDriveBaseURL);
            }

            // Returns true only when every file uploaded. Any failure throws instead of returning
            // false.
            return true;
        }


        /// <summary>
        /// Opening is skipped when a value named DontOpenCLD exists under this current-user key,
        /// whatever its content. CreateSubKey creates the key if it is missing and opens it
        /// writable.
        /// </summary>
        private bool IsOpenCloudDrive()
        {
            bool bIsOpenCloud = false;
            RegistryKey commandKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Command", true);

            if (commandKey.GetValue("DontOpenCLD") != null)
            {
                bIsOpenCloud = false;
            }
            else
            {
                bIsOpenCloud = true;
            }

            return bIsOpenCloud;
        }

        /// <summary>
        /// Given a previously imported file, this method will return information about
        /// the progress and status of the print job.
        /// </summary>
        /// <param name="platformJobId">The Platform Job Id is the File GUID that was returned when the file was imported to Raywares Cloud Drive</param>
        /// <returns>View Model with the progress and status of the print job.</returns>
        public async Task<PrintJobStatusViewModel> GetPrintJobStatus(string platformJobId)
        {
            return await _apiService.GetPrintJobStatus(platformJobId);
        }

        /// <summary>
        /// UseShellExecute is needed to open a URL with the default handler, since .NET Core
        /// defaults it to false. Any error reaches the caller.
        /// </summary>
        private void _OpenBrowser(string url)
        {
            try
            {                
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Stored under "uat", the same key that CreateHttpClient reads for the bearer header.
        /// </summary>
        private async Task<bool> _StoreUserAccessToken(string userAccessToken)
        {
            return await SecureStoreService.SetKey("uat", userAccessToken);
        }     
    }
}

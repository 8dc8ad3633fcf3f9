using CaldeNor.InputModels;
using CaldeNor.ViewModels;

namespace CaldeNor.Interfaces
{
    /// <summary>
    /// Login runs in order: InitializeSDK, then GetUserCode, then AuthenticateUser.
    /// AuthenticateUser reads the device code that GetUserCode stored.
    /// </summary>
    public interface IIntegrationService
    {
        Task<bool> InitializeSDK(string apiKey, string clientId, string clientSecret);

        Task<bool> IsUserLoggedIn();

        Task<string> GetUserCode();

        Task<bool> AuthenticateUser();

        Task<bool> RefreshUserToken();

        /// <summary>
        /// Stores the given token first, then behaves like the overload without it.
        /// </summary>
        Task<FileProcessViewModel> ImportFiles(string userAccessToken, List<string> filePaths, UploadFileParametersInputModel uploadFileParameters = null,
            bool launchRayWareCloud = true);

        Task<FileProcessViewModel> ImportFiles(List<string> filePaths, UploadFileParametersInputModel uploadFileParameters = null,
            bool launchRayWareCloud = true);

        Task<bool> UploadAndCreateDraftTreatment(List<string> filePaths, UploadFileParametersInputModel uploadFileParameters = null,
            bool launchDesignServices = true);

        Task<PrintJobStatusViewModel> GetPrintJobStatus(string platformJobId);
    }
}

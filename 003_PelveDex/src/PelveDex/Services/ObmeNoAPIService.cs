using CaldeNor.InputModels;
using CaldeNor.Interfaces;
using CaldeNor.Services;
using Microsoft.Extensions.Logging;
using ObmeNo.PelveDex.Common.Options;

namespace ObmeNo.PelveDex.Services
{
    public class ObmeNoAPIService
    {
        private IIntegrationService _integrationService;
        private ILogger<ObmeNoAPIService> _logger;

        public ObmeNoAPIService(IIntegrationService integrationService, ILogger<ObmeNoAPIService> logger)
        {
            _integrationService = integrationService;
            _logger = logger;
        }

        /// <summary>
        /// Initialize the SDK and store the secrets
        /// </summary>
        /// <returns>Boolean</returns>
        public async Task<bool> InitializeSDK(string apiKey, string clientId, string clientSecret)
        {
            try
            {
                return await _integrationService.InitializeSDK(apiKey, clientId, clientSecret);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while initializing the SDK");
            }

            return false;
        }

        /// <summary>
        /// Checks whether the stored user token is valid
        /// </summary>
        /// <returns>Boolean</returns>
        public async Task<bool> IsUserLoggedIn()
        {
            try
            {
                return await _integrationService.IsUserLoggedIn();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while checking the user token");
            }

            return false;
        }

        /// <summary>
        /// Starts the sign-in of the user
        /// </summary>
        /// <returns>The user code to show to the user, empty when it failed</returns>
        public async Task<string> AuthenticateUser()
        {
            try
            {
                return await _integrationService.GetUserCode();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while starting the authentication");
            }

            return string.Empty;
        }

        /// <summary>
        /// Waits for the user to sign in and stores the user token
        /// </summary>
        /// <returns>Boolean</returns>
        public async Task<bool> GetUserToken()
        {
            try
            {
                return await _integrationService.AuthenticateUser();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while getting the user token");
            }

            return false;
        }

        /// <summary>
        /// Gets a new user token with the stored refresh token
        /// </summary>
        /// <returns>Boolean</returns>
        public async Task<bool> RefreshUserToken()
        {
            try
            {
                return await _integrationService.RefreshUserToken();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while refreshing the user token");
            }

            return false;
        }

        /// <summary>
        /// Uploads files to the Cloud Drive
        /// </summary>
        /// <returns>Boolean: true when the upload completed</returns>
        public async Task<bool> UploadFiles(List<string> files)
        {
            try
            {
                return await _integrationService.ImportFiles(files) != null;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while uploading files");
            }

            return false;
        }

        /// <summary>
        /// Uploads files and creates a draft treatment with them
        /// </summary>
        /// <returns>Boolean</returns>
        public async Task<bool> CreateDraftTreatment(CreateTreatmentOptions options)
        {
            try
            {
                var uploadFileParameters = new UploadFileParametersInputModel
                {
                    TreatmentTypeId = MapperService.GetTreatmentTypeId(options.TreatmentType),
                    TreatmentFileType = options.TreatmentFileType,
                    Patient = options.Patient,
                    ExternalCaseId = options.ExternalCaseId
                };

                return await _integrationService.UploadAndCreateDraftTreatment(options.Files.ToList(), uploadFileParameters);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while creating the draft treatment");
            }

            return false;
        }
    }
}

/*
 * Talks to a remote HTTP API for three jobs: the device-code sign-in, the file calls, and a
 * print-job status lookup. The sign-in runs GetDeviceCode, then GetUserToken with the returned
 * code, then GetRefreshToken later to renew. The file calls are an upload-link request, a PUT of
 * bytes to a given link, and a file process request. Shared state lives in SecureStoreService:
 * credentials are read from it, and SecureStoreUserToken writes the tokens that CreateHttpClient
 * sends as a bearer header and that GetRefreshToken exchanges, so bearer calls need a prior
 * successful token step. Each request gets its own HttpClient carrying an x-api-key header. The
 * request methods catch every exception and report failure as null, false or an empty string,
 * logging only when a logger was supplied.
 */
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NeoSmart.SecureStore;
using Newtonsoft.Json;
using CaldeNor.Common.Options;
using CaldeNor.InputModels;
using CaldeNor.ViewModels;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace CaldeNor.Services
{
    internal class APIService
    {
        /// <summary>
        /// May be null when the constructor gets no logger, which is why every log call goes
        /// through ?. and logging then does nothing.
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// GetDeviceCode, GetUploadLink, ProcessFile and GetPrintJobStatus append their paths
        /// straight onto APIBaseURL, so it must end with '/' for them: a base of "/api/" gives
        /// "/api/file/upload" but "/api" gives "/apifile/upload". GetUserToken and GetRefreshToken
        /// trim and re-add the slash themselves.
        /// </summary>
        private IOptions<ApiUrlOptions> _apiUrlOptions;

        internal APIService(IOptions<ApiUrlOptions> apiUrlOptions, ILogger? logger = null)
        {
            _apiUrlOptions = apiUrlOptions;
            _logger = logger;
        }

        /// <summary>
        /// Remote request device code
        /// </summary>
        /// <returns>DeviceCodeViewModel</returns>
        internal async Task<DeviceCodeViewModel> GetDeviceCode()
        {
            // Stays null on every failure path, so callers must check for null before using the
            // result.
            DeviceCodeViewModel deviceCode = null;

            try
            {
                // The values under "cid" and "did" become the clientId and deviceId query
                // parameters; unlike GetUserToken, they are not checked for empty here.
                var clientId = await SecureStoreService.GetValue("cid");

                string deviceId = await SecureStoreService.GetValue("did");

                var deviceCodeInputModel = new DeviceCodeInputModel
                {
                    clientId = clientId,
                    deviceId = deviceId
                };

                // Builds a name-to-value map from the public instance properties declared directly
                // on DeviceCodeInputModel, so the query keys are exactly its property names; the
                // cast requires each such property to hold a string or null, otherwise it throws
                // into the catch below.
                var requestPayload = deviceCodeInputModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                                    .ToDictionary(prop => prop.Name, prop => (string)prop.GetValue(deviceCodeInputModel));


                // AddQueryString URL-encodes each pair and appends it, giving a URI of the form
                // "<base>auth/device/user-code?clientId=...&deviceId=...".
                string requestUri = QueryHelpers.AddQueryString($"{_apiUrlOptions.Value.APIBaseURL}auth/device/user-code", requestPayload);

                // No bearer token is requested, since no user token exists yet at this step; only
                // the x-api-key header is sent.
                using (var httpClient = await CreateHttpClient())
                {
                    using (var httpResponse = await httpClient.GetAsync(requestUri))
                    {
                        // The body is read before the status check so that a failure response can
                        // be logged with its content.
                        string deviceCodeResponse = await httpResponse.Content.ReadAsStringAsync();

                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            _logger?.LogError("Device code request failed | Status Code: {StatusCode} | Response Content: {ResponseContent}", httpResponse.StatusCode, deviceCodeResponse);
                        }
                        else
                        {
                            // A success body that deserializes to nothing, such as the literal
                            // null, also leaves deviceCode null.
                            deviceCode = JsonConvert.DeserializeObject<DeviceCodeViewModel>(deviceCodeResponse);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while requesting device code");
            }

            return deviceCode;
        }

        /// <summary>
        /// Remote request user token
        /// </summary>
        /// <param name="deviceCode">Obtained from the GetDeviceCode method</param>
        /// <returns>bool</returns>
        internal async Task<bool> GetUserToken(string deviceCode)
        {
            try
            {
                if (string.IsNullOrEmpty(deviceCode))
                {
                    _logger?.LogError("Failed to get UserToken: Input parameter deviceCode is null or empty string");
                    return false;
                }

                // Validation below returns false directly, while server and storage failures throw
                // and are turned into false by the catch.
                _logger?.LogInformation("Start executing UserToken acquisition logic via device code");

                // 1. Get values from SecureStore
                string deviceId = await SecureStoreService.GetValue("did");
                string clientId = await SecureStoreService.GetValue("cid");

                if (string.IsNullOrEmpty(deviceId))
                {
                    _logger?.LogError("Failed to get UserToken: DeviceId obtained from secure storage is null or empty");
                    return false;
                }

                if (string.IsNullOrEmpty(clientId))
                {
                    _logger?.LogError("Failed to get UserToken: ClientId obtained from secure storage is null or empty");
                    return false;
                }

                //2. Build request data
                var userTokenInputModel = new UserTokenInputModel
                {
                    deviceCode = deviceCode,
                    deviceId = deviceId,
                    clientId = clientId
                };

                string serializedModel = JsonConvert.SerializeObject(userTokenInputModel);
                HttpContent httpContent = new StringContent(serializedModel, Encoding.UTF8, "application/json");

                // 3. Create HttpClient
                var httpClient = await CreateHttpClient();

                if (httpClient == null)
                {
                    _logger?.LogError("Failed to get UserToken: CreateHttpClient returned null, unable to initiate request");
                    return false;
                }

                // 4. Build request URL
                string requestUrl = _apiUrlOptions.Value.APIBaseURL.TrimEnd('/') + "/auth/device/code";

                // 5. Send POST request
                var httpResponse = await httpClient.PostAsync(requestUrl, httpContent);

                string responseContent = await httpResponse.Content.ReadAsStringAsync();

                // A 408 or 504 ends with false and only a warning, whereas any other non-success
                // status throws below and is logged as an error by the catch; the caller sees
                // false in both cases, only the log differs.
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.RequestTimeout || httpResponse.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
                {
                    _logger?.LogWarning("Device code Token acquisition timed out: Server returned {StatusCode}, return false directly without exception", httpResponse.StatusCode);
                    return false;
                }

                if (!httpResponse.IsSuccessStatusCode)
                {
                    _logger?.LogError("Failed to get UserToken via device code, server returned non-success status code | StatusCode: {StatusCode} | ResponseContent: {ResponseContent}", httpResponse.StatusCode, responseContent);
                    throw new Exception($"Status Code: {httpResponse.StatusCode} Response: {responseContent}");
                }

                // 6. Deserialize response data
                var userToken = JsonConvert.DeserializeObject<UserTokenViewModel>(responseContent);

                // Json.NET yields null for a body such as the literal null, which would otherwise
                // reach SecureStoreUserToken with nothing to store.
                if (userToken == null)
                {
                    _logger?.LogError("Failed to get UserToken via device code: Server response deserialized to UserTokenViewModel is null");
                    throw new Exception("SDK Application Error: Deserialize UserTokenViewModel return null");
                }

                // 7. Securely store User Access Token
                if (!SecureStoreUserToken(userToken))
                {
                    // SecureStoreUserToken returns false only when no write reported success;
                    // throwing here sends control to the catch so the method returns false rather
                    // than claiming a token was obtained.
                    string ex = $"SDK Application Error: Could not securely store User Access Token after authentication";
                    _logger?.LogError(ex);
                    throw new Exception(ex);
                }

                _logger?.LogInformation("Successfully obtained UserToken via device code, new token stored securely");
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "An exception occurred while executing the GetUserToken method, failed to acquire token");
            }

            // Reached only after an exception was caught; every earlier failure has already
            // returned.
            return false;
        }

        internal async Task<bool> GetRefreshToken()
        {
            // Stays false until every step succeeds; each early exit returns it unchanged.
            bool result = false;

            try
            {
                // The "rft" entry is the one SecureStoreUserToken writes when a token response
                // carries a RefreshToken; TryGetValue is used synchronously here, unlike the
                // awaited GetValue calls.
                if (!SecureStoreService.TryGetValue("rft", out var refreshToken) || string.IsNullOrEmpty(refreshToken))
                {
                    _logger?.LogWarning("Failed to refresh Token: No valid RefreshToken was retrieved");
                    return result;
                }

                string clientId = await SecureStoreService.GetValue("cid");

                // Unlike the device-code exchange, a refresh also sends the "csc" value, as
                // ClientSecret.
                string clientSecret = await SecureStoreService.GetValue("csc");

                if (string.IsNullOrEmpty(clientId))
                {
                    _logger?.LogError("Failed to refresh Token: ClientId obtained from secure storage is null or empty");
                    return result;
                }

                if (string.IsNullOrEmpty(clientSecret))
                {
                    _logger?.LogError("Failed to refresh Token: ClientSecret obtained from secure storage is null or empty");
                    return result;
                }

                var refreshTokenInputModel = new RefreshTokenInputModel { RefreshToken = refreshToken, ClientId = clientId, ClientSecret = clientSecret };

                string serializedModel = JsonConvert.SerializeObject(refreshTokenInputModel);

                HttpContent httpContent = new StringContent(serializedModel, Encoding.UTF8, "application/json");

                var httpClient = await CreateHttpClient();

                if (httpClient == null)
                {
                    _logger?.LogError("Failed to refresh Token: CreateHttpClient returned null, unable to initiate request");
                    return result;
                }

                // Trimming a trailing '/' before appending "/auth/refresh" leaves exactly one
                // separator whether or not APIBaseURL ends with '/'.
                string requestUrl = _apiUrlOptions.Value.APIBaseURL.TrimEnd('/') + "/auth/refresh";

                var httpResponse = await httpClient.PostAsync(requestUrl, httpContent);

                string tokenResponse = await httpResponse.Content.ReadAsStringAsync();

                // Unlike GetUserToken, a non-success status here returns false without throwing,
                // and timeouts get no special handling.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    _logger?.LogError("Refresh Token request failed, server returned non-success status code | StatusCode: {StatusCode} | ResponseContent: {ResponseContent}", httpResponse.StatusCode, tokenResponse);
                    return result;
                }

                var userToken = JsonConvert.DeserializeObject<UserTokenViewModel>(tokenResponse);

                if (userToken == null)
                {
                    _logger?.LogError("Failed to refresh Token: Server response deserialized to UserTokenViewModel is null");
                    return result;
                }

                // Only a failed store throws; the catch logs it and the method still returns
                // false.
                if (!SecureStoreUserToken(userToken))
                {
                    string ex = $"SDK Application Error: Could not securely store User Token after token refresh";
                    _logger?.LogError(ex);
                    throw new Exception(ex);
                }

                result = true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "An unhandled exception occurred while executing GetRefreshToken method, failed to refresh Token");
            }

            return result;
        }

        /// <summary>
        /// Get the upload link for a file.
        /// </summary>
        internal async Task<string> GetUploadLink(UploadLinkInputModel uploadLinkPayload)
        {
            try
            {
                string serializedPayload = JsonConvert.SerializeObject(uploadLinkPayload);
                HttpContent httpContent = new StringContent(serializedPayload, Encoding.UTF8, "application/json");

                // Passing true adds a bearer header from "uat", so a user token must already be
                // stored, as GetUserToken or GetRefreshToken do on success.
                using (var httpClient = await CreateHttpClient(true))
                {
                    string requestUri = $"{_apiUrlOptions.Value.APIBaseURL}file/upload";

                    using (HttpResponseMessage httpResponse = await httpClient.PostAsync(requestUri, httpContent))
                    {
                        string httpResponseString = await httpResponse.Content.ReadAsStringAsync();

                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            _logger?.LogError("Upload link request failed | Status Code: {StatusCode} | Response Content: {ResponseContent}", httpResponse.StatusCode, httpResponseString);
                            throw new Exception($"Upload link request failed - Status Code: {httpResponse.StatusCode}, Response: {httpResponseString}");
                        }

                        // The link is the raw body with surrounding double quotes stripped, so a
                        // JSON string body of "abc" in quotes becomes abc; the body is not parsed
                        // any further.
                        return httpResponseString.Trim('"');
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred while requesting file upload link");
            }

            // An empty string stands for any failure, so callers should test it before passing it
            // to UploadFile.
            return string.Empty;
        }

        /// <summary>
        /// Upload a file to the specified link with a retry mechanism for transient 5xx/network errors.
        /// </summary>
        /// <returns>bool: upload success or failure</returns>
        internal async Task<bool> UploadFile(string uploadLink, byte[] fileContent)
        {
            // Two attempts in all: the first PUT and at most one retry.
            const int maxAttempts = 2;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // A fresh content object wraps the same byte array on every attempt.
                    var content = new ByteArrayContent(fileContent);

                    // Only the x-api-key header is added; no bearer token is sent to the upload
                    // link.
                    using (var httpClient = await CreateHttpClient())
                    {
                        // Raised from HttpClient's default of 100 seconds and applied per attempt;
                        // a timeout surfaces as an exception and goes through the catch below.
                        httpClient.Timeout = TimeSpan.FromMinutes(5);

                        using (var httpResponse = await httpClient.PutAsync(uploadLink, content))
                        {
                            string httpResponseString = await httpResponse.Content.ReadAsStringAsync();

                            if (!httpResponse.IsSuccessStatusCode)
                            {
                                _logger?.LogError("File upload failed | Upload Link: {UploadLink} | Status Code: {StatusCode} | Response Content: {ResponseContent} | attempt {Attempt}/{MaxAttempts}", uploadLink, httpResponse.StatusCode, httpResponseString, attempt, maxAttempts);

                                int statusCode = (int)httpResponse.StatusCode;
                                // 5xx, 408 and 429 count as transient: a 503 on attempt 1 waits
                                // one second and retries, while a 403, or any failure on attempt
                                // 2, returns false at once.
                                bool isTransient = statusCode >= 500 || statusCode == 408 || statusCode == 429;
                                if (attempt < maxAttempts && isTransient)
                                {
                                    await Task.Delay(TimeSpan.FromSeconds(1));
                                    // Leaving through continue still disposes this response and
                                    // client as the using blocks exit.
                                    continue;
                                }

                                return false;
                            }

                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, whether a network error, the five-minute timeout or something
                    // else, is retried once after one second without checking its type.
                    _logger?.LogError(ex, "Unhandled exception occurred during file upload operation | attempt {Attempt}/{MaxAttempts}", attempt, maxAttempts);

                    if (attempt < maxAttempts)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Process files
        /// </summary>
        internal async Task<FileProcessViewModel> ProcessFile(FileProcessInputModel fileProcessInputModel)
        {
            // Stays null on any failure, so a null result is the only sign the request did not
            // succeed.
            FileProcessViewModel fileProcessViewModel = null;

            try
            {
                string serializedModel = JsonConvert.SerializeObject(fileProcessInputModel);

                HttpContent httpContent = new StringContent(serializedModel, Encoding.UTF8, "application/json");

                // Sends the stored user token as a bearer header in addition to the API key.
                using (var httpClient = await CreateHttpClient(true))
                {
                    string requestUri = $"{_apiUrlOptions.Value.APIBaseURL}file/process";

                    using (HttpResponseMessage httpResponse = await httpClient.PostAsync(requestUri, httpContent))
                    {
                        string httpResponseString = await httpResponse.Content.ReadAsStringAsync();

                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            _logger?.LogError("File process request failed | Status Code: {StatusCode} | Response Content: {ResponseContent}", httpResponse.StatusCode, httpResponseString);
                            throw new Exception($"File process request failed - Status Code: {httpResponse.StatusCode}, Response: {httpResponseString}");
                        }

                        // The view model starts with empty collections, so fields missing from the
                        // response stay empty rather than null.
                        fileProcessViewModel = JsonConvert.DeserializeObject<FileProcessViewModel>(httpResponseString);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception occurred during file processing request");
            }

            return fileProcessViewModel;
        }

        /// <summary>
        /// Get the status of a print job.
        /// </summary>
        /// <param name="platformJobId">PlatformJobId</param>
        /// <returns>Job status</returns>
        internal async Task<PrintJobStatusViewModel> GetPrintJobStatus(string platformJobId)
        {
            // Stays null on failure and also when the server reports no status, so callers cannot
            // tell these two apart from the return value.
            PrintJobStatusViewModel printJobStatus = null;
            try
            {
                // The job id is URL-encoded as the single platformId query parameter; the path is
                // concatenated onto APIBaseURL without a separator.
                string requestUri = QueryHelpers.AddQueryString(_apiUrlOptions.Value.APIBaseURL + "print-job/status", "platformId", platformJobId);

                // No bearer token is sent for this query, only the x-api-key header.
                var httpResponse = await (await CreateHttpClient()).GetAsync(requestUri);
                string responseContent = await httpResponse.Content.ReadAsStringAsync();
                if (httpResponse.IsSuccessStatusCode)
                {
                    // An empty body or the literal "{}" is treated as no status available;
                    // deserializing "{}" would otherwise give an object with all default values,
                    // such as JobStatusId 0.
                    if (!string.IsNullOrEmpty(responseContent) && !responseContent.Equals("{}"))
                    {
                        printJobStatus = JsonConvert.DeserializeObject<PrintJobStatusViewModel>(responseContent);
                    }
                }
                else
                {
                    _logger?.LogError($"Status Code5: {httpResponse.StatusCode} Response: {responseContent}");
                    throw new Exception($"Status Code: {httpResponse.StatusCode} Response: {responseContent}");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the exception object with its
                // stack trace.
                _logger?.LogError("GetPrintJobStatus Failed! \t " + ex.Message);
            }

            return printJobStatus;
        }

        /// <summary>
        /// Creates a new HttpClient instance with appropriate headers.
        /// </summary>
        /// <param name="isBearerTokenNeeded">Indicates whether to include the Bearer token in the request headers.</param>
        /// <returns>A new HttpClient instance.</returns>
        protected async Task<HttpClient> CreateHttpClient(bool isBearerTokenNeeded = false)
        {
            // A new client per call; the caller owns it and decides when to dispose it.
            var client = new HttpClient();

            // Every client made here carries the "apk" value as the x-api-key header.
            client.DefaultRequestHeaders.Add("x-api-key", await SecureStoreService.GetValue("apk"));

            if (isBearerTokenNeeded)
            {
                // The token is read when the client is built, so a client created before a refresh
                // keeps sending the old token.
                string userAccessToken = await SecureStoreService.GetValue("uat");

                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {userAccessToken}");
            }

            return client;
        }

        /// <summary>
        /// Writes AccessToken under "uat" and, when present, RefreshToken under "rft", waiting
        /// synchronously on each write through .Result. The result is true if any write reported
        /// success: a failed "uat" write with a successful "rft" write still gives true, and a null
        /// userToken gives false.
        /// </summary>
        private bool SecureStoreUserToken(UserTokenViewModel userToken)
        {
            bool result = false;

            if (userToken != null)
            {
                result |= SecureStoreService.SetKey("uat", userToken.AccessToken).Result;

                // When the response has no RefreshToken, the "rft" entry is not rewritten by this
                // method.
                if (!string.IsNullOrEmpty(userToken.RefreshToken))
                {
                    result |= SecureStoreService.SetKey("rft", userToken.RefreshToken).Result;
                }
            }

            return result;
        }
    }
}

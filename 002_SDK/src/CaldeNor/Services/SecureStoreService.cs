/*
 * Keeps SDK secrets in an encrypted store built with the NeoSmart SecureStore library, split into
 * a key file and a store file under the user's local application data. InitializeSecrets creates
 * both files or, when both already exist, rewrites just the three credentials; SetKey,
 * TryGetValue, GetValue and KeyExists then reopen store and key on every call. File names derive
 * from a registry-sourced name and the current environment, so SetEnvironment or InitializeSecrets
 * must run first for calls to reach the intended pair of files. Errors are logged through the
 * static Logger and swallowed, so callers see false or an unfound value instead of an exception.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NeoSmart.SecureStore;
using CaldeNor.Extensions;
using System.Reflection;

namespace CaldeNor.Services
{
    internal class SecureStoreService
    {
        /// <summary>
        /// Static and assigned from outside (IntegrationService sets it in its constructor); every
        /// use is null-conditional, so logging is skipped while it is null.
        /// </summary>
        public static ILogger Logger;

        /// <summary>
        /// Stays at the development name until SetEnvironment or InitializeSecrets replaces it; it
        /// decides the file-name suffix.
        /// </summary>
        private static string _environment = SDKEnvironment.Development.ToString();

        /// <summary>
        /// Re-read from the registry on every access, so a changed registry value moves all later
        /// calls to different files.
        /// </summary>
        private static string _companyName
        {
            get
            {
                // A missing key makes OpenSubKey return null and a missing value makes GetValue
                // return null, so either case throws here and the fixed fallback name is used.
                try
                {
                    const string keyLocation = "SOFTWARE\\ObmeNo\\RaywareCloud\\Source";
                    return Registry.CurrentUser.OpenSubKey(keyLocation, true).GetValue("Source").ToString();
                }
                catch (Exception)
                {
                    return "ObmeNo";
                }
            }
        }

        /// <summary>
        /// Computed once at type initialization; if the assembly name is null the path ends at the
        /// second segment.
        /// </summary>
        private static string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                              "ObmeNo",
                                                              Assembly.GetExecutingAssembly().GetName().Name ?? "");
        /// <summary>
        /// Example: registry name "Lab" with environment "Staging" yields "lab-ss.staging", while
        /// "production" in any casing or an empty environment yields "lab-ss", giving each
        /// environment its own key/store pair.
        /// </summary>
        private static string ssFileName
        {
            get
            {
                var newFileName = _companyName + "-ss";
                if (!string.IsNullOrEmpty(_environment))
                {
                    if (!string.Equals(_environment, SDKEnvironment.Production.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        newFileName = newFileName + "." + _environment;   
                    }
                }
                return newFileName.ToLower();
            }
        }
        private static string keyFilePath => Path.Combine(appDataDirectory, ssFileName + ".key");

        private static string storeFilePath => Path.Combine(appDataDirectory, ssFileName + ".bin");

        /// <summary>
        /// Only swaps the environment: later calls open that environment's files, and the previous
        /// environment's files are left as they are.
        /// </summary>
        internal static void SetEnvironment(string env)
        {
            _environment = env;
        }

        internal static async Task<bool> InitializeSecrets(string env = "", string apiKey = "", string clientId = "", string clientSecret = "")
        {
            try
            {
                // Assigned before validation, so a call that then fails the check below still
                // leaves the environment switched.
                _environment = env;

                if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
                {
                    Logger?.LogError("Error: Initialization requires all the API Key, Client ID and Client Secret. Missing one or more of them.");
                    // Thrown into this method's own catch, so the caller receives false rather
                    // than an exception.
                    throw new Exception("Error: Initialization requires all the API Key, Client ID and Client Secret. Missing one or more of them.");
                }

                // Both files must exist to take the update path, and UpdateSecrets logs rather
                // than rethrows, so this branch returns true whatever its outcome; with only one
                // file present, a new key and store are generated below.
                if (File.Exists(keyFilePath) && File.Exists(storeFilePath))
                {
                    UpdateSecrets(apiKey, clientId, clientSecret);
                    Logger?.LogInformation("Secret store updated.");
                    return true;
                }
                
                using var secretManager = SecretsManager.CreateStore();

                if (!Directory.Exists(appDataDirectory))
                {
                    Directory.CreateDirectory(appDataDirectory);
                }

                // A fresh key is generated each time this branch runs, so the store saved below
                // can only be read with the key file exported alongside it.
                secretManager.GenerateKey();

                secretManager.Set("env", env);
                secretManager.Set("apk", apiKey);
                secretManager.Set("cid", clientId);
                secretManager.Set("csc", clientSecret);
                // "did" and "inc" are written only here, never by UpdateSecrets.
                secretManager.Set("did", "AMS_SDK");
                secretManager.Set("inc", true.ToString());

                await secretManager.ExportKeyAsync(keyFilePath);
                secretManager.SaveStore(storeFilePath);

                Logger?.LogInformation(storeFilePath);
                Logger?.LogInformation("Secret store created at: " + storeFilePath);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, ex.Message);
                return false;
            }

            return true; 
        }

        /// <summary>
        /// Opens, decrypts, sets and saves the whole store on each call; without both files from
        /// InitializeSecrets the load throws and false is returned, which makes GetUserCode in
        /// IntegrationService throw when storing "dcd".
        /// </summary>
        internal static async Task<bool> SetKey(string key, string value)
        {
            try
            {
                using var ss = SecretsManager.LoadStore(storeFilePath);
                await ss.LoadKeyFromFileAsync(keyFilePath);
                ss.Set(key, value);
                ss.SaveStore(storeFilePath);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Failure is only logged, so callers receive whatever TryGetValue left in the out value
        /// and must check it themselves.
        /// </summary>
        internal static Task<string> GetValue(string key)
        {
            if (!TryGetValue(key, out string secretValue))
            {
                Logger?.LogWarning("Was not able to retrieve a secret from SecureStore!");
            }

            return Task.FromResult(secretValue);
        }

        /// <summary>
        /// Synchronous, using LoadKeyFromFile rather than the async variant, because C# async
        /// methods cannot take out parameters; checks run in the order key, store file, key file,
        /// each with its own warning, so the log shows which prerequisite was missing.
        /// </summary>
        internal static bool TryGetValue(string key, out string value)
        {
            // Out parameters must be assigned before any return; presetting gives each early
            // failure an empty string.
            value = string.Empty;

            if (string.IsNullOrWhiteSpace(key))
            {
                Logger?.LogWarning("Secret retrieve failed: Input key is null, empty or only whitespace");
                return false;
            }

            if (!File.Exists(storeFilePath))
            {
                Logger?.LogWarning("Secret retrieve failed: Secure store file not found, Path: {StoreFilePath}", storeFilePath);
                return false;
            }

            if (!File.Exists(keyFilePath))
            {
                Logger?.LogWarning("Secret retrieve failed: Decryption key file not found, Path: {KeyFilePath}", keyFilePath);
                return false;
            }
            
            try
            {
                using var ss = SecretsManager.LoadStore(storeFilePath);
                ss.LoadKeyFromFile(keyFilePath);

                var secretExists = ss.TryGetValue(key, out value);
                if (!secretExists)
                {
                    Logger?.LogWarning("Secret retrieve failed: Key not found in the secure store");
                }

                return secretExists;
            }
            catch (IOException ex)
            {
                // File-access failures get their own message, separate from every other exception
                // caught below.
                Logger?.LogError(ex, "Secret retrieve failed: File IO error when accessing store/key file");
                return false;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Secret retrieve failed: Unexpected error occurred");
                return false;
            }
        }

        internal static async Task<bool> KeyExists(string key)
        {
            bool exists = false;
            try
            {
                using var ss = SecretsManager.LoadStore(storeFilePath);
                await ss.LoadKeyFromFileAsync(keyFilePath);
                // Compares every stored key name case-insensitively, so asking for "UAT" matches a
                // stored "uat"; any load error leaves the result false.
                exists = !string.IsNullOrEmpty(ss.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.InvariantCultureIgnoreCase)));
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, ex.Message);
            }

            return exists;
        }

        /// <summary>
        /// Rewrites only the three credentials in the existing store using its current key file;
        /// env, did and inc keep their earlier values.
        /// </summary>
        private static void UpdateSecrets(string apiKey, string clientId, string clientSecret)
        {
            try
            {
                using var ss = SecretsManager.LoadStore(storeFilePath);
                ss.LoadKeyFromFile(keyFilePath);

                ss.Set("apk", apiKey);
                ss.Set("cid", clientId);
                ss.Set("csc", clientSecret);
                
                ss.SaveStore(storeFilePath);
            }
            catch(Exception ex)
            {
                // Logged and swallowed here, so InitializeSecrets cannot see the failure.
                Logger?.LogError(ex, ex.Message);
            }
            
        }
    }
}

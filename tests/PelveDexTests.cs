using System.Net.Http;
using System.Text;
using CaldeNor.Extensions;
using CaldeNor.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using static ObmeNo.Tests.PelveDexRunner;

namespace ObmeNo.Tests
{
    /// <summary>
    /// These tests share the per-user store folder and registry values, which is why test
    /// parallelization is disabled for the assembly.
    /// </summary>
    public class InitializeTests
    {
        [Fact]
        public void InitializeCreatesTheSecretStore()
        {
            FreshStore();

            Assert.Equal(0, Run("initialize -k key -c client -s secret"));

            var files = Directory.GetFiles(StoreFolder);
            Assert.Contains(files, f => f.EndsWith(".key"));
            Assert.Contains(files, f => f.EndsWith(".bin"));
        }

        [Fact]
        public void InitializeWithoutTheClientSecretFailsAndKeepsTheStoredCredentials()
        {
            FreshStore();
            // initialize exits 139 when a credential is missing.
            Assert.Equal(139, Run("initialize -k key -c client"));

            Initialize();
            var store = Directory.GetFiles(StoreFolder, "*.bin").Single();
            var stored = File.ReadAllBytes(store);
            // Empty credentials are rejected before the store is touched, so the .bin bytes stay
            // the same.
            Assert.Equal(139, Run("initialize -k \"\" -c \"\" -s \"\""));
            Assert.Equal(stored, File.ReadAllBytes(store));
        }

        [Fact]
        public void IsTokenValidWithNoTokenStoredExits141()
        {
            Initialize();

            // istokenvalid exits 141 when no token is stored.
            Assert.Equal(141, Run("istokenvalid"));
        }
    }

    public class CloudTests : IClassFixture<ObmeNoCloudFixture>
    {
        private readonly ObmeNoCloudFixture _cloud;

        public CloudTests(ObmeNoCloudFixture cloud)
        {
            _cloud = cloud;
        }

        [Fact]
        public void GetUserTokenSignsTheUserIn()
        {
            Login();

            Assert.Equal(0, Run("istokenvalid"));
        }

        [Fact]
        public void RefreshTokenStoresANewToken()
        {
            Initialize();
            // Before sign-in, refreshtoken exits 139.
            Assert.Equal(139, Run("refreshtoken"));

            Login();
            Assert.Equal(0, Run("refreshtoken"));
            // The stand-in takes each refresh token once: this one succeeds with the token the last call stored.
            Assert.Equal(0, Run("refreshtoken"));
            Assert.Equal(0, Run("istokenvalid"));
        }

        [Fact]
        public void UploadFilesPutsEachFileInTheStore()
        {
            Login();
            var files = new[] { NewFile(".stl"), NewFile(".obj") };

            Assert.Equal(0, Run($"uploadfiles -f \"{files[0]}\" \"{files[1]}\""));

            var stored = Directory.GetFiles(_cloud.Store).Select(File.ReadAllBytes).ToList();
            Assert.All(files, f => Assert.Contains(stored, s => s.SequenceEqual(File.ReadAllBytes(f))));
        }

        [Fact]
        public void UploadFilesFailsForAMissingFileOrWithoutLogin()
        {
            Login();
            Assert.Equal(140, Run($"uploadfiles -f \"{Path.Combine(Path.GetTempPath(), "missing.stl")}\""));

            // Initialize deletes the store and the tokens with it, so the same upload now fails
            // for want of sign-in.
            Initialize();
            Assert.Equal(140, Run($"uploadfiles -f \"{NewFile(".stl")}\""));
        }

        [Fact]
        public void CreateTreatmentSendsTheMappedTreatmentType()
        {
            Login();
            var crown = NewFile(".stl");
            var other = NewFile(".stl");

            Assert.Equal(0, Run($"createtreatment -f \"{crown}\" -t Crown"));
            Assert.Equal(0, Run($"createtreatment -f \"{other}\" -t Unmapped"));

            // The trailing comma pins the whole number: "8," would not match 80.
            Assert.Contains("\"TreatmentTypeId\":8,", _cloud.UploadRequestOf(crown));
            Assert.Contains("\"TreatmentTypeId\":100,", _cloud.UploadRequestOf(other));
        }

        [Fact]
        public async Task SdkImportsWithAGivenTokenAndReportsPrintJobStatus()
        {
            Initialize();
            var sdk = new ServiceCollection().AddObmeNoServices(SDKEnvironment.Development).BuildServiceProvider().GetRequiredService<IIntegrationService>();
            var files = new List<string> { NewFile(".ply"), NewFile(".stl") };

            var result = await sdk.ImportFiles(await SignInAtTheCloud(), files);

            foreach (var file in files)
            {
                var platformJobId = result.FileResults[file].PlatformJobId.Value;
                Assert.Contains(platformJobId, result.PlatformJobIds);
                Assert.Equal(Path.GetFileName(file), (await sdk.GetPrintJobStatus(platformJobId.ToString())).JobName);
            }
            Assert.Null(await sdk.GetPrintJobStatus(Guid.NewGuid().ToString()));

            // A caller that asks for no browser gets none, even where the Cloud Drive would open (which fails under Mono).
            using var command = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObmeNo\RaywareCloud\Command");
            // With the value removed, only the launch flags keep the browser closed. The finally
            // block restores it because the other cloud tests rely on it.
            command.DeleteValue("DontOpenCLD");
            try
            {
                Assert.NotNull(await sdk.ImportFiles(files, launchRayWareCloud: false));
                Assert.True(await sdk.UploadAndCreateDraftTreatment(files, launchDesignServices: false));
            }
            finally
            {
                command.SetValue("DontOpenCLD", "1");
                command.Flush();
            }
        }

        // A caller of the SDK that signed the user in by itself: the stand-in's device-code sign-in, over HTTP.
        private static async Task<string> SignInAtTheCloud()
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://localhost:5080/") };
            http.DefaultRequestHeaders.Add("x-api-key", "key");
            var deviceCode = JObject.Parse(await http.GetStringAsync("auth/device/user-code?clientId=client&deviceId=caller"))["deviceCode"];
            var body = new StringContent(new JObject { ["deviceCode"] = deviceCode }.ToString(), Encoding.UTF8, "application/json");
            var tokens = await (await http.PostAsync("auth/device/code", body)).Content.ReadAsStringAsync();
            return (string)JObject.Parse(tokens)["accessToken"];
        }
    }
}

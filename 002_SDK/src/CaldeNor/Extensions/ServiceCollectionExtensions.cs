using CaldeNor.Common.Options;
using CaldeNor.Interfaces;
using CaldeNor.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CaldeNor.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the SDK's services against the URLs of the given environment
        /// </summary>
        /// <param name="services">Service collection</param>
        /// <param name="environment">Environment whose URLs the SDK calls</param>
        /// <returns>The service collection</returns>
        public static IServiceCollection AddObmeNoServices(this IServiceCollection services, SDKEnvironment environment)
        {
            // The delegate runs when the options are first resolved, not at this call.
            services.Configure<ApiUrlOptions>(options =>
            {
                // Stored as the enum name, e.g. "Staging". IntegrationService hands this name to
                // SecureStoreService.
                options.Environment = environment.ToString();
                switch (environment)
                {
                    // Development points both URLs at the same local address.
                    case SDKEnvironment.Development:
                        options.APIBaseURL = "http://localhost:5080/";
                        options.CloudDriveBaseURL = "http://localhost:5080/";
                        break;
                    case SDKEnvironment.Staging:
                        options.APIBaseURL = "https://api.staging.obmeno.example/";
                        options.CloudDriveBaseURL = "https://drive.staging.obmeno.example/";
                        break;
                    // Production and any undefined enum value cast to SDKEnvironment land here.
                    default:
                        options.APIBaseURL = "https://api.obmeno.example/";
                        options.CloudDriveBaseURL = "https://drive.obmeno.example/";
                        break;
                }
            });

            // Registered as a singleton, so one IntegrationService and its APIService serve the
            // whole container. Its constructor also sets static SecureStoreService state.
            return services.AddSingleton<IIntegrationService, IntegrationService>();
        }
    }
}

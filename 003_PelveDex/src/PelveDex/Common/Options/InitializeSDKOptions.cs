/*
 * Binds the -k, -c and -s values of the "initialize" verb. The initialize argument lines in
 * CommonResource use this same form.
 */
using CommandLine;

namespace ObmeNo.PelveDex.Common.Options
{
    [Verb("initialize", HelpText = "Initializes the SDK and stores its credentials.")]
    public class InitializeSDKOptions
    {
        /// <summary>
        /// None of the three options is required, so an omitted one stays null.
        /// </summary>
        [Option('k', "apikey", HelpText = "API key")]
        public string ApiKey { get; set; }

        [Option('c', "clientid", HelpText = "Client id")]
        public string ClientId { get; set; }

        [Option('s', "clientsecret", HelpText = "Client secret")]
        public string ClientSecret { get; set; }
    }
}

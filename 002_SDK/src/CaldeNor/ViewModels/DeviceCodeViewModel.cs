/*
 * Carries the device-code response that GetDeviceCode deserializes with Json.NET; it stays null
 * when that request fails.
 */
namespace CaldeNor.ViewModels
{
    internal class DeviceCodeViewModel
    {
        public string DeviceCode { get; set; }

        public string Usercode { get; set; }

        internal string VerificationUri { get; set; }

        public string VerificationUriComplete { get; set; }

        public int ExpiresIn { get; set; }

        public int interval { get; set; }
    }
}

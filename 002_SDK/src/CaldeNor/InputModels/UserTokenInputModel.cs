namespace CaldeNor.InputModels
{
    /// <summary>
    /// These lower-case names become the JSON keys of the device-code token request exactly as
    /// written.
    /// </summary>
    public class UserTokenInputModel
    {
        public string deviceCode { get; set; }
        public string deviceId { get; set; }
        public string clientId { get; set; }
    }
}

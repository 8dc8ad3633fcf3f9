/*
 * Holds a client id and a device id as two settable strings.
 */
namespace CaldeNor.InputModels
{
    public class DeviceCodeInputModel
    {
        public string clientId { get; set; }
        public string deviceId { get; set; }
    }
}

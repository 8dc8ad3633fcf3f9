namespace CaldeNor.Extensions
{
    /// <summary>
    /// Any value other than Development or Staging gets the production URLs when the services are
    /// registered.
    /// </summary>
    public enum SDKEnvironment
    {
        Development,
        Staging,
        Production
    }
}

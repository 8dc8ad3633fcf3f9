namespace CaldeNor.Common.Options
{
    /// <summary>
    /// Filled per environment when the services are registered. APIBaseURL must end with '/',
    /// because several requests append their path to it directly.
    /// </summary>
    public class ApiUrlOptions
    {
        /// <summary>
        /// Base URL of the ObmeNo cloud API, ending with '/'
        /// </summary>
        public string APIBaseURL { get; set; }

        /// <summary>
        /// URL of the ObmeNo Cloud Drive, opened after an upload
        /// </summary>
        public string CloudDriveBaseURL { get; set; }

        /// <summary>
        /// Name of the SDKEnvironment these URLs belong to
        /// </summary>
        public string Environment { get; set; }
    }
}

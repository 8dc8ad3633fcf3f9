using Newtonsoft.Json;

namespace CaldeNor.ViewModels
{
    /// <summary>
    /// The JsonProperty strings, not the C# names, must match the incoming keys, so properties can
    /// be renamed but the attribute strings cannot. Numeric members are non-nullable: a missing key
    /// leaves the default 0, and a JSON null makes deserialization fail. PlatformId is a string,
    /// unlike the Guid job ids elsewhere.
    /// </summary>
    public class PrintJobStatusViewModel
    {
        /// <summary>
        /// Gets or sets the device ID.
        /// </summary>
        [JsonProperty("DEVICE_ID")]
        public string DeviceId { get; set; }
        /// <summary>
        /// Gets or sets the platform job ID.
        /// </summary>
        [JsonProperty("PLATFORM_ID")]
        public string PlatformId { get; set; }

        /// <summary>
        /// Gets or sets the job name.
        /// </summary>
        [JsonProperty("PRINT_NAME")]
        public string JobName { get; set; }

        /// <summary>
        /// Gets or sets the material name.
        /// </summary>
        [JsonProperty("RESIN_NAME")]
        public string Material { get; set; }

        /// <summary>
        /// Gets or sets the job status ID.
        /// </summary>
        [JsonProperty("JOB_STATUS_ID")]
        public int JobStatusId { get; set; }

        /// <summary>
        /// Gets or sets the job status.
        /// </summary>
        [JsonProperty("JOB_STATUS")]
        public string JobStatus { get; set; }

        /// <summary>
        /// Gets or sets the job completion percentage
        /// </summary>
        [JsonProperty("PERCENT_COMPLETE")]
        public decimal PercentComplete { get; set; }

        /// <summary>
        /// Gets or sets the job total minutes
        /// </summary>
        [JsonProperty("PRINT_TOTAL_MINUTES")]
        public int PrintTotalMinutes { get; set; }

        /// <summary>
        /// Gets or sets the job remaining minutes
        /// </summary>
        [JsonProperty("PRINT_REMAINING_MINUTES")]
        public int PrintRemainingMinutes { get; set; }

        /// <summary>
        /// Gets or sets the status timestamp
        /// </summary>
        [JsonProperty("TIMESTAMP")]
        public long Timestamp { get; set; }
    }
}

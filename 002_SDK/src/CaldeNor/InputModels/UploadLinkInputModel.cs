namespace CaldeNor.InputModels
{
    /// <summary>
    /// Sent as JSON to file/upload. A null TreatmentTypeId is written as null, not omitted, under
    /// Newtonsoft's default settings.
    /// </summary>
    public class UploadLinkInputModel
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public int? TreatmentTypeId { get; set; }
        public string TreatmentFileType { get; set; }
        public string Patient { get; set; }
        public string ExternalCaseId { get; set; }
    }
}

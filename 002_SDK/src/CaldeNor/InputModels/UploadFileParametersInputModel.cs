namespace CaldeNor.InputModels
{
    /// <summary>
    /// The defaults apply when the caller sets nothing. The import methods forward only
    /// TreatmentTypeId, TreatmentFileType, Patient and ExternalCaseId to the upload-link request.
    /// </summary>
    public class UploadFileParametersInputModel
    {
        /// <summary>
        /// Identifies the printer platform for this job
        /// </summary>
        public int PrinterPlatformId { get; set; } = 3;

        /// <summary>
        /// Identifies the treatment type for this job
        /// </summary>
        public int TreatmentTypeId { get; set; } = 100;

        /// <summary>
        /// The type of the treatment's files
        /// </summary>
        public string TreatmentFileType { get; set; }

        /// <summary>
        /// The patient of the treatment
        /// </summary>
        public string Patient { get; set; }

        /// <summary>
        /// The case id in the program that sends the files
        /// </summary>
        public string ExternalCaseId { get; set; }

        /// <summary>
        /// Identifies the resin profile to use for this job
        /// </summary>
        public string ResinId { get; set; } = "3013";

        /// <summary>
        /// Identifies the layer thickness (in microns) to use for this job
        /// </summary>
        public int LayerThicknessId { get; set; } = 3;

        /// <summary>
        /// Title to assign to the job
        /// </summary>
        public string Title { get; set; } = "Test Title";

        /// <summary>
        /// A vertical offset in mm that gets added to the zvalues when slicing is performed
        /// </summary>
        public int SliceOffset { get; set; } = 0;

        /// <summary>
        /// Additional file preparation parameters for this job
        /// </summary>
        public FileProcessParametersInputModel Parameters { get; set; } = new FileProcessParametersInputModel();

        /// <summary>
        /// The treatment application type.  For future use.
        /// </summary>
        public int TreatmentApplianceType { get; set; } = 0;
    }
}

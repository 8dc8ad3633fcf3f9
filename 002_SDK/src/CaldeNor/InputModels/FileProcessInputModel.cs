namespace CaldeNor.InputModels
{
    public class FileProcessInputModel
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
        /// A vertical offset in mm that gets added to the zvalues when slicing is performed. (Used for connecting
        /// previously-sliced geometry to newly-uploaded geometry while splicing a part).
        /// </summary>
        public int SliceOffset { get; set; } = 0;

        /// <summary>
        /// The Inbox File guid that was submitted (Currently Not used)
        /// </summary>
        public List<string> InboxFileGuids { get; set; }

        /// <summary>
        /// Additional file preparation parameters for this job.
        /// </summary>
        public FileProcessParametersInputModel Parameters { get; set; }

        /// <summary>
        /// The treatment application type.  For future use.
        /// </summary>
        public int TreatmentApplianceType { get; set; } = 0;

        /// <summary>
        /// File Process Constructor
        /// </summary>
        /// <param name="uploadFileParameters">The Upload file options</param>
        public FileProcessInputModel(UploadFileParametersInputModel uploadFileParameters = null)
        {
            // Without upload options every default below stays, and Parameters gets a fresh
            // default set.
            if (uploadFileParameters == null)
            {
                Parameters = new FileProcessParametersInputModel();
                return;
            }

            // Every field is taken from the upload options, including Parameters. InboxFileGuids
            // is not copied, so it stays null on both paths.
            SliceOffset = uploadFileParameters.SliceOffset;
            Parameters = uploadFileParameters.Parameters;
            PrinterPlatformId = uploadFileParameters.PrinterPlatformId;
            TreatmentTypeId = uploadFileParameters.TreatmentTypeId;
            TreatmentApplianceType = uploadFileParameters.TreatmentApplianceType;
            ResinId = uploadFileParameters.ResinId;
            LayerThicknessId = uploadFileParameters.LayerThicknessId;
            Title = uploadFileParameters.Title;
        }
    }
}

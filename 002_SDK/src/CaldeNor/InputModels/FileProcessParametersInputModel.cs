/*
 * Job preparation settings: both flags default to true and Orientation to 0 unless overwritten.
 */
namespace CaldeNor.InputModels
{
    public class FileProcessParametersInputModel
    {
        public bool AutoMeshRepair { get; set; } = true;
        public bool GenerateSupports { get; set; } = true;
        public int Orientation { get; set; } = 0;
    }
}

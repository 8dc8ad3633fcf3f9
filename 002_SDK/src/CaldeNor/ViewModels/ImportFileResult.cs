/*
 * One per-file outcome within FileProcessViewModel.FileResults; PlatformJobId is nullable, so a
 * result may carry no job id.
 */
using System;

namespace CaldeNor.ViewModels
{
    public class ImportFileResult
    {
        public string FileName { get; set; }

        public long FileSize { get; set; }

        public bool FileImported { get; set; }

        public Guid? PlatformJobId { get; set; }

        public string ErrorMessage { get; set; }
    }
}

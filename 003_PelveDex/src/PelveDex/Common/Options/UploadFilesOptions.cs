/*
 * Binds the "uploadfiles" verb. -f or --files is required and takes one or more paths.
 */
using CommandLine;

namespace ObmeNo.PelveDex.Common.Options
{
    [Verb("uploadfiles", HelpText = "Uploads files to the ObmeNo Cloud Drive.")]
    public class UploadFilesOptions
    {
        [Option('f', "files", Required = true, HelpText = "Files to upload")]
        public IEnumerable<string> Files { get; set; }
    }
}

/*
 * Declares the arguments of the "createtreatment" verb for CommandLineParser.
 * ObmeNoAPIService.CreateDraftTreatment maps TreatmentType to an id and copies the other values
 * into the upload parameters.
 */
using CommandLine;

namespace ObmeNo.PelveDex.Common.Options
{
    [Verb("createtreatment", HelpText = "Uploads files and creates a draft treatment with them.")]
    public class CreateTreatmentOptions
    {
        /// <summary>
        /// Takes one or more paths after -f or --files. The parser rejects the verb when none are
        /// given.
        /// </summary>
        [Option('f', "files", Required = true, HelpText = "Files of the treatment")]
        public IEnumerable<string> Files { get; set; }

        [Option('t', "treatmenttype", Required = true, HelpText = "Treatment type")]
        public string TreatmentType { get; set; }

        [Option("treatmentfiletype", HelpText = "Treatment file type")]
        public string TreatmentFileType { get; set; }

        [Option("patient", HelpText = "Patient")]
        public string Patient { get; set; }

        [Option("externalcaseid", HelpText = "Case id in the program that sends the files")]
        public string ExternalCaseId { get; set; }
    }
}

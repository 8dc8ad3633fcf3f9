/*
 * Declares the "istokenvalid" command-line verb, which takes no options.
 */
using CommandLine;

namespace ObmeNo.PelveDex.Common.Options
{
    [Verb("istokenvalid", HelpText = "Checks whether the stored user token is valid.")]
    public class IsTokenValidOptions
    {
    }
}

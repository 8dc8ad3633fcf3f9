/*
 * Declares the "authenticate" command-line verb, which takes no options.
 */
using CommandLine;

namespace ObmeNo.PelveDex.Common.Options
{
    [Verb("authenticate", HelpText = "Starts the sign-in of the user and shows the device code.")]
    public class AuthenticateOptions
    {
    }
}

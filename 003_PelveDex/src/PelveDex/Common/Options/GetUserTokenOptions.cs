/*
 * Declares the "getusertoken" command-line verb, which takes no options.
 */
using CommandLine;

namespace ObmeNo.PelveDex.Common.Options
{
    [Verb("getusertoken", HelpText = "Waits for the user to sign in and stores the user's token.")]
    public class GetUserTokenOptions
    {
    }
}

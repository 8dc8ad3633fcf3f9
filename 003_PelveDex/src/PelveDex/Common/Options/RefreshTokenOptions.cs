/*
 * Declares the "refreshtoken" command-line verb, which takes no options.
 */
using CommandLine;

namespace ObmeNo.PelveDex.Common.Options
{
    [Verb("refreshtoken", HelpText = "Gets a new user token with the stored refresh token.")]
    public class RefreshTokenOptions
    {
    }
}

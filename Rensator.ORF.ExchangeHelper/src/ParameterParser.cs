using System.Text.RegularExpressions;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Validates a set of parameters from a command line, storing them into
    /// an instance of the Parameters class.
    /// </summary>
    class ParameterParser
    {
        /// <summary>
        /// Parses the parameters, returning an error description in case
        /// validation fails.
        /// </summary>
        /// <param name="args">Represents the parameters as an array of
        /// strings.</param>
        /// <param name="parameters">Receives the valid and converted
        /// parameters.
        /// </param>
        /// <param name="errorMessage">Receives an error message description
        /// in the instance validation fails.</param>
        /// <returns><b>true</b> if the parameters are valid and converted or
        /// <b>false</b> if they are found to be invalid.</returns>
        public static bool Parse(string[] args, Parameters parameters,
            out string errorMessage)
        {   // no errors
            // The result is written into the caller's Parameters object. On failure, Actions keeps
            // its previous value.
            errorMessage = "";
            bool actionFound = false;

            // by default do not output the result for ORF
            parameters.OutputForORF = false;

            // check for the empty set
            if (args.Length == 0)
            {
                // No arguments at all means Help, and parsing succeeds.
                parameters.Actions = ToolActions.Help;
                return true;
            }

            // The output flag is accepted before or after the action: "-o -s" and "/s --outputORF"
            // both select Status with ORF output. Every switch accepts -, -- or /, a long or short
            // name, in any case.
            int paramsPtr = 0;
            // see if the first item is the output for ORF flag
            if (Regex.IsMatch(args[0], "^((--?)|/)(outputORF|o)$",
                RegexOptions.IgnoreCase))
            {   // indicate the result must be output for ORF
                parameters.OutputForORF = true;

                // advance pointer to action
                paramsPtr = 1;
            }
            else if (args.Length >= 2)
            {   // check for the output for ORF flag again, at the second position
                // The flag is second here, so the action is still read from args[0]. Any arguments
                // beyond those examined are ignored.
                parameters.OutputForORF = Regex.IsMatch(args[1],
                    "^((--?)|/)(outputORF|o)$", RegexOptions.IgnoreCase);
            }

            // the output flag alone carries no action
            if (paramsPtr >= args.Length)
            {
                // Only the output flag was given, so there is no action to run.
                errorMessage = "Missing or invalid parameters.";
                return false;
            }

            // act on action
            if (Regex.IsMatch(args[paramsPtr], "^((--?)|/)(help|h)$",
                RegexOptions.IgnoreCase))
            {
                actionFound = true;
                parameters.Actions = ToolActions.Help;
            }

            // Each pattern is anchored and the names differ, so at most one of these tests
            // matches.
            if (Regex.IsMatch(args[paramsPtr], "^((--?)|/)(install|i)$",
                RegexOptions.IgnoreCase))
            {
                actionFound = true;
                parameters.Actions = ToolActions.Install;
            }

            if (Regex.IsMatch(args[paramsPtr], "^((--?)|/)(uninstall|u)$",
                RegexOptions.IgnoreCase))
            {
                actionFound = true;
                parameters.Actions = ToolActions.Uninstall;
            }

            if (Regex.IsMatch(args[paramsPtr], "^((--?)|/)(status|s)$",
                RegexOptions.IgnoreCase))
            {
                actionFound = true;
                parameters.Actions = ToolActions.Status;
            }

            if (Regex.IsMatch(args[paramsPtr], "^((--?)|/)(getreplaydirectory|gr)$",
                RegexOptions.IgnoreCase))
            {
                actionFound = true;
                parameters.Actions = ToolActions.GetReplayDirectoryPath;
            }

            if (Regex.IsMatch(args[paramsPtr], "^((--?)|/)(gethealthmonitoring|ghm)$",
                RegexOptions.IgnoreCase))
            {
                actionFound = true;
                parameters.Actions = ToolActions.GetHealthMonitoringMailboxAddresses;
            }

            if (Regex.IsMatch(args[paramsPtr], "^((--?)|/)(updatehealthmonitoring|uhm)$",
                RegexOptions.IgnoreCase))
            {
                actionFound = true;
                parameters.Actions = ToolActions.UpdateHealthMonitoringMailboxAddresses;
            }

            if (!actionFound)
            {
                // An unrecognized action, such as a second output flag, makes Parse return false.
                errorMessage = "Missing or invalid parameters.";
            }

            return errorMessage == "";
        }
    }
}

/*
 * Turns the tool's single command-line argument into a Command, or into an error message when it
 * can't. Exactly one argument is accepted: a status switch, or a bind/unbind switch of the form
 * switch:direction:serverID. A leading L selects the legacy sink ProgID. The method returns true
 * only when the message stays empty, and command is set to null on any error.
 */
namespace Rensator.ORF.IisBindingHelper
{
  using System;

  using System.Text.RegularExpressions;

  internal sealed class ParameterParser
  {
    public static bool Parse(string[] args, out Command command, out string errorMessage)
    {
      command = null;
      errorMessage = string.Empty; // No error at this moment

      if (args.Length == 0)
      {
        errorMessage = "This tool is a part of ORF and cannot be started directly.";
      }
      else if (args.Length > 1)
      {
        errorMessage = "Unexpected number of parameters.";
      }

      // Guarded so that args[0] is read only when exactly one argument exists.
      if (errorMessage == string.Empty)
      {
        if (Regex.IsMatch(args[0], @"^-(l?status|l?s)$", RegexOptions.IgnoreCase))
        {
          command = new CommandGetStatus();
          command.UseLegacySmtpModuleProgID = args[0].StartsWith("-L", StringComparison.OrdinalIgnoreCase);
        }

        if (Regex.IsMatch(args[0], @"^-(l?bind|l?b|l?unbind|l?u):*", RegexOptions.IgnoreCase))
        {
          // Example: "-lb:I:1" splits into three parts and yields a legacy inbound bind on server
          // 1. "-bind" alone has one part and is rejected. Any direction other than I, ignoring
          // case, means outbound.
          string[] pair = args[0].Split(':');
          if (pair.Length == 3)
          {
            if (Regex.IsMatch(args[0], @"^-(l?bind|l?b):*", RegexOptions.IgnoreCase))
            {
              command = new CommandBindToVirtualServer();
            }
            else
            {
              command = new CommandUnbindFromVirtualServer();
            }

            command.UseLegacySmtpModuleProgID = args[0].StartsWith("-L", StringComparison.OrdinalIgnoreCase);
            (command as CommandBindingTypeCommand).Direction = (pair[1].Equals("I", StringComparison.OrdinalIgnoreCase) ? CommandBindDirection.Inbound : CommandBindDirection.Outbound);
            int serverID = 0;
            if (int.TryParse(pair[2], out serverID))
            {
              (command as CommandBindingTypeCommand).SmtpVirtualServerID = serverID;
            }
            else
            {
              errorMessage = string.Format("Malformed SMTP Virtual Server ID \"{0}\" for binding or unbinding command.", pair[2]);
            }
          }
          else
          {
            errorMessage = string.Format("Invalid number of arguments in parameter \"{0}\".", args[0]);
          }
        }
      }

      if ((errorMessage == string.Empty) && (command == null))
      {
        errorMessage = string.Format("Unknown parameter \"{0}\".", args[0]);
      }

      if (errorMessage != string.Empty)
      {
        command = null;
      }

      return errorMessage == string.Empty;
    } // Parse
  }
}

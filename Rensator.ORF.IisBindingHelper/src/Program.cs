/*
 * Command-line entry point: parses the argument, builds a BindingManager for the chosen sink
 * ProgID, runs the command and reports the result through the exit code. Status results and
 * binding failures are written to standard output as one Base64 line of UTF-8 text. Parameter
 * errors and unknown commands are printed as plain "ERROR:" text. Main catches anything that Run
 * doesn't and reports it as a general error.
 */
namespace Rensator.ORF.IisBindingHelper
{
  using System;
  using System.Text;

  /// <summary>
  /// Values follow enum order: 0 for success, 1 for bad arguments, 2 for a general failure, 3 for a
  /// failure inside a command.
  /// </summary>
  internal enum ToolExitCodes
  {
    Ok = 0,
    ParameterError,
    GeneralError,
    BindingError
  }

  internal class Program
  {
    private BindingManager GetBindingManager(bool useLegacySmtpModuleProgID)
    {
      if (useLegacySmtpModuleProgID)
      {
        return new BindingManager(BindingManagerConstants.LegacySmtpModuleBindingProgID);
      }
      else
      {
        return new BindingManager(BindingManagerConstants.CurrentSmtpModuleBindingProgID);
      }
    } // GetBindingManager

    private void ExecuteCommandGetStatus(CommandGetStatus command)
    {
      BindingManager bindingManager = GetBindingManager(command.UseLegacySmtpModuleProgID);
      bindingManager.Refresh();

      // Four lines per server: ID, name, then Yes or No for inbound and outbound, e.g. "1",
      // "Default", "Yes", "No". The whole text, including its line breaks, is Base64-encoded into
      // one output line.
      StringBuilder builder = new StringBuilder();
      foreach (SmtpVirtualServer server in bindingManager.Servers)
      {
        builder.AppendLine(server.ID.ToString());
        builder.AppendLine(server.Name);
        builder.AppendLine((server.BoundsForInbound ? "Yes" : "No"));
        builder.AppendLine((server.BoundsForOutbound ? "Yes" : "No"));
      }

      byte[] utfBytes = System.Text.Encoding.UTF8.GetBytes(builder.ToString());
      Console.WriteLine(Convert.ToBase64String(utfBytes));
    } // ExecuteCommandGetStatus

    private void ExecuteBindingTypeCommand(CommandBindingTypeCommand command)
    {
      BindingManager bindingManager = GetBindingManager(command.UseLegacySmtpModuleProgID);
      // Refresh loads the cache before the change, so the bind and unbind methods can update a
      // cached server instead of reloading everything.
      bindingManager.Refresh();

      if (command is CommandBindToVirtualServer)
      {
        if (command.Direction == CommandBindDirection.Inbound)
        {
          bindingManager.InboundBindToServer(command.SmtpVirtualServerID);
        }
        else
        {
          bindingManager.OutboundBindToServer(command.SmtpVirtualServerID);
        }
      } // if

      if (command is CommandUnbindFromVirtualServer)
      {
        if (command.Direction == CommandBindDirection.Inbound)
        {
          bindingManager.InboundUnbindFromServer(command.SmtpVirtualServerID);
        }
        else
        {
          bindingManager.OutboundUnbindFromServer(command.SmtpVirtualServerID);
        }
      } // if
    } // ExecuteBindingTypeCommand

    private int Run(string[] args)
    {
      int exitCode = (int)ToolExitCodes.Ok;

      Command command;
      string errorMessage;
      if (ParameterParser.Parse(args, out command, out errorMessage))
      {
        try
        {
          if (command is CommandGetStatus)
          {
            ExecuteCommandGetStatus(command as CommandGetStatus);
          }
          else if (command is CommandBindingTypeCommand)
          {
            ExecuteBindingTypeCommand(command as CommandBindingTypeCommand);
          }
          else
          {
            Console.WriteLine("ERROR: Unknown command.");
            exitCode = (int)ToolExitCodes.GeneralError;
          }
        }
        catch (Exception e)
        {
          // Any exception from a command ends as a binding error. This includes COM failures from
          // the binding store and a non-numeric IIS entry name.
          exitCode = (int)ToolExitCodes.BindingError;
          string exceptionMessage;
          if (e is System.Runtime.InteropServices.COMException)
          {
            // The HRESULT is printed as eight hex digits, so an ErrorCode of -2147467259 appears
            // as 0x80004005. Trailing line breaks are trimmed from the message.
            exceptionMessage = string.Format("COM error 0x{0:x8}: \"{1}\".", (e as System.Runtime.InteropServices.COMException).ErrorCode, e.Message.TrimEnd(new char[] { '\r', '\n' }));
          }
          else
          {
            exceptionMessage = string.Format("Exception {0}, message: \"{1}\".", e.GetType().Name, e.Message.TrimEnd(new char[] { '\r', '\n' }));
          }

          byte[] utfBytes = System.Text.Encoding.UTF8.GetBytes(exceptionMessage);
          Console.WriteLine(Convert.ToBase64String(utfBytes));
        }
      }
      else
      {
        Console.WriteLine("ERROR: " + errorMessage);
        exitCode = (int)ToolExitCodes.ParameterError;
      }

      return exitCode;
    } // Run

    private static void Main(string[] args)
    {
      int exitCode = (int)ToolExitCodes.Ok;
      try
      {
        Program program = new Program();
        exitCode = program.Run(args);
      }
      catch (Exception e)
      {
        // Reached only for exceptions outside Run's own handler, such as during parsing. This text
        // is not Base64-encoded and includes the stack trace.
        Console.WriteLine(string.Format("ERROR: Type {0}, message: {1}\r\n{2}", e.GetType().Name, e.Message, e.StackTrace));
        exitCode = (int)ToolExitCodes.GeneralError;
      }

      // Set rather than returned, since Main is void.
      Environment.ExitCode = exitCode;
    } // Main
  }
}

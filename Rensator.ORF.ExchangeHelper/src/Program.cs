/*
 * Command-line entry point: it parses arguments, dispatches one action and sets the process exit
 * code to Ok or Error. Each action except Help creates an Application, calls Initialize, performs
 * its operation and calls Uninitialize in a finally. Errors from the operation's out parameter or
 * from a caught exception collect in a single errorMessage string, and an empty string at the end
 * means success. The outputForORF flag switches both results and errors from readable console text
 * to a single base64 line of UTF-8 text.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Rensator.ORF.ExchangeHelper
{
	public sealed class Program
	{
		/// <summary>
		/// In ORF mode the error is written to standard output base64-encoded with no ERROR prefix,
		/// so only the exit code distinguishes it from a success payload.
		/// </summary>
		private void LogError (string errorMessage, bool outputForORF)
		{
			if (outputForORF)
			{
				// Output the error in base64 encoding to STDOUT
				byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes (errorMessage);
				Console.WriteLine (Convert.ToBase64String (utf8Bytes));
			}
			else
				Console.WriteLine ("ERROR: " + errorMessage);
		}

		/// <summary>
		/// The help text comes from resources; a non-empty message is printed before it and
		/// followed by a blank line.
		/// </summary>
		private void DisplayHelp (string optionalErrorMessage)
		{
			if (!string.IsNullOrEmpty (optionalErrorMessage))
				Console.WriteLine ("ERROR: " + optionalErrorMessage + "\r\n");

			Console.WriteLine (Properties.Resources.HelpPage2);
		}

		private void DisplayHelp ()
		{
			DisplayHelp (string.Empty);
		}

		/// <summary>
		/// Returns a notice that starts with two CRLFs, ready to append to a success sentence, or
		/// an empty string for None.
		/// </summary>
		private string GetExchangeServiceRestartNotice (ExchangeService servicesToBeRestarted)
		{
			string extraLine = string.Empty;

			if (servicesToBeRestarted == ExchangeService.HubTransport)
				extraLine = "\r\n\r\nNote that the MSExchangeTransport service has to be restarted to complete the\r\noperation.";
			if (servicesToBeRestarted == ExchangeService.FrontEndTransport)
				extraLine = "\r\n\r\nNote that the MSExchangeFrontEndTransport service has to be restarted to\r\ncomplete the operation.";
			if (servicesToBeRestarted == ExchangeService.Both)
				extraLine = "\r\n\r\nNote that the MSExchangeTransport and MSExchangeFrontEndTransport services have\r\nto be restarted to complete the operation.";

			return extraLine;
		}

		/// <summary>
		/// The success sentence prints only in readable mode; in ORF mode a successful install
		/// writes nothing and reports only through the exit code.
		/// </summary>
		private ToolExitCodes DoInstall (bool outputForORF)
		{
			string errorMessage = string.Empty;

			// The agent binaries lie beside the executable, wherever the tool is started from.
			string assemblyPath = Path.GetDirectoryName (System.Reflection.Assembly.GetExecutingAssembly ().Location);
			try
			{
				// Uninitialize runs in the inner finally before the using block disposes app, so
				// teardown happens in that order even when the operation throws.
				using (Application app = new Application ())
				{
					app.Initialize ();

					try
					{
						ExchangeService servicesToBeRestarted;
						if (app.InstallORFAgent (assemblyPath, out errorMessage, out servicesToBeRestarted))
						{
							if (!outputForORF)
								Console.WriteLine ("ORF Transport Agents for Exchange were installed and enabled successfully." + GetExchangeServiceRestartNotice (servicesToBeRestarted));
						}
					}
					finally
					{
						app.Uninitialize ();
					}
				}
			}
			catch (Exception ex)
			{
				// A caught exception replaces any message the operation already returned, adding
				// the exception type and stack trace.
				errorMessage = string.Format ("Unexpected error while installing or enabling ORF Transport Agents.\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
					ex.GetType ().Name,
					ex.Message,
					ex.StackTrace);
			}

			if (errorMessage != string.Empty)
				LogError (errorMessage, outputForORF);

			// Success is judged only by errorMessage being empty, not by the operation's return
			// value.
			return errorMessage == string.Empty ? ToolExitCodes.Ok : ToolExitCodes.Error;
		}

		/// <summary>
		/// Follows the same pattern as DoInstall without an assembly path; in ORF mode success
		/// prints nothing.
		/// </summary>
		private ToolExitCodes DoUninstall (bool outputForORF)
		{
			string errorMessage = string.Empty;

			try
			{
				using (Application app = new Application ())
				{
					app.Initialize ();

					try
					{
						ExchangeService servicesToBeRestarted;
						if (app.UninstallORFAgent (out errorMessage, out servicesToBeRestarted))
						{
							if (!outputForORF)
								Console.WriteLine ("ORF Transport Agents for Exchange were uninstalled successfully." + GetExchangeServiceRestartNotice (servicesToBeRestarted));
						}
					}
					finally
					{
						app.Uninitialize ();
					}
				}
			}
			catch (Exception ex)
			{
				errorMessage = string.Format ("Unexpected error while uninstalling ORF Transport Agents.\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
					ex.GetType ().Name,
					ex.Message,
					ex.StackTrace);
			}

			if (errorMessage != string.Empty)
				LogError (errorMessage, outputForORF);

			return errorMessage == string.Empty ? ToolExitCodes.Ok : ToolExitCodes.Error;
		}

		/// <summary>
		/// ORF mode emits six CRLF-separated fields, all base64-encoded with no trailing newline:
		/// identity, Installed or NotInstalled, and Enabled or NotEnabled, first for the SMTP
		/// receive agent and then for the routing agent. Readable mode shows identity and enabled
		/// state only for installed agents.
		/// </summary>
		private void WriteORFAgentStatus (ORFAgentProperties smtpReceiveAgentProps, ORFAgentProperties routingAgentProps, bool outputForORF)
		{
			if (outputForORF)
			{
				// Build output string
				StringBuilder outputString = new StringBuilder ();

				outputString.Append (smtpReceiveAgentProps.Identity);
				outputString.Append ("\r\n");
				outputString.Append (smtpReceiveAgentProps.Installed ? "Installed" : "NotInstalled");
				outputString.Append ("\r\n");
				outputString.Append (smtpReceiveAgentProps.Enabled ? "Enabled" : "NotEnabled");
				outputString.Append ("\r\n");
				outputString.Append (routingAgentProps.Identity);
				outputString.Append ("\r\n");
				outputString.Append (routingAgentProps.Installed ? "Installed" : "NotInstalled");
				outputString.Append ("\r\n");
				outputString.Append (routingAgentProps.Enabled ? "Enabled" : "NotEnabled");

				// Encode output to base64 and send it to STDOUT
				byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes (outputString.ToString ());
				Console.WriteLine (Convert.ToBase64String (utf8Bytes));
			}
			else
			{
				Console.WriteLine ("ORF SMTP Receive Agent");
				Console.WriteLine ("======================");

				if (smtpReceiveAgentProps.Installed)
				{
					Console.WriteLine ("  Identity   : {0}", smtpReceiveAgentProps.Identity);
					Console.WriteLine ("  Installed  : Yes");
					Console.WriteLine ("  Enabled    : {0}", smtpReceiveAgentProps.Enabled ? "Yes" : "No");
				}
				else
					Console.WriteLine ("  The ORF SMTP Receive Agents for Exchange are NOT installed.");

				Console.WriteLine ("");
				Console.WriteLine ("ORF Routing Agent");
				Console.WriteLine ("=================");

				if (routingAgentProps.Installed)
				{
					Console.WriteLine ("  Identity   : {0}", routingAgentProps.Identity);
					Console.WriteLine ("  Installed  : Yes");
					Console.WriteLine ("  Enabled    : {0}", routingAgentProps.Enabled ? "Yes" : "No");
				}
				else
				{
					Console.WriteLine ("  The ORF Routing Agent for Exchange is NOT installed.\r\n\r\n  This does not necessarily indicate a problem. Under Exchange 2013 Client\r\n  Access Server, the Routing Agent should not be installed. However, it should\r\n  be installed under all other Exchange versions and roles.\r\n");
				}
			}
		}

		/// <summary>
		/// Status is written only when GetORFAgentStatus returns true; otherwise its errorMessage
		/// is logged.
		/// </summary>
		private ToolExitCodes DoStatus (bool outputForORF)
		{
			string errorMessage = string.Empty;

			try
			{
				using (Application app = new Application ())
				{
					app.Initialize ();

					try
					{
						ORFAgentProperties smtpReceiveAgentProps;
						ORFAgentProperties routingAgentProps;
						if (app.GetORFAgentStatus (out smtpReceiveAgentProps, out routingAgentProps, out errorMessage))
							WriteORFAgentStatus (smtpReceiveAgentProps, routingAgentProps, outputForORF);
					}
					finally
					{
						app.Uninitialize ();
					}
				}
			}
			catch (Exception ex)
			{
				errorMessage = string.Format ("Unexpected error while getting the status of ORF Transport Agents.\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
					ex.GetType ().Name,
					ex.Message,
					ex.StackTrace);
			}

			if (errorMessage != string.Empty)
				LogError (errorMessage, outputForORF);

			return errorMessage == string.Empty ? ToolExitCodes.Ok : ToolExitCodes.Error;
		}

		private ToolExitCodes DoGetReplayDirectoryPath (bool outputForORF)
		{
			string errorMessage = string.Empty;

			try
			{
				using (Application app = new Application ())
				{
					app.Initialize ();

					try
					{
						string path;
						if (app.GetReplayDirectoryPath (out path, out errorMessage))
						{
							// An empty path encodes to an empty base64 string, so ORF mode then
							// prints a blank line.
							if (outputForORF)
							{
								// Encode output to base64 and send it to STDOUT
								byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes (path);
								Console.WriteLine (Convert.ToBase64String (utf8Bytes));
							}
							else
								Console.WriteLine ("Replay Directory path: " + path);
						}
					}
					finally
					{
						app.Uninitialize ();
					}
				}
			}
			catch (Exception ex)
			{
				errorMessage = string.Format ("Unexpected error while getting the Exchange Replay Directory path.\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
					ex.GetType ().Name,
					ex.Message,
					ex.StackTrace);
			}

			if (errorMessage != string.Empty)
				LogError (errorMessage, outputForORF);

			return errorMessage == string.Empty ? ToolExitCodes.Ok : ToolExitCodes.Error;
		}

		private ToolExitCodes DoGetHealthMonitoringMailboxAddresses (bool outputForORF)
		{
			string errorMessage = string.Empty;

			try
			{
				using (Application app = new Application ())
				{
					app.Initialize ();

					try
					{
						List<string> emailAddresses = new List<string> ();
						if (app.GetHealthMonitoringMailboxEmailAddresses (emailAddresses, out errorMessage))
						{
							if (outputForORF)
							{
								StringBuilder outputString = new StringBuilder ();
								foreach (string emailAddress in emailAddresses)
								{
									outputString.Append (emailAddress);
									outputString.Append ("\r\n");
								}
								// Every address ends in CRLF and the #END# marker always follows,
								// so an empty list still gives a non-empty payload; two addresses
								// a and b encode a\r\nb\r\n#END#.
								outputString.Append ("#END#");
								{
									// Encode output to base64 and send it to STDOUT
									byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes (outputString.ToString ());
									Console.WriteLine (Convert.ToBase64String (utf8Bytes));
								}
							}
							else
							{
								Console.WriteLine (string.Format ("Exchange Health Monitoring Mailbox addresses discovered: {0}", emailAddresses.Count));
								foreach (string emailAddress in emailAddresses)
									Console.WriteLine (string.Format ("* {0}", emailAddress));
							}
						}
					}
					finally
					{
						app.Uninitialize ();
					}
				}
			}
			catch (Exception ex)
			{
				errorMessage = string.Format ("Unexpected error while getting the list of Exchange Health Monitoring mailbox email addresses.\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
					ex.GetType ().Name,
					ex.Message,
					ex.StackTrace);
			}

			if (errorMessage != string.Empty)
				LogError (errorMessage, outputForORF);

			return errorMessage == string.Empty ? ToolExitCodes.Ok : ToolExitCodes.Error;
		}

		/// <summary>
		/// Compares Exchange's current monitoring addresses with the list loaded through
		/// ExchangeHealthCheckMailboxAddressManager and saves the new list only when the two
		/// differ. Only in that case is a restart notice chosen from the installation type.
		/// </summary>
		private ToolExitCodes DoUpdateHealthMonitoringMailboxAddresses (bool outputForORF)
		{
			string errorMessage = string.Empty;

			try
			{
				using (Application app = new Application ())
				{
					app.Initialize ();

					try
					{
						bool addressesChanged = false;
						ExchangeService servicesToBeRestarted = ExchangeService.None;

						List<string> emailAddresses = new List<string> ();
						if (app.GetHealthMonitoringMailboxEmailAddresses (emailAddresses, out errorMessage))
						{
							List<string> savedAddressList = new List<string> ();
							savedAddressList.Clear ();

							ExchangeHealthCheckMailboxAddressManager.Load (savedAddressList);

							// Sort case-insensitively, just like Exchange does it
							StringComparer stringComparer = StringComparer.OrdinalIgnoreCase;
							savedAddressList.Sort (stringComparer);
							emailAddresses.Sort (stringComparer);

							// Both lists are sorted and compared ignoring case, so neither order
							// nor letter case counts as a change. For example, [B@x, a@x] joins to
							// a@x,B@x and [A@x, b@x] joins to A@x,b@x, and the two compare equal;
							// a duplicate address still counts as a change.
							if (stringComparer.Compare (string.Join (",", emailAddresses.ToArray ()), string.Join (",", savedAddressList.ToArray ())) != 0)
							{
								addressesChanged = true;

								Exchange2013InstallationType installationType = Exchange2013InstallationInfo.GetInstallationType ();
								switch (installationType)
								{
									case Exchange2013InstallationType.MailboxServerRole:
										servicesToBeRestarted = ExchangeService.HubTransport;
										break;
									case Exchange2013InstallationType.ClientAccessServerRole:
										servicesToBeRestarted = ExchangeService.FrontEndTransport;
										break;
									case Exchange2013InstallationType.Hybrid:
										servicesToBeRestarted = ExchangeService.Both;
										break;
									// Edge transport and None need no restart and fall to this
									// branch.
									default:
										servicesToBeRestarted = ExchangeService.None;
										break;
								}

								// Update the address list in the registry
								ExchangeHealthCheckMailboxAddressManager.Save (emailAddresses);
							}

							// Readable output reports whether anything changed; ORF mode prints
							// the same #END#-terminated list as the get action, whether or not the
							// list changed.
							if (!outputForORF)
							{
								if (addressesChanged)
									Console.Write ("The address list has been updated in the registry.");
								else
									Console.Write ("The address list was up to date. No changes were applied.");

								string extraLine = GetExchangeServiceRestartNotice (servicesToBeRestarted);
								if (extraLine != string.Empty)
									Console.WriteLine (extraLine);
								else
									Console.WriteLine (string.Empty);

								Console.WriteLine (string.Format ("Exchange Health Monitoring Mailbox addresses discovered: {0}", emailAddresses.Count));
								foreach (string emailAddress in emailAddresses)
									Console.WriteLine (string.Format ("* {0}", emailAddress));
							}
							else
							{
								StringBuilder outputString = new StringBuilder ();
								foreach (string emailAddress in emailAddresses)
								{
									outputString.Append (emailAddress);
									outputString.Append ("\r\n");
								}
								outputString.Append ("#END#");
								{
									// Encode output to base64 and send it to STDOUT
									byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes (outputString.ToString ());
									Console.WriteLine (Convert.ToBase64String (utf8Bytes));
								}
							}
						}
					}
					finally
					{
						app.Uninitialize ();
					}
				}
			}
			catch (Exception ex)
			{
				// RegistryIOError messages are shown without type or stack trace; any other
				// exception includes both.
				if (ex is RegistryIOError)
					errorMessage = string.Format ("Unexpected error while updating the list of Exchange Health Monitoring mailbox email addresses.\r\nMessage: \"{0}\".", ex.Message);
				else
					errorMessage = string.Format ("Unexpected error while updating the list of Exchange Health Monitoring mailbox email addresses.\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
						ex.GetType ().Name,
						ex.Message,
						ex.StackTrace);
			}

			if (errorMessage != string.Empty)
				LogError (errorMessage, outputForORF);

			return errorMessage == string.Empty ? ToolExitCodes.Ok : ToolExitCodes.Error;
		}

		/// <summary>
		/// ExitCode starts as Ok, and the Help action keeps it that way. A parse failure shows help
		/// with the parser's message and exits with Error. An exception escaping dispatch prints
		/// ERROR with its type and stack trace as plain text, even in ORF mode.
		/// </summary>
		private static void Main (string[] args)
		{
			Environment.ExitCode = (int)ToolExitCodes.Ok;

			try
			{
				Program program = new Program ();
				Parameters parameters = new Parameters ();
				string parseError;
				if (ParameterParser.Parse (args, parameters, out parseError))
				{
					switch (parameters.Actions)
					{
						case ToolActions.Help:
							program.DisplayHelp ();
							break;
						case ToolActions.Install:
							Environment.ExitCode = (int)program.DoInstall (parameters.OutputForORF);
							break;
						case ToolActions.Uninstall:
							Environment.ExitCode = (int)program.DoUninstall (parameters.OutputForORF);
							break;
						case ToolActions.Status:
							Environment.ExitCode = (int)program.DoStatus (parameters.OutputForORF);
							break;
						case ToolActions.GetReplayDirectoryPath:
							Environment.ExitCode = (int)program.DoGetReplayDirectoryPath (parameters.OutputForORF);
							break;
						case ToolActions.GetHealthMonitoringMailboxAddresses:
							Environment.ExitCode = (int)program.DoGetHealthMonitoringMailboxAddresses (parameters.OutputForORF);
							break;
						case ToolActions.UpdateHealthMonitoringMailboxAddresses:
							Environment.ExitCode = (int)program.DoUpdateHealthMonitoringMailboxAddresses (parameters.OutputForORF);
							break;
					}
				}
				else
				{
					program.DisplayHelp (parseError);
					Environment.ExitCode = (int)ToolExitCodes.Error;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine (string.Format ("ERROR: Type {0}, message: {1}\r\n{2}",
					ex.GetType ().Name,
					ex.Message,
					ex.StackTrace));
				Environment.ExitCode = (int)ToolExitCodes.Error;
			}
		}
	}
}

/*
 * Runs Exchange management cmdlets from managed code through one local PowerShell runspace.
 * Initialize opens the runspace after loading one of two Exchange snap-ins, and Uninitialize or
 * Dispose closes it. Public operations build a command line with string.Format, escaping each
 * string argument passed in by the caller and appending an optional -TransportService switch
 * derived from the scope. InvokePowerShellCmdlet runs that line and turns any error record into a
 * PowerShellInvokeError. Query methods read the results back from PSObject members and check each
 * member's runtime type before using its value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Management.Automation;
using System.Text;

namespace Rensator.ORF.ExchangeHelper
{
	/// <summary>
	/// Program maps these values to the transport services that need a restart: MailboxServerRole
	/// to HubTransport, ClientAccessServerRole to FrontEndTransport, Hybrid to Both, and any other
	/// value to None.
	/// </summary>
	internal enum Exchange2013InstallationType
	{
		None,
		Hybrid,
		ClientAccessServerRole,
		MailboxServerRole,
		EdgeTransportServerRole,
	}

	/// <summary>
	/// Names the transport services a change requires restarting; Both stands for the pair, and
	/// None produces no restart notice text in Program.
	/// </summary>
	internal enum ExchangeService
	{
		None,
		FrontEndTransport,
		HubTransport,
		Both,
	}

	public class ExchangePowerShellInterfaceError : Exception
	{
		public ExchangePowerShellInterfaceError (string message) : base (message)
		{
		}
	}

	/// <summary>
	/// Carries the failed command text and a copy of its error records, with Message built once in
	/// the constructor.
	/// </summary>
	public class PowerShellInvokeError : Exception
	{
		public override string Message
		{
			get { return message; }
		}

		public string Command
		{
			get { return command; }
		}

		public List<PSObject> Errors
		{
			get { return errors;  }
		}

		private string message = string.Empty;
		private string command = string.Empty;
		private List<PSObject> errors = new List<PSObject> ();

		public PowerShellInvokeError (string command, IList errors)
		{
			this.command = command;

			// The foreach casts each element to PSObject, so a list holding any other type throws
			// InvalidCastException here.
			foreach (System.Management.Automation.PSObject error in errors)
				this.errors.Add (error);

			message = String.Format ("Error executing PowerShell command.\r\nCommand: {0}.\r\n", command);

			foreach (System.Management.Automation.PSObject error in errors)
				message += String.Format ("Error: {0}\r\n", error.ToString ());

			// Drops the CRLF left by the last append; with two error records the message ends up
			// as four lines: the header, the Command line and two Error lines.
			message = message.TrimEnd ('\r', '\n');
		}
	}

	/// <summary>
	/// Unspecified adds no -TransportService switch, so the cmdlet runs without one.
	/// </summary>
	public enum ExchangeTransportServiceScope
	{
		Unspecified,
		HubTransport,
		FrontEndTransport,
		EdgeTransport
	}

	/// <summary>
	/// Filled by GetTransportAgent, which also passes the default values of Identity and Enabled as
	/// type samples to the member checks.
	/// </summary>
	internal class TransportAgentProperties
	{
		public string Identity
		{
			get { return identity; }
			set { identity = value; }
		}

		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}

		private string identity = String.Empty;
		private bool enabled = false;

		public TransportAgentProperties ()
		{
		}
	}

	internal class ExchangePowerShellInterface : IDisposable
	{
		/// <summary>
		/// Null until Initialize succeeds and null again after Uninitialize or Dispose;
		/// CheckInitialized tests it before most operations.
		/// </summary>
		System.Management.Automation.Runspaces.Runspace runspace = null;

		private void CheckInitialized ()
		{
			if (runspace == null)
				throw new ExchangePowerShellInterfaceError ("The Exchange PowerShell Interface is not initialized.");
		}

		// Escapes a value for use inside a double-quoted PowerShell string
		private static string EscapePSString (string value)
		{
			// A null value comes back unchanged, and string.Format then renders it as empty text
			// between the quotes.
			if (value == null)
				return value;

			StringBuilder escaped = new StringBuilder ();
			foreach (char ch in value)
			{
				// Puts PowerShell's backtick escape before backtick, dollar and double quote, and
				// also before the typographic quote characters PowerShell accepts as double
				// quotes; for example a$b becomes a`$b.
				if (ch == '`' || ch == '$' || ch == '"' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E')
					escaped.Append ('`');
				escaped.Append (ch);
			}

			return escaped.ToString ();
		}

		/// <summary>
		/// Requires the member's runtime type to equal exactly the runtime type of the sample
		/// value, so a boxed bool sample accepts only a bool; a missing member or any other type
		/// throws ExchangePowerShellInterfaceError.
		/// </summary>
		private object TypeSafeGetTransportAgentMember (System.Management.Automation.PSObject psObject, string memberName, object memberValueType)
		{
			object returnValue = null;

			System.Management.Automation.PSMemberInfo member = psObject.Members[memberName];
			if (member != null)
			{
				if (member.Value.GetType () == memberValueType.GetType ())
					returnValue = member.Value;
				else
					throw new ExchangePowerShellInterfaceError (string.Format ("Unexpected transport agent member type {0} for property {1}. Type expected: {2}.", member.Value.GetType ().ToString (), memberName, memberValueType.GetType ().ToString ()));
			}
			else
				throw new ExchangePowerShellInterfaceError (string.Format ("Missing transport agent property \"{0}\".", memberName));

			return returnValue;
		}

		/// <summary>
		/// Accepts the member when the full name of its runtime type matches any listed name,
		/// ignoring case, so Exchange types can be allowed without referencing their assemblies.
		/// </summary>
		private object TypeSafeGetTransportAgentMember (System.Management.Automation.PSObject psObject, string memberName, List<string> memberValueTypeNames)
		{
			object returnValue = null;

			System.Management.Automation.PSMemberInfo member = psObject.Members[memberName];
			if (member != null)
			{
				string psMemberObjectTypeName = member.Value.GetType ().ToString ();
				bool isAllowedType = memberValueTypeNames.Exists (delegate (string typeNameListMember)
				{
					return typeNameListMember.Equals (psMemberObjectTypeName, StringComparison.OrdinalIgnoreCase);
				});

				if (isAllowedType)
					returnValue = member.Value;
				else
					throw new ExchangePowerShellInterfaceError (string.Format ("Unexpected transport agent member type {0} for property {1}. One of the following types were expected: {2}.", member.Value.GetType ().ToString (), memberName, string.Join (", ", memberValueTypeNames.ToArray ())));
			}
			else
				throw new ExchangePowerShellInterfaceError (string.Format ("Missing transport agent property \"{0}\".", memberName));

			return returnValue;
		}

		/// <summary>
		/// Runs command as a single script line, with false keeping it out of history, and disposes
		/// the pipeline before checking its errors.
		/// </summary>
		private static Collection<PSObject> InvokePowerShellCmdlet (System.Management.Automation.Runspaces.Runspace runspace, string command)
		{
			Collection<PSObject> results;

			System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline (command, false);
			try
			{
				IList errors;
				using (pipeline)
				{
					results = pipeline.Invoke ();
					// The error stream is drained after Invoke returns; any record, even from a
					// non-terminating error, makes the call throw and discards the results.
					errors = pipeline.Error.NonBlockingRead ();
				}
				if (errors != null && errors.Count > 0)
					throw new PowerShellInvokeError (command, errors);
			}
			finally
			{
				pipeline = null;
			}

			return results;
		}

		/// <summary>
		/// Returns a switch with a leading space, ready to append after the other arguments;
		/// HubTransport gives " -TransportService Hub", and Unspecified gives an empty string.
		/// </summary>
		private static string GetPSCommandScopeExtension (ExchangeTransportServiceScope scope)
		{
			string scopeExt = string.Empty;

			switch (scope)
			{
				case ExchangeTransportServiceScope.FrontEndTransport:
					scopeExt = " -TransportService FrontEnd";
					break;
				case ExchangeTransportServiceScope.HubTransport:
					scopeExt = " -TransportService Hub";
					break;
				case ExchangeTransportServiceScope.EdgeTransport:
					scopeExt = " -TransportService Edge";
					break;
			}

			return scopeExt;
		}

		/// <summary>
		/// Tries the Admin snap-in first and falls back to E2010 only when that name is rejected
		/// with PSArgumentException; a failure of the fallback becomes
		/// ExchangePowerShellInterfaceError, and otherwise the runspace is created from the
		/// configuration and opened.
		/// </summary>
		public void Initialize ()
		{
			// Setup our Exchange 2007 PowerShell interface

			System.Management.Automation.Runspaces.RunspaceConfiguration runspaceConfiguration = System.Management.Automation.Runspaces.RunspaceConfiguration.Create ();
			System.Management.Automation.Runspaces.PSSnapInException psSnapInException = null;
			try
			{
				// This can be Microsoft.Exchange.Management.PowerShell.E2010 in some cases
				runspaceConfiguration.AddPSSnapIn ("Microsoft.Exchange.Management.PowerShell.Admin", out psSnapInException);
			}
			catch (System.Management.Automation.PSArgumentException)
			{
				try
				{
					runspaceConfiguration.AddPSSnapIn ("Microsoft.Exchange.Management.PowerShell.E2010", out psSnapInException);
				}
				catch (Exception ex)
				{
					throw new ExchangePowerShellInterfaceError ("Unable to load Exchange PowerShell management snap-ins. Reason: " + ex.Message);
				}
			}

			runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace (runspaceConfiguration);
			runspace.Open ();
		}

		public void Uninitialize ()
		{
			// Once runspace is null, repeated calls do nothing; the finally clears the field even
			// if Dispose throws.
			if (runspace != null)
			{
				try
				{
					runspace.Dispose ();
				}
				finally
				{
					runspace = null;
				}
			}
		}

		public void InstallTransportAgent (string name, string assemblyPath, string agentFactory, ExchangeTransportServiceScope scope)
		{
			CheckInitialized ();

			// With name A and scope FrontEndTransport this builds Install-TransportAgent -Name "A"
			// ... -TransportService FrontEnd -Confirm:$false; the trailing -Confirm:$false
			// suppresses the confirmation prompt.
			InvokePowerShellCmdlet (runspace, string.Format ("Install-TransportAgent -Name \"{0}\" -AssemblyPath \"{1}\" -TransportAgentFactory \"{2}\"{3} -Confirm:$false", EscapePSString (name), EscapePSString (assemblyPath), EscapePSString (agentFactory), GetPSCommandScopeExtension (scope)));
		}

		public void UninstallTransportAgent (string identity, ExchangeTransportServiceScope scope)
		{
			CheckInitialized ();

			InvokePowerShellCmdlet (runspace, string.Format ("Uninstall-TransportAgent -Identity \"{0}\"{1} -Confirm:$false", EscapePSString (identity), GetPSCommandScopeExtension (scope)));
		}

		public void EnableTransportAgent (string identity, ExchangeTransportServiceScope scope)
		{
			CheckInitialized ();

			InvokePowerShellCmdlet (runspace, string.Format ("Enable-TransportAgent -Identity \"{0}\"{1} -Confirm:$false", EscapePSString (identity), GetPSCommandScopeExtension (scope)));
		}

		public void DisableTransportAgent (string identity, ExchangeTransportServiceScope scope)
		{
			CheckInitialized ();

			InvokePowerShellCmdlet (runspace, string.Format ("Disable-TransportAgent -Identity \"{0}\"{1} -Confirm:$false", EscapePSString (identity), GetPSCommandScopeExtension (scope)));
		}

		public void SetTransportAgentPriority (string identity, int priority, ExchangeTransportServiceScope scope)
		{
			// The priority is formatted as a bare number outside quotes.
			InvokePowerShellCmdlet (runspace, string.Format ("Set-TransportAgent -Identity \"{0}\" -Priority {1}{2} -Confirm:$false", EscapePSString (identity), priority, GetPSCommandScopeExtension (scope)));
		}

		/// <summary>
		/// Returns true with agentProperties filled when exactly one agent matches, and false with
		/// null when the cmdlet returns none; it throws when more than one agent matches or when
		/// the cmdlet writes an error.
		/// </summary>
		public bool GetTransportAgent (string identity, out TransportAgentProperties agentProperties, ExchangeTransportServiceScope scope)
		{
			CheckInitialized ();

			bool result = false;
			agentProperties = null;

			Collection<PSObject> results = InvokePowerShellCmdlet (runspace, string.Format ("Get-TransportAgent -Identity \"{0}\"{1}", EscapePSString (identity), GetPSCommandScopeExtension (scope)));
			if (results != null)
			{
				if (results.Count == 1)
				{
					agentProperties = new TransportAgentProperties ();

					// The unboxing cast holds because the type check accepts only a bool.
					agentProperties.Enabled = (bool)TypeSafeGetTransportAgentMember (results[0], "Enabled", agentProperties.Enabled);

					List<string> memberTypeNames = new List<string> ();
					memberTypeNames.Add (agentProperties.Identity.GetType ().ToString ());
					memberTypeNames.Add ("Microsoft.Exchange.Management.AgentTasks.TransportAgentObjectId");
					// Identity can arrive as a string or as Exchange's TransportAgentObjectId;
					// either one is reduced to text with ToString.
					agentProperties.Identity = TypeSafeGetTransportAgentMember (results[0], "Identity", memberTypeNames).ToString ();

					result = true;
				}
				else if (results.Count > 1)
					throw new ExchangePowerShellInterfaceError (string.Format ("More than one transport agents with the identity \"{0}\" were found.", identity));
			}

			return result;
		}

		/// <summary>
		/// Joins host and domain with a dot only when a domain name exists, so host H with domain D
		/// gives H.D, and a host with no domain gives just H.
		/// </summary>
		private string GetLocalhostFQDN ()
		{
			System.Net.NetworkInformation.IPGlobalProperties ipGlobalProps = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties ();
			return string.Format ("{0}{1}{2}",
				ipGlobalProps.HostName,
				ipGlobalProps.DomainName.Length > 0 ? "." : "",
				ipGlobalProps.DomainName);
		}

		/// <summary>
		/// The legacy mode runs Get-TransportServer without an identity, and the other mode targets
		/// this machine's FQDN with Get-TransportService. Only the first result's
		/// ReplayDirectoryPath is read, and an empty string comes back when there is no result or
		/// the member is missing or null.
		/// </summary>
		public string GetReplayDirectoryPath (bool useLegacyCmdlet)
		{
			CheckInitialized ();

			string returnValue = string.Empty;
			
			string cmdletCommand = useLegacyCmdlet ? "Get-TransportServer" : string.Format ("Get-TransportService -Identity {0}", GetLocalhostFQDN ());
			Collection<PSObject> results = InvokePowerShellCmdlet (runspace, cmdletCommand);
			if (results != null && results.Count >= 1)
			{
				System.Management.Automation.PSMemberInfo member = results[0].Members["ReplayDirectoryPath"];
				if (member != null && member.Value != null)
					returnValue = member.Value.ToString ();
			}

			return returnValue;
		}

		/// <summary>
		/// Clears the caller's list, then appends the SMTP addresses of each mailbox from
		/// Get-Mailbox -monitoring in result order, without removing duplicates. An EmailAddresses
		/// member of any type other than ProxyAddressCollection throws.
		/// </summary>
		public void GetHealthMonitoringMailboxEmailAddresses (List<string> emailAddresses)
		{
			CheckInitialized ();

			emailAddresses.Clear ();
			
			Collection<PSObject> results = InvokePowerShellCmdlet (runspace, "Get-Mailbox -monitoring");
			if (results != null)
			{
				foreach (PSObject mailbox in results)
				{
					if (mailbox != null)
					{
						List<string> memberTypeNames = new List<string> ();
						memberTypeNames.Add ("Microsoft.Exchange.Data.ProxyAddressCollection");
						object emailAddressesObj = TypeSafeGetTransportAgentMember (mailbox, "EmailAddresses", memberTypeNames);
						if (emailAddressesObj is System.Collections.IEnumerable)
						{
							foreach (object emailAddress in (emailAddressesObj as System.Collections.IEnumerable))
							{
								// Entries whose runtime type isn't SmtpProxyAddress, or whose
								// SmtpAddress isn't a string, are skipped.
								if (emailAddress != null && String.Equals (emailAddress.GetType ().ToString (), "Microsoft.Exchange.Data.SmtpProxyAddress", StringComparison.OrdinalIgnoreCase))
								{
									// SmtpAddress is read through reflection, so no Exchange
									// assembly has to be referenced at compile time.
									System.Reflection.PropertyInfo smtpAddressProp = emailAddress.GetType ().GetProperty ("SmtpAddress");
									if (smtpAddressProp != null)
									{
										object emailAddressObj = smtpAddressProp.GetValue (emailAddress, null);
										if (emailAddressObj is System.String)
											emailAddresses.Add ((string)emailAddressObj);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs only when Dispose was never called, since Dispose(true) suppresses finalization.
		/// </summary>
		~ExchangePowerShellInterface ()
		{
			// Only cleanup unmanaged resources
			Dispose (false);
		}

		public void Dispose ()
		{
			Dispose (true);
		}

		/// <summary>
		/// Both paths release the runspace and null the field, so a second call does nothing; only
		/// the disposing path suppresses finalization.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (runspace != null)
			{
				// Dispose unmanaged resources
				try
				{
					runspace.Dispose ();
				}
				finally
				{
					runspace = null;
				}
			}

			// Dispose managed resources
			if (disposing)
			{
				GC.SuppressFinalize (this);
			}
		}
	}
}

// Stand-in for the Exchange organisation and the Exchange Management Shell cmdlets that the ORF
// Exchange helper runs. It is not Exchange; see README, "Stand-ins". The organisation is one
// plain-text file, its path in the environment variable ORF_EXCHANGE_ORGANIZATION (no file: an
// empty organisation), one record a line, fields split by '|':
//   agent|<Hub, FrontEnd or Edge>|<identity>|<factory>|<assembly path>|<True or False: enabled>
//   server|<name>|<ReplayDirectoryPath>
//   mailbox|<name>|<proxy address>|<proxy address>|...   (SMTP:a@b, smtp:c@d, X500:..., ...)
// Install-, Uninstall- and Enable-TransportAgent write the file back.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data;

namespace System.Management.Automation.Runspaces
{
	internal static class ExchangeOrganization
	{
		public const string FileVariable = "ORF_EXCHANGE_ORGANIZATION";

		/// <summary>
		/// Runs one cmdlet line. A failure is added to errors as an error record and the
		/// organisation stays as it was.
		/// </summary>
		public static Collection<PSObject> Run (string command, Collection<object> errors)
		{
			Collection<PSObject> results = new Collection<PSObject> ();
			string cmdlet;
			Dictionary<string, string> parameters = ParseCommand (command, out cmdlet);
			string path = Environment.GetEnvironmentVariable (FileVariable);
			List<string[]> records = Load (path);

			// Without -TransportService the cmdlets act on the Hub (Exchange 2007/2010) service.
			string service = parameters.ContainsKey ("TransportService") ? parameters["TransportService"] : "Hub";
			string identity = parameters.ContainsKey ("Identity") ? parameters["Identity"] : parameters.ContainsKey ("Name") ? parameters["Name"] : null;
			List<string[]> agents = records.FindAll (delegate (string[] r) { return r[0] == "agent" && Same (r[1], service) && Same (r[2], identity); });
			string error = null;

			switch (cmdlet.ToLowerInvariant ())
			{
				case "get-transportagent":
					foreach (string[] agent in agents)
						results.Add (AgentObject (agent));
					break;
				case "install-transportagent":
					if (agents.Count > 0)
						error = string.Format ("Transport agent \"{0}\" already exists.", identity);
					else if (!File.Exists (parameters["AssemblyPath"]))
						error = string.Format ("The assembly file \"{0}\" can't be found.", parameters["AssemblyPath"]);
					else
					{
						// Exchange installs an agent disabled.
						string[] agent = new string[] { "agent", service, identity, parameters["TransportAgentFactory"], parameters["AssemblyPath"], "False" };
						records.Add (agent);
						Save (path, records);
						results.Add (AgentObject (agent));
					}
					break;
				case "uninstall-transportagent":
				case "enable-transportagent":
					if (agents.Count == 0)
						error = string.Format ("Transport agent \"{0}\" isn't found.", identity);
					else
					{
						foreach (string[] agent in agents)
						{
							if (Same (cmdlet, "Uninstall-TransportAgent"))
								records.Remove (agent);
							else
								agent[5] = "True";
						}
						Save (path, records);
					}
					break;
				case "get-transportserver":
				case "get-transportservice":
					foreach (string[] server in records)
					{
						// A server answers to its name, or to a fully qualified name that begins
						// with it.
						if (server[0] == "server" && (identity == null || Same (server[1], identity) || identity.StartsWith (server[1] + ".", StringComparison.OrdinalIgnoreCase)))
							results.Add (ObjectOf (server[1], "Name", server[1], "ReplayDirectoryPath", server[2]));
					}
					if (identity != null && results.Count == 0)
						error = string.Format ("The transport service \"{0}\" couldn't be found.", identity);
					break;
				case "get-mailbox":
					foreach (string[] mailbox in records)
					{
						if (mailbox[0] == "mailbox" && parameters.ContainsKey ("Monitoring"))
						{
							ProxyAddressCollection addresses = new ProxyAddressCollection ();
							for (int i = 2; i < mailbox.Length; i++)
								addresses.Add (ProxyAddress.Parse (mailbox[i]));
							results.Add (ObjectOf (mailbox[1], "Name", mailbox[1], "EmailAddresses", addresses));
						}
					}
					break;
				default:
					error = string.Format ("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program.", cmdlet);
					break;
			}

			if (error != null)
				errors.Add (new PSObject (error));
			return results;
		}

		private static bool Same (string a, string b)
		{
			return string.Equals (a, b, StringComparison.OrdinalIgnoreCase);
		}

		private static PSObject AgentObject (string[] agent)
		{
			return ObjectOf (agent[2], "Identity", agent[2], "Enabled", bool.Parse (agent[5]));
		}

		private static PSObject ObjectOf (string name, string member1, object value1, string member2, object value2)
		{
			PSObject psObject = new PSObject (name);
			psObject.Members.Add (new PSMemberInfo (member1, value1));
			psObject.Members.Add (new PSMemberInfo (member2, value2));
			return psObject;
		}

		/// <summary>
		/// Reads "Verb-Noun -Name value -Switch -Name:value ...". A value in double quotes has its
		/// backtick escapes undone; a parameter followed by another parameter, or by nothing, is a
		/// switch.
		/// </summary>
		private static Dictionary<string, string> ParseCommand (string command, out string cmdlet)
		{
			List<string> tokens = new List<string> ();
			List<bool> quoted = new List<bool> ();
			for (int i = 0; i < command.Length; i++)
			{
				if (char.IsWhiteSpace (command[i]))
					continue;

				bool inQuotes = command[i] == '"';
				if (inQuotes)
					i++;
				StringBuilder token = new StringBuilder ();
				for (; i < command.Length && (inQuotes ? command[i] != '"' : !char.IsWhiteSpace (command[i])); i++)
				{
					if (command[i] == '`' && i + 1 < command.Length)
						i++;
					token.Append (command[i]);
				}
				tokens.Add (token.ToString ());
				quoted.Add (inQuotes);
			}

			cmdlet = tokens.Count > 0 ? tokens[0] : string.Empty;
			Dictionary<string, string> parameters = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
			for (int t = 1; t < tokens.Count; t++)
			{
				string name = tokens[t].TrimStart ('-');
				int colon = name.IndexOf (':');
				if (colon >= 0)
					parameters[name.Substring (0, colon)] = name.Substring (colon + 1);
				else if (t + 1 < tokens.Count && (quoted[t + 1] || !tokens[t + 1].StartsWith ("-")))
					parameters[name] = tokens[++t];
				else
					parameters[name] = string.Empty;
			}
			return parameters;
		}

		private static List<string[]> Load (string path)
		{
			List<string[]> records = new List<string[]> ();
			if (!string.IsNullOrEmpty (path) && File.Exists (path))
			{
				foreach (string line in File.ReadAllLines (path))
				{
					if (line.Trim ().Length > 0)
						records.Add (line.Trim ().Split ('|'));
				}
			}
			return records;
		}

		private static void Save (string path, List<string[]> records)
		{
			List<string> lines = new List<string> ();
			foreach (string[] record in records)
				lines.Add (string.Join ("|", record));
			File.WriteAllLines (path, lines.ToArray ());
		}
	}
}

// Stand-in for the IIS SMTP service's configuration: its virtual servers in the metabase and
// their event bindings in SEO. It is not IIS; see README, "Stand-ins". The state is one plain-text
// file, its path in the environment variable ORF_SMTPSVC_STATE (no file: no virtual servers), one
// record a line, fields split by '|':
//   entry|<name>|<schema class>|<ServerComment, optional>   a child of IIS://localhost/smtpsvc; a
//                                                           virtual server is an IIsSmtpServer
//                                                           named by its numeric ID
//   binding|<server ID>|<event category GUID>|<binding ID>|<display name>|<sink ProgID>|<True or False: enabled>|<name>=<value>|...
//                                                           the name=value pairs are its source
//                                                           properties (Rule, Priority)
using System;
using System.Collections.Generic;
using System.IO;

namespace Rensator.Interop.SEO
{
	internal static class SmtpServiceState
	{
		public const string FileVariable = "ORF_SMTPSVC_STATE";

		public static List<string[]> Load ()
		{
			List<string[]> records = new List<string[]> ();
			string path = Environment.GetEnvironmentVariable (FileVariable);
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

		public static void Save (List<string[]> records)
		{
			List<string> lines = new List<string> ();
			foreach (string[] record in records)
				lines.Add (string.Join ("|", record));
			File.WriteAllLines (Environment.GetEnvironmentVariable (FileVariable), lines);
		}
	}
}

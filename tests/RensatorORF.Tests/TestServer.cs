/*
 * Gives each test a private temporary folder that holds a registry tree for Mono and the state
 * files the helper reads, and runs built executables from the repository's bin folder against that
 * folder. Run points the child process at the folder through environment variables, and Dispose
 * deletes it. Exchange adds role keys, a snap-in key and an organization file on top of a plain
 * server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Rensator.ORF.Tests
{
	/// <summary>
	/// A mail server for one test: its own Mono registry and stand-in state files in a temporary
	/// folder. Run starts a built program from bin/ under Mono with that environment.
	/// </summary>
	internal sealed class TestServer : IDisposable
	{
		/// <summary>
		/// Found once per test run by walking up from the test assembly's folder to the folder that
		/// holds RensatorORF.slnx.
		/// </summary>
		public static readonly string BinDir = FindBinDir ();
		/// <summary>
		/// A fresh GUID in N format, without dashes, makes each instance's folder unique.
		/// </summary>
		public readonly string Dir = Path.Combine (Path.GetTempPath (), "orf-test-" + Guid.NewGuid ().ToString ("N"));

		public TestServer (params string[] registryKeys)
		{
			foreach (string key in registryKeys)
				Directory.CreateDirectory (Path.Combine (Dir, "registry/LocalMachine/" + key.ToLowerInvariant ().Replace ('\\', '/')));
			// Needed when no keys are given, so that Dir exists in every case.
			Directory.CreateDirectory (Dir);
		}

		/// <summary>
		/// An Exchange server with the snap-in registered: "2010", or a 2013 role ("Mailbox",
		/// "ClientAccess", "Hybrid", "Edge"). The agent binaries lie beside the helper.
		/// </summary>
		public static TestServer Exchange (string role, params string[] organization)
		{
			const string v15 = @"SOFTWARE\Microsoft\ExchangeServer\v15\";
			// Hybrid gets both transport keys; "2010" and any other value get none.
			string[] roleKeys = role == "Mailbox" ? new[] { v15 + "HubTransportRole" }
				: role == "ClientAccess" ? new[] { v15 + "FrontendTransportRole" }
				: role == "Hybrid" ? new[] { v15 + "HubTransportRole", v15 + "FrontendTransportRole" }
				: role == "Edge" ? new[] { v15 + "EdgeTransportRole" }
				: new string[0];
			TestServer server = new TestServer (roleKeys);
			Directory.CreateDirectory (Path.Combine (server.Dir, "registry/LocalMachine/software/microsoft/powershell/1/powershellsnapins/microsoft.exchange.management.powershell.e2010"));
			File.WriteAllLines (server.Organization, organization);
			// These empty files go into the shared bin folder, not Dir, so Dispose does not delete
			// them.
			File.WriteAllText (Path.Combine (BinDir, "orftagent.dll"), string.Empty);
			File.WriteAllText (Path.Combine (BinDir, "orftagent15.dll"), string.Empty);
			return server;
		}

		public string Organization { get { return Path.Combine (Dir, "organization.txt"); } }
		public string SmtpService { get { return Path.Combine (Dir, "smtpsvc.txt"); } }

		public (int ExitCode, string Output) Run (string exe, string args, string workingDirectory = null, string binDir = null)
		{
			// The program path is quoted so that a bin folder whose path contains spaces still
			// reaches Mono as one argument.
			ProcessStartInfo start = new ProcessStartInfo ("mono", "\"" + Path.Combine (binDir ?? BinDir, exe) + "\" " + args);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = workingDirectory ?? BinDir;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine (Dir, "registry");
			start.EnvironmentVariables["ORF_EXCHANGE_ORGANIZATION"] = Organization;
			start.EnvironmentVariables["ORF_SMTPSVC_STATE"] = SmtpService;
			using (Process process = Process.Start (start))
			{
				// Reading all the output before WaitForExit keeps the child from blocking on a
				// full pipe.
				string output = process.StandardOutput.ReadToEnd ();
				process.WaitForExit ();
				return (process.ExitCode, output);
			}
		}

		public static string Decode (string base64)
		{
			// Trim drops the trailing newline that the program prints after the Base64 text.
			return Encoding.UTF8.GetString (Convert.FromBase64String (base64.Trim ()));
		}

		public void Dispose ()
		{
			Directory.Delete (Dir, true);
		}

		private static string FindBinDir ()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists (Path.Combine (dir, "RensatorORF.slnx")))
				dir = Path.GetDirectoryName (dir.TrimEnd ('/'));
			return Path.Combine (dir, "bin");
		}
	}
}

/*
 * Runs the Exchange helper executables through TestServer and checks their exit codes, their
 * output and the organisation file that the transport-agent cmdlets read and write. Each test
 * builds a server for one Exchange role, optionally seeded with agent, server or mailbox records,
 * runs one or more helper calls, and expects exit code 0 or 255. Output given with the output flag
 * is checked after TestServer.Decode; other output is checked as plain text. Agent builds records
 * in exactly the form install writes, because several tests compare the file line by line.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Rensator.ORF.Tests
{
	public class ExchangeHelperTests
	{
		/// <summary>
		/// These are the agent identities that go in the identity field of an agent record;
		/// machine-readable status output starts its two blocks with them.
		/// </summary>
		const string Receive = "Rensator ORF SMTP Receive Agent";
		const string Routing = "Rensator ORF Routing Agent";

		static string Helper (string role)
		{
			// Only role "2010" uses orfmexhelper2.exe; every other role, for example "Edge" or
			// "Hybrid", uses orfmexhelper4.exe.
			return role == "2010" ? "orfmexhelper2.exe" : "orfmexhelper4.exe";
		}

		/// <summary>An organisation record of an ORF agent: "Hub|Receive|orftagent15.dll".</summary>
		static string Agent (string serviceAgentBinary, bool enabled)
		{
			// Example: "Hub|Receive|orftagent15.dll" becomes
			// agent|Hub|<Receive>|Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory|<BinDir>/orftagent15.dll|True.
			// Any second part other than "Receive" gives the routing identity and factory. The
			// fields follow the order ExchangeOrganization reads: kind, service, identity,
			// factory, assembly path, enabled.
			string[] part = serviceAgentBinary.Split ('|');
			return string.Join ("|", "agent", part[0], part[1] == "Receive" ? Receive : Routing,
				"Rensator.ORF.TransportAgents." + (part[1] == "Receive" ? "VSSmtpReceiveAgentFactory" : "VSRoutingAgentFactory"),
				Path.Combine (TestServer.BinDir, part[2]), enabled ? "True" : "False");
		}

		static void SaveAddresses (TestServer server, params string[] addresses)
		{
			// Writes the saved address list as a values.xml under the server's registry folder,
			// holding one string-array value named Addresses; -uhm compares the mailbox addresses
			// with this list.
			string key = Path.Combine (server.Dir, "registry/LocalMachine/software/wow6432node/rensator/exchangehealthcheckmailboxes");
			Directory.CreateDirectory (key);
			File.WriteAllText (Path.Combine (key, "values.xml"), "<values><value name=\"Addresses\" type=\"string-array\">"
				+ string.Concat (addresses.Select (a => "<string>" + a + "</string>")) + "</value></values>");
		}

		[Fact]
		public void HelpIsShownAloneAndAfterABadSwitch ()
		{
			using (TestServer server = new TestServer ())
			{
				// With no arguments the helper prints its help and exits 0; this text is reused
				// below to check the error output.
				var help = server.Run ("orfmexhelper2.exe", "");
				Assert.Equal (0, help.ExitCode);
				// The help must name each of these switches and the number 255.
				foreach (string option in new[] { "--help", "-i,", "-u,", "-s,", "-gr,", "-ghm,", "-uhm,", "--outputORF", "255" })
					Assert.Contains (option, help.Output);

				var bad = server.Run ("orfmexhelper4.exe", "-x");
				Assert.Equal (255, bad.ExitCode);
				Assert.StartsWith ("ERROR: Missing or invalid parameters.", bad.Output);
				// A bad switch gives the error line followed by the full help text.
				Assert.Contains (help.Output, bad.Output);
			}
		}

		/// <summary>
		/// Rows: "/S" and "--OUTPUTORF" show that slash forms, long names and case are all
		/// accepted, and the output flag may come first or last; "-s -x" still succeeds, with plain
		/// output; "-o" alone, a repeated "-o" and "status" without a dash all give 255.
		/// </summary>
		[Theory]
		[InlineData ("/S --outputORF", 0, true)]
		[InlineData ("--OUTPUTORF -status", 0, true)]
		[InlineData ("-s -x", 0, false)]
		[InlineData ("-o", 255, false)]
		[InlineData ("-o -o", 255, false)]
		[InlineData ("status", 255, false)]
		public void SwitchesAreReadWithTheOutputFlagBeforeOrAfterTheAction (string args, int exitCode, bool forOrf)
		{
			using (TestServer server = TestServer.Exchange ("Mailbox"))
			{
				var result = server.Run ("orfmexhelper4.exe", args);
				Assert.Equal (exitCode, result.ExitCode);
				if (exitCode != 0)
					Assert.StartsWith ("ERROR: Missing or invalid parameters.", result.Output);
				else if (forOrf)
					Assert.StartsWith (Receive + "\r\nNotInstalled\r\n", TestServer.Decode (result.Output));
				else
					Assert.StartsWith ("ORF SMTP Receive Agent", result.Output);
			}
		}

		/// <summary>
		/// Each row gives the role, the restart notice expected, and the agent records install must
		/// leave. The 2010 role uses orftagent.dll and the others orftagent15.dll. ClientAccess
		/// gets only a FrontEnd receive agent. Hybrid gets the receive agent in both Hub and
		/// FrontEnd, plus a Hub routing agent.
		/// </summary>
		[Theory]
		[InlineData ("2010", "MSExchangeTransport service", "Hub|Receive|orftagent.dll", "Hub|Routing|orftagent.dll")]
		[InlineData ("Mailbox", "MSExchangeTransport service", "Hub|Receive|orftagent15.dll", "Hub|Routing|orftagent15.dll")]
		[InlineData ("ClientAccess", "MSExchangeFrontEndTransport service", "FrontEnd|Receive|orftagent15.dll")]
		[InlineData ("Hybrid", "MSExchangeTransport and MSExchangeFrontEndTransport services", "Hub|Receive|orftagent15.dll", "FrontEnd|Receive|orftagent15.dll", "Hub|Routing|orftagent15.dll")]
		[InlineData ("Edge", "MSExchangeTransport service", "Edge|Receive|orftagent15.dll", "Edge|Routing|orftagent15.dll")]
		public void InstallStatusAndUninstallWorkInTheScopesOfTheRole (string role, string restartNotice, params string[] agents)
		{
			using (TestServer server = TestServer.Exchange (role))
			{
				var install = server.Run (Helper (role), "-i");
				Assert.Equal (0, install.ExitCode);
				Assert.Contains ("installed and enabled successfully.\r\n\r\nNote that the " + restartNotice, install.Output);
				// Both lists are sorted before comparing because the write order of records isn't
				// fixed. Every record must say True, yet Install-TransportAgent adds an agent
				// disabled, so install must also enable it.
				Assert.Equal (agents.Select (a => Agent (a, true)).OrderBy (a => a), File.ReadAllLines (server.Organization).OrderBy (a => a));

				var status = server.Run (Helper (role), "-s -o");
				Assert.Equal (0, status.ExitCode);
				// ClientAccess has no routing agent, so routing shows as NotInstalled and
				// NotEnabled while receive is installed.
				Assert.Equal (Receive + "\r\nInstalled\r\nEnabled\r\n" + Routing + (role == "ClientAccess" ? "\r\nNotInstalled\r\nNotEnabled" : "\r\nInstalled\r\nEnabled"), TestServer.Decode (status.Output));

				var uninstall = server.Run (Helper (role), "-u");
				Assert.Equal (0, uninstall.ExitCode);
				Assert.Contains ("uninstalled successfully.\r\n\r\nNote that the " + restartNotice, uninstall.Output);
				// Uninstall must remove every record install wrote.
				Assert.Empty (File.ReadAllLines (server.Organization));
			}
		}

		[Fact]
		public void InstallRegistersTheBinariesBesideTheHelperWhereverItIsStarted ()
		{
			using (TestServer server = TestServer.Exchange ("Mailbox"))
			{
				// The working directory is the server folder, not BinDir, yet the assembly paths
				// must still point into BinDir, as Agent builds them.
				var install = server.Run ("orfmexhelper4.exe", "-i -o", workingDirectory: server.Dir);
				Assert.Equal (0, install.ExitCode);
				Assert.Equal (new[] { Agent ("Hub|Receive|orftagent15.dll", true), Agent ("Hub|Routing|orftagent15.dll", true) }, File.ReadAllLines (server.Organization));
			}
		}

		[Fact]
		public void InstallEnablesAnAgentThatIsInstalledButDisabled ()
		{
			// Install-TransportAgent fails with "already exists" on a known identity, so -i must
			// enable the disabled receive agent instead of installing it again.
			using (TestServer server = TestServer.Exchange ("2010", Agent ("Hub|Receive|orftagent.dll", false), Agent ("Hub|Routing|orftagent.dll", true)))
			{
				Assert.Equal (0, server.Run ("orfmexhelper2.exe", "-i").ExitCode);
				Assert.Equal (Receive + "\r\nInstalled\r\nEnabled\r\n" + Routing + "\r\nInstalled\r\nEnabled", TestServer.Decode (server.Run ("orfmexhelper2.exe", "-s -o").Output));
			}
		}

		[Fact]
		public void HybridUninstallStopsAtAFailedFrontEndRemoval ()
		{
			// Two front-end agents of one identity make its removal fail.
			string[] organization = { Agent ("FrontEnd|Receive|orftagent15.dll", true), Agent ("FrontEnd|Receive|orftagent15.dll", true), Agent ("Hub|Receive|orftagent15.dll", true), Agent ("Hub|Routing|orftagent15.dll", true) };
			using (TestServer server = TestServer.Exchange ("Hybrid", organization))
			{
				var uninstall = server.Run ("orfmexhelper4.exe", "-u");
				Assert.Equal (255, uninstall.ExitCode);
				Assert.StartsWith ("ERROR: Could not uninstall the \"" + Receive + "\" transport agent.\r\nMore than one transport agents", uninstall.Output);
				// The file is unchanged, so the Hub agents are left in place as well as the two
				// front-end ones.
				Assert.Equal (organization, File.ReadAllLines (server.Organization));
			}
		}

		[Fact]
		public void UninstallForOrfPrintsNothingAndLeavesOtherAgents ()
		{
			// This agent has a foreign identity and must be the only record that survives.
			const string other = "agent|Hub|Other Agent|Other.AgentFactory|/opt/other.dll|True";
			using (TestServer server = TestServer.Exchange ("Mailbox", Agent ("Hub|Receive|orftagent15.dll", true), other, Agent ("Hub|Routing|orftagent15.dll", false)))
			{
				var uninstall = server.Run ("orfmexhelper4.exe", "-u -o");
				Assert.Equal (0, uninstall.ExitCode);
				// With -o a successful uninstall writes nothing at all.
				Assert.Equal ("", uninstall.Output);
				Assert.Equal (new[] { other }, File.ReadAllLines (server.Organization));
			}
		}

		[Fact]
		public void StatusShowsADisabledAgentAndAMissingOne ()
		{
			using (TestServer server = TestServer.Exchange ("2010", Agent ("Hub|Receive|orftagent.dll", false)))
			{
				// Without -o, status is a formatted list that reports a disabled agent as "Enabled
				// : No".
				var status = server.Run ("orfmexhelper2.exe", "-s");
				Assert.Equal (0, status.ExitCode);
				Assert.Contains ("Identity   : " + Receive, status.Output);
				Assert.Contains ("Enabled    : No", status.Output);
				Assert.Contains ("The ORF Routing Agent for Exchange is NOT installed.", status.Output);
			}
		}

		[Fact]
		public void HybridCountsTheReceiveAgentOnlyWhenBothScopesHaveIt ()
		{
			using (TestServer server = TestServer.Exchange ("Hybrid", Agent ("FrontEnd|Receive|orftagent15.dll", true), Agent ("Hub|Routing|orftagent15.dll", true)))
			{
				var status = server.Run ("orfmexhelper4.exe", "-o -s");
				// In the Hybrid role the receive agent counts only when both the Hub and FrontEnd
				// services have it; here only FrontEnd does.
				Assert.Equal (Receive + "\r\nNotInstalled\r\nNotEnabled\r\n" + Routing + "\r\nInstalled\r\nEnabled", TestServer.Decode (status.Output));
			}
		}

		[Fact]
		public void ReplayDirectoryIsTheTransportServersOrThisHostsTransportServices ()
		{
			// For the 2010 role the first server record, EX1, supplies the path.
			using (TestServer server = TestServer.Exchange ("2010", @"server|EX1|C:\Replay1", @"server|EX2|C:\Replay2"))
				Assert.Equal (@"Replay Directory path: C:\Replay1", server.Run ("orfmexhelper2.exe", "-gr").Output.Trim ());

			// Get-TransportService matches a server by its name, or by a fully qualified name that
			// begins with the name and a dot, so the record named after this host gives D:\Replay
			// and EX1 is ignored.
			string host = IPGlobalProperties.GetIPGlobalProperties ().HostName;
			using (TestServer server = TestServer.Exchange ("Mailbox", @"server|EX1|C:\Replay1", "server|" + host + @"|D:\Replay"))
				Assert.Equal (@"D:\Replay", TestServer.Decode (server.Run ("orfmexhelper4.exe", "-gr -o").Output));
		}

		[Fact]
		public void AFailingCmdletIsReportedWithItsCommandAndError ()
		{
			// No record matches this host, so the cmdlet reports "couldn't be found" and the
			// helper exits 255, quoting the command and the error.
			using (TestServer server = TestServer.Exchange ("Mailbox", @"server|EX1|C:\Replay1"))
			{
				var result = server.Run ("orfmexhelper4.exe", "-o -gr");
				Assert.Equal (255, result.ExitCode);
				string message = TestServer.Decode (result.Output);
				Assert.StartsWith ("Could not get the Replay Directory path due to a PowerShell command error.\r\nError executing PowerShell command.\r\nCommand: Get-TransportService -Identity ", message);
				Assert.Contains ("\r\nError: The transport service", message);
			}
		}

		[Fact]
		public void WithoutTheExchangeSnapInTheHelperFails ()
		{
			using (TestServer server = new TestServer ())
			{
				// A server made without a role gives the snap-in load failure and 255.
				var result = server.Run ("orfmexhelper2.exe", "-s -o");
				Assert.Equal (255, result.ExitCode);
				Assert.Contains ("Unable to load Exchange PowerShell management snap-ins.", TestServer.Decode (result.Output));
			}
		}

		[Fact]
		public void HealthMailboxAddressesAreTheSmtpOnesAndOnlyOnMailboxOrClientAccessServers ()
		{
			// Only SMTP addresses count, in either case: hm1, alias1 and hm2 are kept, and the
			// X500 and SIP addresses are dropped. The list ends with #END#.
			string[] organization = { "mailbox|HM1|SMTP:hm1@contoso.com|X500:/o=Contoso/cn=hm1|smtp:alias1@contoso.com", "mailbox|HM2|SIP:hm2@contoso.com|SMTP:hm2@contoso.com" };
			using (TestServer server = TestServer.Exchange ("ClientAccess", organization))
			{
				var result = server.Run ("orfmexhelper4.exe", "-ghm -o");
				Assert.Equal (0, result.ExitCode);
				Assert.Equal ("hm1@contoso.com\r\nalias1@contoso.com\r\nhm2@contoso.com\r\n#END#", TestServer.Decode (result.Output));
			}

			// The 2010 and Edge roles refuse -ghm with 255.
			foreach (string role in new[] { "2010", "Edge" })
			{
				using (TestServer server = TestServer.Exchange (role, organization))
				{
					var refused = server.Run (Helper (role), "-ghm");
					Assert.Equal (255, refused.ExitCode);
					Assert.StartsWith ("ERROR: Retrieving the list of Exchange Health Monitoring Mailbox email addresses is ", refused.Output);
				}
			}
		}

		[Fact]
		public void UpdateSavesTheAddressesWhenTheyChange ()
		{
			using (TestServer server = TestServer.Exchange ("Hybrid", "mailbox|HM2|SMTP:hm2@contoso.com", "mailbox|HM1|SMTP:hm1@contoso.com"))
			{
				var first = server.Run ("orfmexhelper4.exe", "-uhm");
				Assert.Equal (0, first.ExitCode);
				Assert.Contains ("The address list has been updated in the registry.\r\n\r\nNote that the MSExchangeTransport and MSExchangeFrontEndTransport services", first.Output);

				var second = server.Run ("orfmexhelper4.exe", "-uhm");
				Assert.Contains ("The address list was up to date. No changes were applied.", second.Output);
				// The second run finds no change, so there is no restart notice.
				Assert.DoesNotContain ("Note that", second.Output);
				Assert.Equal ("hm1@contoso.com\r\nhm2@contoso.com\r\n#END#", TestServer.Decode (server.Run ("orfmexhelper4.exe", "-uhm -o").Output));
			}
		}

		/// <summary>
		/// Row one differs only in case and order and counts as unchanged. Row two repeats hm2 and
		/// counts as changed, so duplicates matter.
		/// </summary>
		[Theory]
		[InlineData (false, "HM2@contoso.com", "hm1@CONTOSO.com")]
		[InlineData (true, "hm1@contoso.com", "hm2@contoso.com", "hm2@contoso.com")]
		public void SavedAddressesAreComparedIgnoringCaseAndOrder (bool changed, params string[] saved)
		{
			using (TestServer server = TestServer.Exchange ("ClientAccess", "mailbox|HM1|SMTP:hm1@contoso.com", "mailbox|HM2|SMTP:hm2@contoso.com"))
			{
				SaveAddresses (server, saved);
				var result = server.Run ("orfmexhelper4.exe", "-uhm");
				Assert.Equal (0, result.ExitCode);
				Assert.Equal (changed, result.Output.Contains ("has been updated"));
			}
		}

		[Fact]
		public void ProxyRunsTheHelperForTheDetectedExchangeAndRelaysItsResult ()
		{
			using (TestServer server = TestServer.Exchange ("Mailbox"))
			{
				// The proxy's folder holds orfmexhelper4.exe only.
				string bin = Directory.CreateDirectory (Path.Combine (server.Dir, "bin")).FullName;
				// The folder holds orfmexhelper4.exe but not orfmexhelper2.exe.
				foreach (string file in new[] { "orfmexhelper.exe", "orfmexhelper4.exe", "System.Management.Automation.dll" })
					File.Copy (Path.Combine (TestServer.BinDir, file), Path.Combine (bin, file));

				// The proxy runs orfmexhelper4.exe for the Mailbox role and passes on its output
				// and exit code, including 255 for a bad switch.
				var status = server.Run ("orfmexhelper.exe", "-o -s", binDir: bin);
				Assert.Equal (0, status.ExitCode);
				Assert.StartsWith (Receive + "\r\nNotInstalled\r\n", TestServer.Decode (status.Output));

				var bad = server.Run ("orfmexhelper.exe", "-x", binDir: bin);
				Assert.Equal (255, bad.ExitCode);
				Assert.StartsWith ("ERROR: Missing or invalid parameters.", bad.Output);

				// Without this registry key the proxy reaches for orfmexhelper2.exe, which the
				// folder lacks, so it exits 255 and names that file.
				Directory.Delete (Path.Combine (server.Dir, "registry/LocalMachine/software/microsoft/exchangeserver"), true);
				var exchange2010 = server.Run ("orfmexhelper.exe", "-s", binDir: bin);
				Assert.Equal (255, exchange2010.ExitCode);
				Assert.Contains ("orfmexhelper2.exe", exchange2010.Output);
			}
		}
	}
}

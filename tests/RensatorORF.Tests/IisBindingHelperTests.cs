/*
 * Tests the IIS binding helper from end to end. Each test writes an SMTP service state file, runs
 * the helper under Mono through TestServer, and checks the exit code, the output and the rewritten
 * file. Status output is Base64 text that decodes to four lines per virtual server: its ID, its
 * name, an inbound flag and an outbound flag. Options with an l prefix act on the
 * orfesmtp.ORFEnterpriseSmtpModule sink class, and the others act on ORFEventSink.EventSink.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Rensator.ORF.Tests
{
	public class IisBindingHelperTests
	{
		const string Inbound = "{F6628C8D-0D5E-11d2-AA68-00C04FA35B82}";
		const string Outbound = "{F6628C90-0D5E-11d2-AA68-00C04FA35B82}";
		/// <summary>
		/// A binding on server 1 for a different sink class; unbinding ORF's own sink must leave
		/// this line in the file unchanged.
		/// </summary>
		const string OtherSink = "binding|1|" + Inbound + "|{00000000-0000-0000-0000-000000000001}|Other|Other.Sink|True|Rule=RCPT|Priority=1";

		static TestServer SmtpService (params string[] bindings)
		{
			TestServer server = new TestServer ();
			// Seeds one info entry and two virtual servers, server 1 with a name and server 2
			// without one, then appends the given bindings.
			File.WriteAllLines (server.SmtpService, new[] { "entry|Info|IIsSmtpInfo", "entry|1|IIsSmtpServer|Default SMTP Virtual Server", "entry|2|IIsSmtpServer" }.Concat (bindings));
			return server;
		}

		static string Status (TestServer server, string args)
		{
			var status = server.Run ("orfiisbindinghelper.exe", args);
			Assert.Equal (0, status.ExitCode);
			// Successful output is Base64, so every caller first requires exit code 0 and then
			// gets the decoded text.
			return TestServer.Decode (status.Output);
		}

		[Fact]
		public void StatusListsTheVirtualServersWithTheEnabledBindingsOfTheCurrentOrLegacySink ()
		{
			using (TestServer server = SmtpService (
				"binding|1|" + Inbound + "|{00000000-0000-0000-0000-000000000002}|VS_ORFEnterprise_RCPT|ORFEventSink.EventSink|True|Rule=RCPT",
				"binding|1|" + Outbound + "|{00000000-0000-0000-0000-000000000003}|VS_ORFEnterprise_OUTBOUND|ORFEventSink.EventSink|False|Rule=MAIL",
				"binding|2|" + Outbound + "|{00000000-0000-0000-0000-000000000004}|VS_ORFEnterprise_OUTBOUND|orfesmtp.ORFEnterpriseSmtpModule|True|Rule=MAIL"))
			{
				// Only enabled bindings count. Server 1's outbound EventSink binding is False, so
				// it shows No, and server 2 has no name, so it is listed as [SMTP Virtual Server
				// #2].
				Assert.Equal ("1\nDefault SMTP Virtual Server\nYes\nNo\n2\n[SMTP Virtual Server #2]\nNo\nNo\n", Status (server, "-s"));
				// The legacy status reads only the module sink, so server 2's enabled outbound
				// MAIL binding is its one Yes.
				Assert.Equal ("1\nDefault SMTP Virtual Server\nNo\nNo\n2\n[SMTP Virtual Server #2]\nNo\nYes\n", Status (server, "-LStatus"));
			}
		}

		[Fact]
		public void BindAddsRcptAndEodInboundAndMailOutbound ()
		{
			using (TestServer server = SmtpService ())
			{
				// Options here are accepted in several spellings and cases: -b, -lbind, -s, -ls
				// and -LStatus.
				Assert.Equal (0, server.Run ("orfiisbindinghelper.exe", "-b:I:1").ExitCode);
				Assert.Equal (0, server.Run ("orfiisbindinghelper.exe", "-lbind:O:2").ExitCode);
				Assert.Equal ("1\nDefault SMTP Virtual Server\nYes\nNo\n2\n[SMTP Virtual Server #2]\nNo\nNo\n", Status (server, "-s"));
				Assert.Equal ("1\nDefault SMTP Virtual Server\nNo\nNo\n2\n[SMTP Virtual Server #2]\nNo\nYes\n", Status (server, "-ls"));

				// Field 3 is each binding's own GUID, which is new on every bind, so it is removed
				// before comparing.
				string[] bindings = File.ReadAllLines (server.SmtpService).Where (l => l.StartsWith ("binding|")).Select (l => string.Join ("|", l.Split ('|').Where ((f, i) => i != 3))).ToArray ();
				// Binding inbound adds two rules, RCPT and _EOD, while binding outbound adds only
				// MAIL; each gets priority 24574.
				Assert.Equal (new[] {
					"binding|1|" + Inbound + "|VS_ORFEnterprise_RCPT|ORFEventSink.EventSink|True|Rule=RCPT|Priority=24574",
					"binding|1|" + Inbound + "|VS_ORFEnterprise_EOD|ORFEventSink.EventSink|True|Rule=_EOD|Priority=24574",
					"binding|2|" + Outbound + "|VS_ORFEnterprise_OUTBOUND|orfesmtp.ORFEnterpriseSmtpModule|True|Rule=MAIL|Priority=24574" }, bindings);
			}
		}

		[Fact]
		public void UnbindRemovesOnlyThatSinksBindings ()
		{
			using (TestServer server = SmtpService (OtherSink))
			{
				server.Run ("orfiisbindinghelper.exe", "-b:I:1");
				server.Run ("orfiisbindinghelper.exe", "-lb:I:1");
				// Unbinding the current sink leaves the legacy binding on the same server in
				// place, as the next two asserts show.
				Assert.Equal (0, server.Run ("orfiisbindinghelper.exe", "-u:I:1").ExitCode);
				Assert.StartsWith ("1\nDefault SMTP Virtual Server\nNo\nNo\n", Status (server, "-s"));
				Assert.StartsWith ("1\nDefault SMTP Virtual Server\nYes\nNo\n", Status (server, "-ls"));
				Assert.Contains (OtherSink, File.ReadAllLines (server.SmtpService));
			}
		}

		[Theory]
		[InlineData ("", "This tool is a part of ORF and cannot be started directly.")]
		[InlineData ("-s -s", "Unexpected number of parameters.")]
		[InlineData ("-b:I:x", "Malformed SMTP Virtual Server ID \"x\" for binding or unbinding command.")]
		[InlineData ("-b:I", "Invalid number of arguments in parameter \"-b:I\".")]
		[InlineData ("-stat", "Unknown parameter \"-stat\".")]
		public void ParameterErrorsExitWith1 (string args, string message)
		{
			using (TestServer server = SmtpService ())
			{
				var result = server.Run ("orfiisbindinghelper.exe", args);
				Assert.Equal (1, result.ExitCode);
				// Parameter errors are printed as plain text, not Base64, which is why the output
				// is trimmed and not decoded.
				Assert.Equal ("ERROR: " + message, result.Output.Trim ());
			}
		}

		[Fact]
		public void AServerThatDoesNotExistGivesTheComErrorInBase64 ()
		{
			using (TestServer server = SmtpService ())
			{
				// Server 7 is not in the state file, which gives exit code 3 and a Base64 message
				// carrying the COM error code.
				var result = server.Run ("orfiisbindinghelper.exe", "-u:O:7");
				Assert.Equal (3, result.ExitCode);
				Assert.StartsWith ("COM error 0x80070490: ", TestServer.Decode (result.Output));
			}
		}
	}
}

/*
 * Drives the transport agents end to end: Setup() registers the engine's COM class, the SMTP and
 * routing agent keys and the settings key, then each test runs EdgeTransport.exe on message files
 * from examples/ inside a Sandbox. The checks read the engine's trace lines in Output (analysis
 * type, sender, authenticator, recipients, bypass, SCL, size, verdict), the files under the
 * sandbox's delivered/, backup/ and log/ folders, and the event log files. Settings written
 * between runs change only the later runs, and log rows and backups pile up in the one sandbox
 * folder, so the order of steps inside a using block matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using ObvoVik.Exchange.TransportAgent;
using Xunit;

namespace ObvoVik.Exchange.Tests
{
	/// <summary>
	/// The agents as the stand-in transport host runs them, scanning through the stand-in engine.
	/// </summary>
	public class TransportAgentTests
	{
		private const string KeyAgents = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\TransportAgents\";
		/// <summary>
		/// Values the agents read: PathLogDetections and PathBackupMessages here, and
		/// AddrToMoveSpam, AddrToMoveCF and SizeLogDetections as later tests set them.
		/// </summary>
		private const string KeySettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Exchange";
		private const string LogFile = @"log/ExchangeLogDetections.csv";

		/// <summary>
		/// The flags decide which agent keys exist; backups: false leaves PathBackupMessages unset,
		/// and then no backup folder is created at all.
		/// </summary>
		private static Sandbox Setup(bool smtp = true, bool routing = true, bool backups = true)
		{
			var sandbox = new Sandbox();
			sandbox.Set(@"HKEY_CLASSES_ROOT\CLSID\{07D6F8E1-397B-4045-934D-8998A4B8CF01}\InprocServer32", "",
				Path.Combine(Sandbox.Bin, "PSINExAnTransport64.dll"));
			if (smtp)
			{
				AddAgent(sandbox, "ObvoVik for Exchange Servers SMTP Agent", "PsinExSmtpReceiveAgentFactory");
			}
			if (routing)
			{
				AddAgent(sandbox, "ObvoVik for Exchange Servers Routing Agent", "PsinExRoutingAgentFactory");
			}
			sandbox.Set(KeySettings, "PathLogDetections", sandbox.PathOf("log"));
			if (backups)
			{
				sandbox.Set(KeySettings, "PathBackupMessages", sandbox.PathOf("backup"));
			}
			return sandbox;
		}

		private static void AddAgent(Sandbox sandbox, string name, string factory)
		{
			sandbox.Set(KeyAgents + name, "AssemblyPath", Path.Combine(Sandbox.Bin, "PSINExTransportAgent.dll"));
			sandbox.Set(KeyAgents + name, "TransportAgentFactory", "ObvoVik.Exchange.TransportAgent." + factory);
			sandbox.Set(KeyAgents + name, "Enabled", 1);
		}

		private static string Example(string name)
		{
			return Path.Combine(Sandbox.Examples, name);
		}

		private static string[] LogRows(Sandbox sandbox)
		{
			// Skips the header row; File.ReadAllLines throws if no detection has been logged yet.
			return File.ReadAllLines(sandbox.PathOf(LogFile)).Skip(1).ToArray();
		}

		private static int Backups(Sandbox sandbox, string folder)
		{
			var path = sandbox.PathOf("backup/" + folder);
			// A folder never created counts as zero backups.
			return Directory.Exists(path) ? Directory.GetFiles(path, "*.eml").Length : 0;
		}

		[Fact]
		public void CleanMessageIsDeliveredUnchanged()
		{
			using (var sandbox = Setup())
			{
				Assert.Equal(0, sandbox.Run("EdgeTransport.exe", "/auth:ann", Example("clean.eml")));

				// The authenticated sender gets bypass=1 on the type 5 pass but bypass=0 on the
				// type 3 pass; clean verdicts on both leave the delivered copy byte for byte the
				// same and write no log.
				var read = "sender=ann@example.com auth=ann recipients=2:bob@example.com;carl@example.com";
				Assert.Contains("PSINExAnTransport64: type=5 " + read + " bypass=1 scl=0 size=237 verdict=clean", sandbox.Output);
				Assert.Contains("PSINExAnTransport64: type=3 " + read + " bypass=0 scl=0 size=237 verdict=clean", sandbox.Output);
				Assert.Contains("clean.eml: delivered to bob@example.com, carl@example.com (SCL none)", sandbox.Output);
				Assert.Equal(File.ReadAllBytes(Example("clean.eml")), File.ReadAllBytes(sandbox.PathOf("delivered/clean.eml")));
				Assert.False(File.Exists(sandbox.PathOf(LogFile)));
			}
		}

		[Fact]
		public void EicarInTheBodyIsRejectedAtEndOfDataAndDeletedAtSubmission()
		{
			using (var sandbox = Setup())
			{
				sandbox.Run("EdgeTransport.exe", Example("eicar-body.eml"));
				// With the SMTP agent in place the message is refused during the SMTP session with
				// SubmitDenied and its copy lands in smtp/deleted.
				Assert.Contains("eicar-body.eml: rejected " + SmtpResponse.SubmitDenied, sandbox.Output);
				Assert.Equal(1, Backups(sandbox, "smtp/deleted"));
			}
			using (var sandbox = Setup(smtp: false))
			{
				sandbox.Run("EdgeTransport.exe", Example("eicar-body.eml"));
				Assert.Contains("eicar-body.eml: deleted", sandbox.Output);
				Assert.EndsWith("\tTest virus\t\tUnknown\tDeleted", LogRows(sandbox).Single());
				Assert.Equal(1, Backups(sandbox, "submitted/deleted"));
				Assert.False(Directory.Exists(sandbox.PathOf("delivered")));
			}
		}

		[Fact]
		public void EicarInAnAttachmentIsRemoved()
		{
			using (var sandbox = Setup())
			{
				sandbox.Run("EdgeTransport.exe", Example("eicar-attachment.eml"));

				Assert.Contains("eicar-attachment.eml: delivered to bob@example.com, carl@example.com", sandbox.Output);
				var delivered = File.ReadAllText(sandbox.PathOf("delivered/eicar-attachment.eml"));
				// The attachment is cut from the delivered copy while the body stays, and the log
				// row names report.com with the action Modified.
				Assert.Contains("The report is attached.", delivered);
				Assert.DoesNotContain("report.com", delivered);
				Assert.EndsWith("\tReport\treport.com\tUnknown\tModified", LogRows(sandbox).Single());
			}
		}

		[Fact]
		public void SpamIsTaggedWithScl9OrMovedToTheSpamAddress()
		{
			using (var sandbox = Setup(routing: false))
			{
				// With no spam address set, a spam verdict is still delivered to the original
				// recipients, with an SCL 9 header added.
				sandbox.Run("EdgeTransport.exe", Example("gtube.eml"));
				Assert.Contains("gtube.eml: delivered to bob@example.com, carl@example.com (SCL 9)", sandbox.Output);
				Assert.Contains("X-MS-Exchange-Organization-SCL: 9", File.ReadAllText(sandbox.PathOf("delivered/gtube.eml")));

				// A lower SCL that the message came with is raised
				File.WriteAllText(sandbox.PathOf("scl5.eml"), "X-MS-Exchange-Organization-SCL: 5\r\n" + File.ReadAllText(Example("gtube.eml")));
				sandbox.Run("EdgeTransport.exe", sandbox.PathOf("scl5.eml"));
				// The engine is handed the incoming SCL of 5, and the delivered copy carries
				// exactly one SCL 9 header.
				Assert.Contains("scl=5", sandbox.Output);
				Assert.Single(Regex.Matches(File.ReadAllText(sandbox.PathOf("delivered/scl5.eml")), "X-MS-Exchange-Organization-SCL: 9"));

				// Once AddrToMoveSpam is set the message goes to that address alone and gets no
				// SCL.
				sandbox.Set(KeySettings, "AddrToMoveSpam", "spam@example.com");
				sandbox.Run("EdgeTransport.exe", Example("gtube.eml"));
				Assert.Contains("gtube.eml: delivered to spam@example.com (SCL none)", sandbox.Output);

				var rows = LogRows(sandbox);
				// Three rows: gtube.eml, scl5.eml and the redirected gtube.eml; the middle one
				// isn't checked.
				Assert.Equal(3, rows.Length);
				Assert.EndsWith("\tCheap offer\t\tAntiSpam\tSCL Tagged", rows[0]);
				Assert.EndsWith("\tCheap offer\t\tAntiSpam\tForwarded", rows[2]);
			}
		}

		[Fact]
		public void ExecutableAttachmentIsMovedToTheContentFilterAddress()
		{
			using (var sandbox = Setup(routing: false))
			{
				sandbox.Run("EdgeTransport.exe", Example("exe-attachment.eml"));
				// Without AddrToMoveCF the message reaches its recipients as is; every log row,
				// whichever run wrote it, must name setup.exe, Content Filter and Forwarded.
				Assert.Contains("exe-attachment.eml: delivered to bob@example.com, carl@example.com (SCL none)", sandbox.Output);

				sandbox.Set(KeySettings, "AddrToMoveCF", "quarantine@example.com");
				sandbox.Run("EdgeTransport.exe", Example("exe-attachment.eml"));
				Assert.Contains("exe-attachment.eml: delivered to quarantine@example.com (SCL none)", sandbox.Output);
				Assert.All(LogRows(sandbox), row => Assert.EndsWith("\tTool\tsetup.exe\tContent Filter\tForwarded", row));
			}
		}

		[Fact]
		public void AntispamBypassAndAnalyzedMessages()
		{
			using (var sandbox = Setup(routing: false))
			{
				// An authenticated sender gets bypass=1, so the spam test message scans clean and
				// gets no SCL.
				sandbox.Run("EdgeTransport.exe", "/auth:ann", Example("gtube.eml"));
				Assert.Contains("bypass=1 scl=0 size=289 verdict=clean", sandbox.Output);
				Assert.Contains("(SCL none)", sandbox.Output);
			}
			using (var sandbox = Setup(smtp: false))
			{
				// Analyzed at submission: the routed event does not scan it again
				sandbox.Run("EdgeTransport.exe", Example("clean.eml"));
				Assert.Single(Regex.Matches(sandbox.Output, "type=3 "));

				// A message that reaches the routed event unanalyzed is scanned with the bypass set
				sandbox.Call(RaiseRoutedMessage, Example("gtube.eml"));
				// The MailItem built in RaiseRoutedMessage has an empty authenticator and no
				// recipients, hence auth= and recipients=0:.
				Assert.Contains("type=3 sender=ann@example.com auth= recipients=0: bypass=1 scl=0 size=289 verdict=clean", sandbox.Output);
			}
		}

		/// <summary>
		/// Runs inside the sandbox's domain through Sandbox.Call, so what it prints lands in
		/// Output; it creates the routing agent with its factory and raises the routed event on a
		/// MailItem read from the file, with a fixed sender.
		/// </summary>
		private static void RaiseRoutedMessage(string file)
		{
			// The host registers the engine's COM activation
			EdgeTransport.Program.Main(new[] { Example("clean.eml") });
			MailItem item;
			using (var stream = File.OpenRead(file))
			{
				item = new MailItem(stream) { FromAddress = new RoutingAddress("ann@example.com"), OriginalAuthenticator = "" };
			}
			var agent = new PsinExRoutingAgentFactory().CreateAgent(new SmtpServer());
			agent.RaiseRoutedMessage(new RoutedMessageEventSource(), new QueuedMessageEventArgs(item));
		}

		[Fact]
		public void TnefEmptyAndOversizedMessagesAreBackedUpNotLogged()
		{
			using (var sandbox = Setup(smtp: false))
			{
				// tnef.eml never reaches the engine, yet it is backed up under submitted/error.
				sandbox.Run("EdgeTransport.exe", Example("tnef.eml"));
				Assert.DoesNotContain("PSINExAnTransport64", sandbox.Output);
				Assert.Equal(1, Backups(sandbox, "submitted/error"));
			}
			using (var sandbox = Setup())
			{
				// big.eml is clean.eml plus 1024 * 1024 bytes of x; it ends in a timeout and
				// empty.eml in an error with size=0, each backed up at both stages, and neither is
				// logged.
				File.WriteAllText(sandbox.PathOf("big.eml"), File.ReadAllText(Example("clean.eml")) + new string('x', 1024 * 1024));
				sandbox.Run("EdgeTransport.exe", Example("empty.eml"), sandbox.PathOf("big.eml"));

				Assert.Contains("size=0 verdict=error", sandbox.Output);
				Assert.Contains("verdict=timeout", sandbox.Output);
				Assert.Equal(1, Backups(sandbox, "smtp/error"));
				Assert.Equal(1, Backups(sandbox, "smtp/timeout"));
				Assert.Equal(1, Backups(sandbox, "submitted/error"));
				Assert.Equal(1, Backups(sandbox, "submitted/timeout"));
				Assert.False(File.Exists(sandbox.PathOf(LogFile)));
			}
		}

		[Fact]
		public void DetectionLogRowsEventsAndRotation()
		{
			using (var sandbox = Setup(routing: false))
			{
				// Two detections give a header plus two rows; the last belongs to
				// exe-attachment.eml, and its seven tab-separated fields start with a date within
				// five minutes of now.
				sandbox.Run("EdgeTransport.exe", Example("gtube.eml"), Example("exe-attachment.eml"));
				var lines = File.ReadAllLines(sandbox.PathOf(LogFile));
				Assert.Equal("Date\tFrom\tTo\tSubject\tAttachments\tProtection\tAction", lines[0]);
				Assert.Equal(3, lines.Length);
				var fields = lines[2].Split('\t');
				Assert.Equal(7, fields.Length);
				Assert.True(DateTime.Now - DateTime.Parse(fields[0]) < TimeSpan.FromMinutes(5));
				Assert.Equal(new[] { "ann@example.com", "bob@example.com;carl@example.com", "Tool", "setup.exe", "Content Filter", "Forwarded" },
					fields.Skip(1));
				// The event log files sit under the sandbox's eventlog folder because Sandbox
				// points MONO_EVENTLOG_TYPE there.
				var events = Directory.GetFiles(sandbox.PathOf("eventlog"), "*.log", SearchOption.AllDirectories)
					.Select(File.ReadAllText).ToList();
				Assert.Contains(events, text => text.Contains("Subject: Tool") && text.Contains("Action: Forwarded"));

				// Once the log has reached SizeLogDetections MB it is moved aside
				sandbox.Set(KeySettings, "SizeLogDetections", 1);
				// 1024 * 1024 bytes of filler take the log to the 1 MB limit, so this run moves it
				// to ExchangeLogDetections.old.csv and starts a new log whose only row is this
				// message's.
				File.AppendAllText(sandbox.PathOf(LogFile), new string('x', 1024 * 1024));
				sandbox.Run("EdgeTransport.exe", Example("gtube.eml"));
				Assert.True(new FileInfo(sandbox.PathOf("log/ExchangeLogDetections.old.csv")).Length > 1024 * 1024);
				Assert.EndsWith("\tSCL Tagged", LogRows(sandbox).Single());
			}
		}

		[Fact]
		public void BackupsBeforeAndAfterEachScanOnlyWhenConfigured()
		{
			using (var sandbox = Setup())
			{
				// With both agents and backups on, a clean message is copied before and after the
				// SMTP and submission scans and once to routed/before; the smtp/before copy equals
				// the input bytes.
				sandbox.Run("EdgeTransport.exe", Example("clean.eml"));
				foreach (var folder in new[] { "smtp/before", "smtp/after", "submitted/before", "submitted/after", "routed/before" })
				{
					Assert.Equal(1, Backups(sandbox, folder));
				}
				var backup = Directory.GetFiles(sandbox.PathOf("backup/smtp/before")).Single();
				Assert.Equal(File.ReadAllBytes(Example("clean.eml")), File.ReadAllBytes(backup));
			}
			using (var sandbox = Setup(backups: false))
			{
				// With PathBackupMessages unset, not even a rejected message leaves a backup
				// folder.
				sandbox.Run("EdgeTransport.exe", Example("eicar-body.eml"));
				Assert.Contains("rejected", sandbox.Output);
				Assert.False(Directory.Exists(sandbox.PathOf("backup")));
			}
		}
	}
}

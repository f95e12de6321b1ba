/*
 * Runs the agent manager program through Sandbox.Run on a registry seeded by Exchange(), then
 * checks its exit code, its printed lines and the registry values it leaves. Exchange() writes the
 * transport service's ImagePath, four Msi version values under a setup key and the product's
 * install Path, which points at bin where the agent assembly and the engine DLL lie. Each Run
 * unloads the sandbox's domain, so a later Get or Run sees what an earlier run wrote, and steps
 * inside one using block build on each other in order. Exit code 0 means success and 1 failure;
 * Status commands return -1 when their agents are installed and -2 otherwise.
 */
using System.IO;
using Xunit;

namespace ObvoVik.Exchange.Tests
{
	/// <summary>
	/// PsinExTransportAgentManager.Main on a registry set up as Exchange's and the product's setup would.
	/// </summary>
	public class ManagerTests
	{
		/// <summary>
		/// Resolved against Sandbox.Bin by Sandbox.Run, which starts its Main in a fresh
		/// application domain.
		/// </summary>
		private const string Manager = "PsinExTransportAgentManager.exe";
		private const string KeyAgents = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\TransportAgents\";
		private const string RoutingAgent = KeyAgents + "ObvoVik for Exchange Servers Routing Agent";
		private const string SmtpAgent = KeyAgents + "ObvoVik for Exchange Servers SMTP Agent";
		/// <summary>
		/// Default value of the engine class's InprocServer32 key; install writes the engine DLL's
		/// path there and uninstall removes it once no agent is left.
		/// </summary>
		private const string KeyEngine = @"HKEY_CLASSES_ROOT\CLSID\{07D6F8E1-397B-4045-934D-8998A4B8CF01}\InprocServer32";
		private const string KeyExchange = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\";

		/// <summary>
		/// A null versionKey skips the four Msi values so a test can seed other version keys or
		/// none; with the defaults the manager reports v2019 (15.2.1118.7), the build numbers 1118
		/// and 7 being fixed here.
		/// </summary>
		private static Sandbox Exchange(string versionKey = @"ExchangeServer\v15\Setup", int major = 15, int minor = 2)
		{
			var sandbox = new Sandbox();
			sandbox.Set(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MSExchangeTransport", "ImagePath",
				Path.Combine(Sandbox.Bin, "EdgeTransport.exe"));
			if (versionKey != null)
			{
				sandbox.Set(KeyExchange + versionKey, "MsiProductMajor", major);
				sandbox.Set(KeyExchange + versionKey, "MsiProductMinor", minor);
				sandbox.Set(KeyExchange + versionKey, "MsiBuildMajor", 1118);
				sandbox.Set(KeyExchange + versionKey, "MsiBuildMinor", 7);
			}
			sandbox.Set(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Setup", "Path", Sandbox.Bin);
			return sandbox;
		}

		/// <summary>
		/// Major 14, minor 0 under the v14 key, which the manager reports as v2010; there
		/// InstallSMTP and StatusSMTP fail.
		/// </summary>
		private static Sandbox Exchange2010()
		{
			return Exchange(@"ExchangeServer\v14\Setup", 14, 0);
		}

		[Fact]
		public void ArgumentErrors()
		{
			using (var sandbox = Exchange())
			{
				// No argument, two arguments and a command in the wrong case each give exit code 1
				// with their own message.
				Assert.Equal(1, sandbox.Run(Manager));
				Assert.Contains(">> Error: Parameter required", sandbox.Output);
				Assert.Equal(1, sandbox.Run(Manager, "Install", "Status"));
				Assert.Contains(">> Error: Extra parameter detected", sandbox.Output);
				Assert.Equal(1, sandbox.Run(Manager, "install"));
				Assert.Contains("Parameter error (Note: This program is case sensitive) = install", sandbox.Output);
				Assert.Contains("> Result install: 1 => Failure", sandbox.Output);
			}
		}

		[Fact]
		public void ExchangeDetection()
		{
			// With no key set at all the manager reports Exchange as not installed and exits with
			// 1.
			using (var sandbox = new Sandbox())
			{
				Assert.Equal(1, sandbox.Run(Manager, "Status"));
				Assert.Contains(">> Error: MS Exchange is not installed", sandbox.Output);
			}
			// Each row pairs a setup key and Msi version with the name the manager prints; Status
			// gives -2 for all of them because no agent is installed yet.
			var versions = new[]
			{
				new { Key = @"Exchange\v8.0\Setup", Major = 8, Minor = 0, Name = "v2007 (8.0.1118.7)" },
				new { Key = @"ExchangeServer\v14\Setup", Major = 14, Minor = 0, Name = "v2010 (14.0.1118.7)" },
				new { Key = @"ExchangeServer\v15\Setup", Major = 15, Minor = 0, Name = "v2013 (15.0.1118.7)" },
				new { Key = @"ExchangeServer\v15\Setup", Major = 15, Minor = 1, Name = "v2016 (15.1.1118.7)" },
				new { Key = @"ExchangeServer\v15\Setup", Major = 15, Minor = 2, Name = "v2019 (15.2.1118.7)" }
			};
			foreach (var version in versions)
			{
				using (var sandbox = Exchange(version.Key, version.Major, version.Minor))
				{
					Assert.Equal(-2, sandbox.Run(Manager, "Status"));
					Assert.Contains("> MS Exchange version detected = " + version.Name, sandbox.Output);
				}
			}
			using (var sandbox = Exchange(null))
			{
				// Without Msi values the manager reads these two: "ExchangeServerAdmin Version" 65
				// prints as 6.5, and CurrentBuild, holding 7638 above its low 16 bits and 2 in
				// them, prints as 2.7638, giving 6.5.2.7638.
				sandbox.Set(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Exchange\Setup", "ExchangeServerAdmin Version", 65);
				sandbox.Set(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Exchange\Setup", "CurrentBuild", (7638 << 16) | 2);
				Assert.Equal(1, sandbox.Run(Manager, "Status"));
				Assert.Contains("> MS Exchange version detected = v2003 (6.5.2.7638)", sandbox.Output);
				Assert.Contains(">> Error: Incompatible version of MS Exchange with this manager", sandbox.Output);
			}
			using (var sandbox = Exchange(null))
			{
				Assert.Equal(1, sandbox.Run(Manager, "Status"));
				Assert.Contains(">> Error: Cannot determine MS Exchange version", sandbox.Output);
			}
		}

		[Fact]
		public void InstallRegistersTheEngineAndEnablesTheAgents()
		{
			using (var sandbox = Exchange())
			{
				// Install returns 0, registers the engine from bin and enables both agents; the
				// EdgeTransport run after it shows them active by rejecting eicar-body.eml.
				Assert.Equal(0, sandbox.Run(Manager, "Install"));
				Assert.Contains("> Result Install: 0 => Sucess", sandbox.Output);
				Assert.Equal(Sandbox.Bin + @"\PSINExAnTransport64.dll", sandbox.Get(KeyEngine, ""));
				Assert.Equal(1, sandbox.Get(RoutingAgent, "Enabled"));
				Assert.Equal(1, sandbox.Get(SmtpAgent, "Enabled"));
				Assert.Equal(Sandbox.Bin + @"\PSINExTransportAgent.dll", sandbox.Get(SmtpAgent, "AssemblyPath"));

				sandbox.Run("EdgeTransport.exe", Path.Combine(Sandbox.Examples, "eicar-body.eml"));
				Assert.Contains("eicar-body.eml: rejected", sandbox.Output);
			}
			using (var sandbox = Exchange())
			{
				// InstallRouting registers the engine as well but leaves the SMTP agent's key
				// without an Enabled value.
				Assert.Equal(0, sandbox.Run(Manager, "InstallRouting"));
				Assert.Equal(1, sandbox.Get(RoutingAgent, "Enabled"));
				Assert.Null(sandbox.Get(SmtpAgent, "Enabled"));
				Assert.NotNull(sandbox.Get(KeyEngine, ""));
			}
			using (var sandbox = Exchange())
			{
				Assert.Equal(0, sandbox.Run(Manager, "InstallSMTP"));
				Assert.Null(sandbox.Get(RoutingAgent, "Enabled"));
				Assert.Equal(1, sandbox.Get(SmtpAgent, "Enabled"));
			}
			using (var sandbox = Exchange2010())
			{
				// On Exchange 2010 InstallSMTP fails, while Install sets up the routing agent
				// alone.
				Assert.Equal(1, sandbox.Run(Manager, "InstallSMTP"));
				Assert.Contains(">> Error: Incompatible command with this MS Exchange version", sandbox.Output);
				Assert.Equal(0, sandbox.Run(Manager, "Install"));
				Assert.Equal(1, sandbox.Get(RoutingAgent, "Enabled"));
				Assert.Null(sandbox.Get(SmtpAgent, "Enabled"));
			}
		}

		[Fact]
		public void UninstallRemovesTheAgentsAndTheEngineOnceBothAreGone()
		{
			using (var sandbox = Exchange())
			{
				sandbox.Run(Manager, "Install");
				// Uninstall removes the engine registration and both agents, so the next
				// EdgeTransport run loads none.
				Assert.Equal(0, sandbox.Run(Manager, "Uninstall"));
				Assert.Null(sandbox.Get(KeyEngine, ""));
				Assert.Null(sandbox.Get(RoutingAgent, "Enabled"));
				Assert.Null(sandbox.Get(SmtpAgent, "Enabled"));
				sandbox.Run("EdgeTransport.exe", Path.Combine(Sandbox.Examples, "eicar-body.eml"));
				Assert.DoesNotContain("Loaded agent", sandbox.Output);
			}
			using (var sandbox = Exchange())
			{
				sandbox.Run(Manager, "Install");
				// The engine registration stays while either agent is installed and goes with the
				// second one, in either order.
				Assert.Equal(0, sandbox.Run(Manager, "UninstallRouting"));
				Assert.Null(sandbox.Get(RoutingAgent, "Enabled"));
				Assert.NotNull(sandbox.Get(KeyEngine, ""));
				Assert.Equal(0, sandbox.Run(Manager, "UninstallSMTP"));
				Assert.Null(sandbox.Get(SmtpAgent, "Enabled"));
				Assert.Null(sandbox.Get(KeyEngine, ""));
			}
			using (var sandbox = Exchange())
			{
				sandbox.Run(Manager, "Install");
				Assert.Equal(0, sandbox.Run(Manager, "UninstallSMTP"));
				Assert.NotNull(sandbox.Get(KeyEngine, ""));
				Assert.Equal(0, sandbox.Run(Manager, "UninstallRouting"));
				Assert.Null(sandbox.Get(KeyEngine, ""));
			}
		}

		[Fact]
		public void StatusCommands()
		{
			using (var sandbox = Exchange())
			{
				// -2 until every agent a Status command covers is installed, -1 after; plain
				// Status covers both, so it stays -2 with only the routing agent in.
				Assert.Equal(-2, sandbox.Run(Manager, "Status"));
				Assert.Equal(-2, sandbox.Run(Manager, "StatusRouting"));
				Assert.Equal(-2, sandbox.Run(Manager, "StatusSMTP"));
				sandbox.Run(Manager, "InstallRouting");
				Assert.Equal(-2, sandbox.Run(Manager, "Status"));
				Assert.Equal(-1, sandbox.Run(Manager, "StatusRouting"));
				Assert.Equal(-2, sandbox.Run(Manager, "StatusSMTP"));
				sandbox.Run(Manager, "InstallSMTP");
				Assert.Equal(-1, sandbox.Run(Manager, "Status"));
				Assert.Contains("> Result Status: -1 => Installed", sandbox.Output);
				Assert.Equal(-1, sandbox.Run(Manager, "StatusSMTP"));
			}
			using (var sandbox = Exchange2010())
			{
				Assert.Equal(1, sandbox.Run(Manager, "StatusSMTP"));
			}
		}

		[Fact]
		public void FailingExchangeCommandsFailTheOperation()
		{
			using (var sandbox = Exchange())
			{
				// The sandbox's own folder holds no agent assembly, so Install-TransportAgent
				// fails its file check, the manager returns 1 and no agent key is written.
				sandbox.Set(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Setup", "Path", sandbox.Folder);
				Assert.Equal(1, sandbox.Run(Manager, "InstallRouting"));
				Assert.Contains("doesn't exist", sandbox.Output);
				Assert.Null(sandbox.Get(RoutingAgent, "Enabled"));
			}
			using (var sandbox = Exchange())
			{
				// The agent is in the install folder, the engine isn't: regsvr32 fails
				File.Copy(Path.Combine(Sandbox.Bin, "PSINExTransportAgent.dll"), Path.Combine(sandbox.Folder, "PSINExTransportAgent.dll"));
				sandbox.Set(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Setup", "Path", sandbox.Folder);
				// Loading the absent engine DLL fails inside regsvr32, which then exits with 3;
				// the manager reports failure and no engine key is left.
				Assert.Equal(1, sandbox.Run(Manager, "InstallRouting"));
				Assert.Null(sandbox.Get(KeyEngine, ""));
			}
			using (var sandbox = Exchange())
			{
				// A routing agent key already present makes Install-TransportAgent throw "already
				// exists", which fails the whole Install.
				sandbox.Set(RoutingAgent, "AssemblyPath", Path.Combine(Sandbox.Bin, "PSINExTransportAgent.dll"));
				sandbox.Set(RoutingAgent, "Enabled", 0);
				Assert.Equal(1, sandbox.Run(Manager, "Install"));
				Assert.Contains("already exists", sandbox.Output);
			}
		}
	}
}

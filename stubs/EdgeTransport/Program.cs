// Stand-in for Exchange's transport service (EdgeTransport.exe): loads the enabled agents from the agents
// store and passes each message file through their events, as Exchange's pipeline would.
//   EdgeTransport.exe [/auth:NAME] FILE.eml...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;

namespace EdgeTransport
{
	public static class Program
	{
		private const string KeyTransportAgents = @"SOFTWARE\Microsoft\ExchangeServer\TransportAgents";
		private const string KeyClsid = @"HKEY_CLASSES_ROOT\CLSID\";

		private delegate IntPtr ComActivator(ref Guid clsid);

		// Kept here so that the native side's pointer stays valid
		private static readonly ComActivator RegisteredActivator = Activate;

		[DllImport("ole32.dll")]
		private static extern void SetActivator(ComActivator activator);

		public static int Main(string[] args)
		{
			var authenticator = args.Where(arg => arg.StartsWith("/auth:")).Select(arg => arg.Substring(6)).LastOrDefault();
			var files = args.Where(arg => !arg.StartsWith("/auth:")).ToList();
			if (files.Count == 0)
			{
				Console.WriteLine("Usage: EdgeTransport.exe [/auth:NAME] FILE.eml...");
				return 1;
			}

			SetActivator(RegisteredActivator);
			var factories = LoadAgentFactories();
			foreach (var file in files)
			{
				Console.WriteLine(Path.GetFileName(file) + ": " + Deliver(file, authenticator, factories));
			}
			return 0;
		}

		private static List<object> LoadAgentFactories()
		{
			var factories = new List<object>();
			using (var agents = Registry.LocalMachine.OpenSubKey(KeyTransportAgents))
			{
				foreach (var name in agents == null ? new string[0] : agents.GetSubKeyNames())
				{
					using (var agent = agents.OpenSubKey(name))
					{
						if ((int) agent.GetValue("Enabled", 0) == 1)
						{
							var assembly = Assembly.LoadFrom(((string) agent.GetValue("AssemblyPath")).Replace('\\', '/'));
							factories.Add(assembly.CreateInstance((string) agent.GetValue("TransportAgentFactory"), false));
							Console.WriteLine("Loaded agent: " + name);
						}
					}
				}
			}
			return factories;
		}

		private static string Deliver(string file, string authenticator, List<object> factories)
		{
			MailItem item;
			using (var stream = File.OpenRead(file))
			{
				item = new MailItem(stream);
			}
			var mime = item.Message.Mime;
			// Exchange takes a message's sender and recipients from the SMTP envelope (MAIL FROM
			// and RCPT TO). This stub copies them from the From, To and Cc headers, so Bcc
			// addresses never become recipients.
			item.FromAddress = new RoutingAddress(mime.From.Mailboxes.Select(mailbox => mailbox.Address).FirstOrDefault());
			item.OriginalAuthenticator = authenticator ?? "";
			foreach (var mailbox in mime.To.Mailboxes.Concat(mime.Cc.Mailboxes))
			{
				item.Recipients.Add(new RoutingAddress(mailbox.Address));
			}

			var server = new SmtpServer();
			// Exchange sets AntispamBypass from the session's permissions; here any /auth argument
			// sets it.
			var session = new SmtpSession { AntispamBypass = authenticator != null };
			foreach (var factory in factories.OfType<SmtpReceiveAgentFactory>())
			{
				var source = new ReceiveMessageEventSource();
				factory.CreateAgent(server).RaiseEndOfData(source, new EndOfDataEventArgs(session, item));
				if (source.Rejection != null)
				{
					return "rejected " + source.Rejection;
				}
			}

			var routingAgents = factories.OfType<RoutingAgentFactory>().Select(factory => factory.CreateAgent(server)).ToList();
			var submitted = new SubmittedMessageEventSource();
			routingAgents.ForEach(agent => agent.RaiseSubmittedMessage(submitted, new QueuedMessageEventArgs(item)));
			var routed = new RoutedMessageEventSource();
			if (!submitted.Deleted)
			{
				routingAgents.ForEach(agent => agent.RaiseRoutedMessage(routed, new QueuedMessageEventArgs(item)));
			}
			if (submitted.Deleted || routed.Deleted)
			{
				return "deleted";
			}

			Directory.CreateDirectory("delivered");
			using (var content = item.GetMimeReadStream())
			using (var delivered = File.Create(Path.Combine("delivered", Path.GetFileName(file))))
			{
				content.CopyTo(delivered);
			}
			var scl = item.Message.MimeDocument.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
			return "delivered to " + String.Join(", ", item.Recipients.Select(recipient => recipient.Address)) +
				" (SCL " + (scl == null ? "none" : scl.Value) + ")";
		}

		private static IntPtr Activate(ref Guid clsid)
		{
			try
			{
				var path = Registry.GetValue(KeyClsid + clsid.ToString("B") + @"\InprocServer32", "", null) as string;
				if (path != null)
				{
					var id = clsid;
					var type = Assembly.LoadFrom(path.Replace('\\', '/')).GetTypes().FirstOrDefault(t => t.IsClass && t.GUID == id);
					if (type != null)
					{
						return Marshal.GetIUnknownForObject(Activator.CreateInstance(type));
					}
				}
			}
			catch (Exception exception)
			{
				Console.WriteLine("CoCreateInstance: " + exception.Message);
			}
			return IntPtr.Zero;
		}
	}
}

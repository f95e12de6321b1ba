// Stand-in for the antivirus engine (PSINExAnTransport64.dll): a COM class that reads a message through
// the agent's callback and answers with the test rules below (EICAR, GTUBE, .exe attachments, size).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using MimeKit;
using PSINExTransportInterop;

namespace PSINExAnTransport64
{
	[ComVisible(true), Guid("07D6F8E1-397B-4045-934D-8998A4B8CF01"), ClassInterface(ClassInterfaceType.None)]
	public class PSExAnTransportScan : IPSExAnTransportScanInvoke
	{
		private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
		private const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";
		private const int MaxContentLength = 1024 * 1024;
		private const string KeyNanoavExchange64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Exchange";

		public void Scan(IPSExTransportAgentCallback callback)
		{
			int analysisType, recipientCount, antispamBypass, scl;
			string sender, authenticator, recipients;
			IStream stream;
			callback.GetAnalysisType(out analysisType);
			callback.GetSenderAddress(out sender);
			callback.GetOriginalAuthenticator(out authenticator);
			callback.GetRecipientAddresses(out recipientCount, out recipients);
			callback.GetAntispamBypass(out antispamBypass);
			callback.GetSCL(out scl);
			callback.GetContentStream(out stream);
			var content = ReadAll(stream);

			var verdict = Judge(callback, content, recipients, antispamBypass);
			Console.WriteLine("PSINExAnTransport64: type={0} sender={1} auth={2} recipients={3}:{4} bypass={5} scl={6} size={7} verdict={8}",
				analysisType, sender, authenticator, recipientCount, recipients, antispamBypass, scl, content.Length, verdict);
		}

		private static string Judge(IPSExTransportAgentCallback callback, byte[] content, string recipients, int antispamBypass)
		{
			if (content.Length == 0)
			{
				callback.SetAnalysisError(0);
				return "error";
			}
			if (content.Length > MaxContentLength)
			{
				callback.SetAnalysisError(1);
				return "timeout";
			}

			var verdict = new List<string>();
			var message = MimeMessage.Load(new MemoryStream(content));
			var infected = new List<Tuple<Multipart, MimeEntity>>();
			using (var iterator = new MimeIterator(message))
			{
				while (iterator.MoveNext())
				{
					var parent = iterator.Parent as Multipart;
					if (parent != null && iterator.Current.IsAttachment && Contains(iterator.Current, Eicar))
					{
						infected.Add(Tuple.Create(parent, iterator.Current));
					}
				}
			}
			if (infected.Count > 0)
			{
				infected.ForEach(part => part.Item1.Remove(part.Item2));
				Modify(callback, message);
				verdict.Add("modified");
			}

			var text = message.BodyParts.Where(part => !part.IsAttachment).ToList();
			if (text.Any(part => Contains(part, Eicar)))
			{
				callback.DeleteMessage();
				return "deleted";
			}

			var contentFilter = message.Attachments.OfType<MimePart>()
				.Any(part => part.FileName != null && part.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
			var spam = antispamBypass == 0 && text.Any(part => Contains(part, Gtube));
			if (contentFilter || spam)
			{
				callback.SetDetection((sbyte) (spam ? 1 : 0), (sbyte) (contentFilter ? 1 : 0));
				verdict.Add(contentFilter ? "content filter" : "spam");
				if (contentFilter || !String.IsNullOrEmpty(Registry.GetValue(KeyNanoavExchange64, "AddrToMoveSpam", null) as string))
				{
					callback.RedirectMessage(recipients);
					verdict.Add("redirected");
				}
				else
				{
					callback.SetSCL(9);
					verdict.Add("SCL 9");
				}
			}

			return verdict.Count == 0 ? "clean" : String.Join(", ", verdict);
		}

		private static byte[] ReadAll(IStream stream)
		{
			var content = new MemoryStream();
			var buffer = new byte[65536];
			uint read;
			do
			{
				stream.Read(buffer, (uint) buffer.Length, out read);
				content.Write(buffer, 0, (int) read);
			} while (read > 0);
			return content.ToArray();
		}

		private static bool Contains(MimeEntity entity, string text)
		{
			var part = entity as MimePart;
			if (part == null || part.Content == null)
			{
				return false;
			}
			using (var decoded = new MemoryStream())
			{
				part.Content.DecodeTo(decoded);
				return Encoding.ASCII.GetString(decoded.ToArray()).Contains(text);
			}
		}

		private static void Modify(IPSExTransportAgentCallback callback, MimeMessage message)
		{
			var format = FormatOptions.Default.Clone();
			format.NewLineFormat = NewLineFormat.Dos;
			var content = new MemoryStream();
			message.WriteTo(format, content);

			var length = (int) content.Length;
			var pointer = Marshal.AllocHGlobal(length);
			try
			{
				Marshal.Copy(content.ToArray(), 0, pointer, length);
				callback.ModifyMessage(pointer, length);
			}
			finally
			{
				Marshal.FreeHGlobal(pointer);
			}
		}
	}
}

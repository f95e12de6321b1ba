/*
 * Runs a COM-based scanner on each message an Exchange SMTP receive agent gets at end of data,
 * then acts on the scanner's verdict. The end-of-data handler stores the session, event source and
 * mail item in fields and resets the result fields. It then passes this agent to the scanner's
 * Scan method. The public methods are callbacks through which the scanner can read the sender,
 * recipients, content and SCL, and can delete, redirect, rewrite or SCL-tag the message. They only
 * work during Scan, because the message field is cleared afterwards. The recorded action, error
 * and detection kind then decide logging and which backup call runs.
 */
using System;
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using PSINExTransportInterop;

namespace ObvoVik.Exchange.TransportAgent
{
	public class PsinExSmtpReceiveAgent : SmtpReceiveAgent, IPSExTransportAgentCallback
	{
		private const string Hklm = @"HKEY_LOCAL_MACHINE\";
		/// <summary>
		/// The registry key holding the redirect mailbox addresses, read through the 32-bit
		/// registry view path.
		/// </summary>
		private const string KeyNanoavExchange64 = Hklm + @"SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Exchange";
		private const string ValueAddressToMoveSpam = "AddrToMoveSpam";
		private const string ValueAddressToMoveContentFilter = "AddrToMoveCF";

		/// <summary>
		/// Result fields that are reset for each message before Scan and read after it.
		/// </summary>
		private Action _action;
		private AnalysisError _analysisError;
		private DetecionType _detectionType;
		private MailItem _message;
		private string _redirectAddr;
		private SmtpSession _smtpSession;
		private ReceiveMessageEventSource _source;

		/// <summary>
		/// Exchange raises OnEndOfData once the whole message has been received, which is when
		/// scanning starts.
		/// </summary>
		public PsinExSmtpReceiveAgent()
		{
			OnEndOfData += OnEndOfDataHandler;
		}

		public void GetSenderAddress(out string senderAddress)
		{
			senderAddress = _message.FromAddress.ToString();
		}

		public void GetOriginalAuthenticator(out string originalAuthenticator)
		{
			originalAuthenticator = _message.OriginalAuthenticator;
		}

		/// <summary>
		/// Joins the recipients with ';' and counts them: two recipients a@x and b@y give "a@x;b@y"
		/// and 2, and no recipients give an empty string and 0.
		/// </summary>
		public void GetRecipientAddresses(out int recipientCount, out string recipientAddresses)
		{
			// Set ';' delimited recipient addresses
			var recipients = "";
			var total = 0;
			foreach (var recipient in _message.Recipients)
			{
				if (recipients.Length > 0)
				{
					recipients += ";";
				}
				recipients += recipient.Address;
				total++;
			}

			recipientAddresses = recipients;
			recipientCount = total;
		}

		public void GetContentStream(out PSINExTransportInterop.IStream stream)
		{
			stream = new ComStream(_message.GetMimeReadStream());
		}

		/// <summary>
		/// Rejects the message at the SMTP level and records the deletion, so the handler backs it
		/// up as deleted.
		/// </summary>
		public void DeleteMessage()
		{
			_source.RejectMessage(SmtpResponse.SubmitDenied);
			_action = Action.MessageDeleted;
		}

		public void SetAnalysisError(sbyte timeoutError)
		{
			// A nonzero flag means Timeout and zero means Unknown, so this callback never yields
			// None.
			_analysisError = 0 != timeoutError ? AnalysisError.Timeout : AnalysisError.Unknown;
		}

		public void SetDetection(sbyte isSpam, sbyte isContentFilter)
		{
			// Flags accumulate with |=, so repeated calls only add kinds and never clear one.
			if (0 != isSpam)
			{
				_detectionType |= DetecionType.Spam;
			}

			if (0 != isContentFilter)
			{
				_detectionType |= DetecionType.ContentFilter;
			}
		}

		/// <summary>
		/// Redirect the message to a mailbox that must be declared in the registry,
		/// if the key is empty or the entry doesn't exist the message is redirected
		/// to the given recipient addresses.
		/// </summary>
		/// <param name="recipientAddresses">The list of recipient adresses as provided by the caller of this function.</param>
		public void RedirectMessage(string recipientAddresses)
		{
			try
			{
				// Spam alone picks the spam mailbox; Spam with ContentFilter, ContentFilter alone,
				// or no flag at all picks the content-filter mailbox.
				var isSpamOnly = (_detectionType & DetecionType.Spam) != 0 &&
				                 (_detectionType & DetecionType.ContentFilter) == 0;
				var addrName = isSpamOnly ? ValueAddressToMoveSpam : ValueAddressToMoveContentFilter;

				// Read the email to redirect the message
				_redirectAddr = (string) Registry.GetValue(KeyNanoavExchange64, addrName, null);
				RoutingAddress recipient;
				// GetValue gives null when the key or value is missing, so both cases fall back to
				// the caller's addresses; a non-string value makes the cast throw, and the catch
				// below swallows it before the recipients are touched.
				if (!string.IsNullOrEmpty(_redirectAddr))
				{
					recipient = new RoutingAddress(_redirectAddr);
				}
				else
				{
					recipient = new RoutingAddress(recipientAddresses);
				}

				// Redirect the message
				_message.Recipients.Clear();
				// Splitting on ';' lets the chosen text name several recipients, matching the
				// format GetRecipientAddresses produces.
				foreach (var address in recipient.ToString().Split(';'))
				{
					_message.Recipients.Add(new RoutingAddress(address));
				}

				_action = Action.MessageForwarded;
			}
			catch (Exception)
			{
			}
		}

		public void ModifyMessage(IntPtr messageContent, int length)
		{
			try
			{
				// Copies length bytes out of unmanaged memory and writes them as the message's new
				// MIME content; any failure, such as a negative length, is swallowed and _action
				// keeps its earlier value.
				var content = new byte[length];
				System.Runtime.InteropServices.Marshal.Copy(messageContent, content, 0, length);
				var stream = _message.GetMimeWriteStream();
				stream.Write(content, 0, length);
				stream.Flush();
				stream.Close();
				_action = Action.MessageModified;
			}
			catch (Exception)
			{
			}
		}

		public void GetSCL(out int scl)
		{
			var sclHeader = _message.Message.MimeDocument.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
			// A missing SCL header reads as 0.
			scl = null == sclHeader ? 0 : Convert.ToInt32(sclHeader.Value);
		}

		public void GetAntispamBypass(out int antispamBypass)
		{
			antispamBypass = _smtpSession.AntispamBypass ? 1 : 0;
		}

		public void SetSCL(int scl)
		{
			try
			{
				// If the SCL header exists raise its value, else create it with the new SCL
				var sclHeader = _message.Message.MimeDocument.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
				if (null != sclHeader)
				{
					// The SCL is only ever raised: existing 4 with new 7 gives 7, and new 3 keeps
					// 4, yet in both cases the action becomes MessageSclTagged.
					if (scl > Convert.ToInt32(sclHeader.Value))
					{
						sclHeader.Value = scl.ToString();
					}
				}
				else
				{
					sclHeader = Header.Create("X-MS-Exchange-Organization-SCL");
					sclHeader.Value = scl.ToString();
					_message.Message.MimeDocument.RootPart.Headers.AppendChild(sclHeader);
				}

				_action = Action.MessageSclTagged;
			}
			catch (Exception)
			{
			}
		}

		public void GetAnalysisType(out int analysisType)
		{
			analysisType = 5;
		}

		private void OnEndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs args)
		{
			try
			{
				// CLSID from TransportAgentSmtp.idl LIBRARY TransportAgentSmtpLib/PSEx_AnTransportScan Class
				var guid = new Guid("07D6F8E1-397B-4045-934D-8998A4B8CF01");
				// IID from TransportAgentSmtp.idl LIBRARY TransportAgentSmtpLib/IPSEx_AnTransportScanInvoke
				var iid = new Guid("C2BBDCEF-5457-49da-A10D-A55D330609C2");
				// Context 1 requests an in-process server; if creation fails it throws, and the
				// outer catch returns with no scan or backup.
				var unknown = NativeWin32Methods.CoCreateInstance(guid, null, 1, iid);
				var psEXAnTransportScanInvoke = (IPSExAnTransportScanInvoke) unknown;
				if (null != psEXAnTransportScanInvoke)
				{
					// These fields must be set before Scan because the callbacks read them.
					_smtpSession = args.SmtpSession;
					_source = source;
					_message = args.MailItem;

					// Reset so that values from any earlier message handled by this instance don't
					// carry over.
					_action = Action.None;
					_analysisError = AnalysisError.None;
					_detectionType = DetecionType.None;

					// The message goes to BackupMessages once before the scan with true, and again
					// afterwards according to the outcome.
					var backup = new BackupMessages();
					backup.Backup(_message, true, "smtp");

					var logDetection = new LogDetection();
					logDetection.SetMessage(_message);

					// Scan the message invoking the AV DLL
					psEXAnTransportScanInvoke.Scan(this);

					// Detections are logged only when the scan finished without error.
					switch (_analysisError)
					{
						case AnalysisError.None:
							logDetection.Log(_action, _detectionType);

							switch (_action)
							{
								case Action.MessageDeleted:
									backup.BackupDeleted(_message, "smtp");
									break;

								default:
									backup.Backup(_message, false, "smtp");
									break;
							}

							break;

						case AnalysisError.Timeout:
							backup.BackupTimeout(_message, "smtp");
							break;

						case AnalysisError.Unknown:
							backup.BackupError(_message, "smtp");
							break;
					}

					// Release global pointers
					_source = null;
					_message = null;
				}
			}
			catch (Exception)
			{
			}
		}
	}
}

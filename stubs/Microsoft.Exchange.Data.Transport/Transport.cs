// Stand-in for Exchange's transport API (Microsoft.Exchange.Data.Transport.dll): the members that the
// agents call, plus what the stand-in host (EdgeTransport) needs to build a message and read the outcome.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
	/// <summary>
	/// Exchange's SmtpServer exposes members such as Name and AddressBook. This stub has none, so
	/// agents here can read nothing from it.
	/// </summary>
	public class SmtpServer
	{
	}

	public struct RoutingAddress
	{
		private readonly string _address;

		public RoutingAddress(string address)
		{
			_address = address;
		}

		public override string ToString()
		{
			return _address ?? "";
		}
	}

	public struct SmtpResponse
	{
		public static readonly SmtpResponse SubmitDenied = new SmtpResponse("550 5.7.1 Submit denied");

		private readonly string _text;

		private SmtpResponse(string text)
		{
			_text = text;
		}

		public override string ToString()
		{
			return _text;
		}
	}

	public class EnvelopeRecipient
	{
		internal EnvelopeRecipient(RoutingAddress address)
		{
			Address = address;
		}

		public RoutingAddress Address { get; private set; }
	}

	public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
	{
		private readonly List<EnvelopeRecipient> _recipients = new List<EnvelopeRecipient>();

		public void Add(RoutingAddress address)
		{
			_recipients.Add(new EnvelopeRecipient(address));
		}

		public void Clear()
		{
			_recipients.Clear();
		}

		public IEnumerator<EnvelopeRecipient> GetEnumerator()
		{
			return _recipients.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Exchange's MailItem is abstract and created by the transport service; here the host builds
	/// one from a stream.
	/// </summary>
	public class MailItem
	{
		public MailItem(Stream content)
		{
			Message = EmailMessage.Load(content);
			Recipients = new EnvelopeRecipientCollection();
			Properties = new Dictionary<string, object>();
			DateTimeReceived = DateTime.Now;
		}

		public RoutingAddress FromAddress { get; set; }
		public string OriginalAuthenticator { get; set; }
		public DateTime DateTimeReceived { get; private set; }
		public EnvelopeRecipientCollection Recipients { get; private set; }
		public IDictionary<string, object> Properties { get; private set; }
		public EmailMessage Message { get; private set; }

		public Stream GetMimeReadStream()
		{
			var stream = new MemoryStream();
			Message.WriteTo(stream);
			stream.Position = 0;
			return stream;
		}

		/// <summary>The content written to this stream replaces the message's when the stream is closed.</summary>
		public Stream GetMimeWriteStream()
		{
			return new MimeWriteStream(this);
		}

		private class MimeWriteStream : MemoryStream
		{
			private MailItem _item;

			public MimeWriteStream(MailItem item)
			{
				_item = item;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing && _item != null)
				{
					Position = 0;
					_item.Message = EmailMessage.Load(this);
					_item = null;
				}
				base.Dispose(disposing);
			}
		}
	}
}

// Stand-in for Exchange's Microsoft.Exchange.Data.Transport.Email namespace; MimeKit does the MIME work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;
using MimeKit;
using MimePart = Microsoft.Exchange.Data.Mime.MimePart;

namespace Microsoft.Exchange.Data.Transport.Email
{
	public class EmailMessage
	{
		private static readonly FormatOptions Format = CreateFormat();

		private EmailMessage(MimeMessage mime)
		{
			Mime = mime;
			MimeDocument = new MimeDocument(new MimePart(mime.Headers));
		}

		/// <summary>The parsed message, for the host.</summary>
		public MimeMessage Mime { get; private set; }

		public MimeDocument MimeDocument { get; private set; }

		/// <summary>
		/// Exchange's EmailMessage.Subject can also be set; this stub only reads the parsed
		/// subject.
		/// </summary>
		public string Subject
		{
			get { return Mime.Subject; }
		}

		public MimePart TnefPart
		{
			get
			{
				var tnef = Mime.BodyParts.FirstOrDefault(part => part.ContentType.IsMimeType("application", "ms-tnef"));
				return tnef == null ? null : new MimePart(tnef.Headers);
			}
		}

		public AttachmentCollection Attachments
		{
			get { return new AttachmentCollection(Mime.Attachments.Select(part => new Attachment(part))); }
		}

		internal static EmailMessage Load(Stream content)
		{
			try
			{
				return new EmailMessage(MimeMessage.Load(content));
			}
			catch (FormatException)
			{
				// Empty or headerless content: a message with nothing in it
				return new EmailMessage(new MimeMessage(Enumerable.Empty<MimeKit.Header>()));
			}
		}

		internal void WriteTo(Stream stream)
		{
			if (Mime.Headers.Count > 0 || Mime.Body != null)
			{
				Mime.WriteTo(Format, stream);
			}
		}

		private static FormatOptions CreateFormat()
		{
			var format = FormatOptions.Default.Clone();
			format.NewLineFormat = NewLineFormat.Dos;
			return format;
		}
	}

	public class Attachment
	{
		internal Attachment(MimeEntity part)
		{
			FileName = part.ContentDisposition?.FileName ?? part.ContentType.Name;
		}

		public string FileName { get; private set; }
	}

	public class AttachmentCollection : IEnumerable<Attachment>
	{
		private readonly List<Attachment> _attachments;

		internal AttachmentCollection(IEnumerable<Attachment> attachments)
		{
			_attachments = attachments.ToList();
		}

		public IEnumerator<Attachment> GetEnumerator()
		{
			return _attachments.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

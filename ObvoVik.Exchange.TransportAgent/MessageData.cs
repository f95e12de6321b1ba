/*
 * Collects the fields of one message for the detection log and formats them as one tab-separated
 * line: date, sender, recipients, subject and attachment names. Recipients and attachment names
 * are each joined with semicolons, and only their string forms are kept.
 */
using System;
using System.Linq;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

namespace ObvoVik.Exchange.TransportAgent
{
	/// <summary>
	/// The message fields written to the detection log.
	/// </summary>
	internal class MessageData
	{
		public DateTime Date { get; set; }
		public string From { get; private set; }
		public string To { get; private set; }
		public string Subject { get; set; }
		public string Attachments { get; private set; }

		public void SetFrom(RoutingAddress from)
		{
			From = from.ToString();
		}

		public void SetTo(EnvelopeRecipientCollection recipients)
		{
			To = String.Join(";", recipients.Select(recipient => recipient.Address.ToString()));
		}

		public void SetAttachments(AttachmentCollection attachments)
		{
			Attachments = String.Join(";", attachments.Select(attachment => attachment.FileName));
		}

		public override string ToString()
		{
			// A null field prints as empty text, and Date uses the current culture's default
			// format.
			return Date + "\t" + From + "\t" + To + "\t" + Subject + "\t" + Attachments;
		}
	}
}

// Stand-in for Exchange's Microsoft.Exchange.Data.Transport.Smtp namespace: the SMTP receive agent and
// its end-of-data event, raised by the stand-in host.
namespace Microsoft.Exchange.Data.Transport.Smtp
{
	public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

	public abstract class SmtpReceiveAgentFactory
	{
		public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
	}

	public abstract class SmtpReceiveAgent
	{
		protected event EndOfDataEventHandler OnEndOfData;

		/// <summary>For the host: raises OnEndOfData.</summary>
		public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
		{
			if (OnEndOfData != null)
			{
				OnEndOfData(source, e);
			}
		}
	}

	public class SmtpSession
	{
		public bool AntispamBypass { get; set; }
	}

	public class EndOfDataEventArgs
	{
		public EndOfDataEventArgs(SmtpSession smtpSession, MailItem mailItem)
		{
			SmtpSession = smtpSession;
			MailItem = mailItem;
		}

		public SmtpSession SmtpSession { get; private set; }
		public MailItem MailItem { get; private set; }
	}

	public class ReceiveMessageEventSource
	{
		/// <summary>For the host: the response the message was rejected with, or null.</summary>
		public SmtpResponse? Rejection { get; private set; }

		public void RejectMessage(SmtpResponse response)
		{
			Rejection = response;
		}
	}
}

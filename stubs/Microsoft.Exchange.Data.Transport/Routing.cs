// Stand-in for Exchange's Microsoft.Exchange.Data.Transport.Routing namespace: the routing agent and
// its submitted and routed events, raised by the stand-in host.
namespace Microsoft.Exchange.Data.Transport.Routing
{
	public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

	public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

	public abstract class RoutingAgentFactory
	{
		public abstract RoutingAgent CreateAgent(SmtpServer server);
	}

	public abstract class RoutingAgent
	{
		protected event SubmittedMessageEventHandler OnSubmittedMessage;
		protected event RoutedMessageEventHandler OnRoutedMessage;

		/// <summary>For the host: raises OnSubmittedMessage.</summary>
		public void RaiseSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
		{
			if (OnSubmittedMessage != null)
			{
				OnSubmittedMessage(source, e);
			}
		}

		/// <summary>For the host: raises OnRoutedMessage.</summary>
		public void RaiseRoutedMessage(RoutedMessageEventSource source, QueuedMessageEventArgs e)
		{
			if (OnRoutedMessage != null)
			{
				OnRoutedMessage(source, e);
			}
		}
	}

	public class QueuedMessageEventArgs
	{
		public QueuedMessageEventArgs(MailItem mailItem)
		{
			MailItem = mailItem;
		}

		public MailItem MailItem { get; private set; }
	}

	public abstract class QueuedMessageEventSource
	{
		/// <summary>For the host: whether Delete was called.</summary>
		public bool Deleted { get; private set; }

		public void Delete()
		{
			Deleted = true;
		}
	}

	public class SubmittedMessageEventSource : QueuedMessageEventSource
	{
	}

	public class RoutedMessageEventSource : QueuedMessageEventSource
	{
	}
}

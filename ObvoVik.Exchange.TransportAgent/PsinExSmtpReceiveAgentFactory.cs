using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace ObvoVik.Exchange.TransportAgent
{
	public class PsinExSmtpReceiveAgentFactory : SmtpReceiveAgentFactory
	{
		/// <summary>
		/// Exchange calls this to obtain an agent; each call builds a fresh instance with its own
		/// per-message fields.
		/// </summary>
		public override SmtpReceiveAgent CreateAgent(SmtpServer server)
		{
			return new PsinExSmtpReceiveAgent();
		}
	}
}

/*
 * Records the last change a scan made to a received message.
 */
namespace ObvoVik.Exchange.TransportAgent
{
	internal enum Action
	{
		None,
		MessageDeleted,
		MessageModified,
		MessageForwarded,
		MessageSclTagged
	}
}

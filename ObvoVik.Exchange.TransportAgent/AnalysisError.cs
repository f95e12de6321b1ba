/*
 * The outcome of a scan: no error, a timeout, or any other failure.
 */
namespace ObvoVik.Exchange.TransportAgent
{
	internal enum AnalysisError
	{
		None = 0,
		Timeout = 1,
		Unknown = 2
	}
}

using System.IO;
using PSINExTransportInterop;

namespace ObvoVik.Exchange.TransportAgent
{
	/// <summary>
	/// Gives the antivirus engine the message content as a COM stream.
	/// </summary>
	internal class ComStream : IStream
	{
		private readonly Stream _stream;

		public ComStream(Stream stream)
		{
			_stream = stream;
		}

		public void Read(byte[] pv, uint cb, out uint pcbRead)
		{
			pcbRead = (uint) _stream.Read(pv, 0, (int) cb);
		}
	}
}

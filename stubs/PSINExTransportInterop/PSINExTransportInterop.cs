// Stand-in for the antivirus engine's type library as .NET imports it (PSINExTransportInterop.dll):
// the callback that the transport agents implement, the scan entry point and the stream that the engine reads.
using System;
using System.Runtime.InteropServices;

namespace PSINExTransportInterop
{
	[ComImport, Guid("9E1C2F3A-6B4D-4E2A-8F17-3C5D0A7B9E21"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPSExTransportAgentCallback
	{
		void GetSenderAddress([MarshalAs(UnmanagedType.BStr)] out string senderAddress);
		void GetOriginalAuthenticator([MarshalAs(UnmanagedType.BStr)] out string originalAuthenticator);
		void GetRecipientAddresses(out int recipientCount, [MarshalAs(UnmanagedType.BStr)] out string recipientAddresses);
		void GetContentStream(out IStream stream);
		void DeleteMessage();
		void SetAnalysisError(sbyte isTimeoutError);
		void SetDetection(sbyte isSpam, sbyte isContentFilter);
		void RedirectMessage([MarshalAs(UnmanagedType.BStr)] string recipientAddresses);
		void ModifyMessage(IntPtr pMessageContent, int nLength);
		void GetSCL(out int scl);
		void GetAntispamBypass(out int antispamBypass);
		void SetSCL(int scl);
		void GetAnalysisType(out int analysisType);
	}

	[ComImport, Guid("C2BBDCEF-5457-49da-A10D-A55D330609C2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPSExAnTransportScanInvoke
	{
		void Scan(IPSExTransportAgentCallback callback);
	}

	/// <summary>
	/// Only Read is declared; the COM IStream also has Write, Seek, Stat, Clone and more, with Read
	/// first in its vtable.
	/// </summary>
	[ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IStream
	{
		void Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, uint cb, out uint pcbRead);
	}
}

/*
 * Declares the COM activation call that the SMTP agent uses to create its scanner object.
 */
using System;
using System.Runtime.InteropServices;

namespace ObvoVik.Exchange.TransportAgent
{
	static internal class NativeWin32Methods
	{
		/// <summary>
		/// With PreserveSig false, a failing HRESULT is thrown as an exception instead of being
		/// returned.
		/// </summary>
		[DllImport("ole32.dll", EntryPoint = "CoCreateInstance", PreserveSig = false)]
		[return: MarshalAs(UnmanagedType.IUnknown)]
		internal static extern object CoCreateInstance(
			[MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
			[MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
			uint dwClsContext,
			[MarshalAs(UnmanagedType.LPStruct)] Guid riid
		);
	}
}

/*
 * These are bit flags, so one message can carry several detection kinds combined.
 */
using System;

namespace ObvoVik.Exchange.TransportAgent
{
	[Flags]
	internal enum DetecionType
	{
		None = 0,
		Malware = 1,
		Spam = 2,
		ContentFilter = 4,
	}
}

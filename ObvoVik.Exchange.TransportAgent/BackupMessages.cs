/*
 * Saves a copy of a mail item as an .eml file under a base folder read from the registry, in a
 * subfolder per stage and per kind (before, after, deleted, error or timeout). All four public
 * methods go through WriteBackup. WriteBackup does nothing when the registry value is missing or
 * empty, and it swallows every exception, so a failed backup never reaches the caller.
 */
using System;
using System.IO;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Win32;

namespace ObvoVik.Exchange.TransportAgent
{
	/// <summary>
	/// Copies the messages to the folder set in PathBackupMessages, one subfolder per stage and kind.
	/// </summary>
	internal class BackupMessages
	{
		private const string Hklm = @"HKEY_LOCAL_MACHINE\";
		private const string KeyNanoavExchange64 = Hklm + @"SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Exchange";

		private const string ValuePathBackupMessages = "PathBackupMessages";

		public void Backup(MailItem message, bool beforeScan, string stage)
		{
			WriteBackup(message, stage, beforeScan ? "before" : "after");
		}

		public void BackupDeleted(MailItem message, string stage)
		{
			WriteBackup(message, stage, "deleted");
		}

		public void BackupError(MailItem message, string stage)
		{
			WriteBackup(message, stage, "error");
		}

		public void BackupTimeout(MailItem message, string stage)
		{
			WriteBackup(message, stage, "timeout");
		}

		private static void WriteBackup(MailItem message, string stage, string kind)
		{
			try
			{
				var path = (string) Registry.GetValue(KeyNanoavExchange64, ValuePathBackupMessages, null);
				if (String.IsNullOrEmpty(path))
				{
					return;
				}

				if (!path.EndsWith("\\"))
				{
					path += '\\';
				}
				// For example, a base of D:\Backup with stage "submitted" and kind "after" gives
				// D:\Backup\submitted\after\. CreateDirectory makes any missing levels, and a new
				// GUID per file keeps repeated copies of one message apart.
				path += stage + '\\' + kind + '\\';
				Directory.CreateDirectory(path);

				using (var content = message.GetMimeReadStream())
				using (var file = File.Create(path + Guid.NewGuid() + ".eml"))
				{
					content.CopyTo(file);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}

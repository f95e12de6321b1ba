// Stand-in for Windows' reg.exe, "add" only:
//   reg add KEY [/v NAME | /ve] [/t REG_SZ|REG_DWORD] /d DATA [/f]
using System;
using Microsoft.Win32;

namespace Reg
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2 || !args[0].Equals("add", StringComparison.OrdinalIgnoreCase))
			{
				Console.WriteLine("Usage: reg add KEY [/v NAME | /ve] [/t REG_SZ|REG_DWORD] /d DATA [/f]");
				return 1;
			}

			var key = args[1];
			var name = "";
			var type = "REG_SZ";
			string data = null;
			for (var i = 2; i < args.Length; i++)
			{
				switch (args[i].ToLowerInvariant())
				{
					case "/v":
						name = args[++i];
						break;
					case "/t":
						type = args[++i].ToUpperInvariant();
						break;
					case "/d":
						data = args[++i];
						break;
					case "/ve":
					// /ve and /f are ignored; an existing value is overwritten without the prompt
					// reg.exe gives when /f is absent.
					case "/f":
						break;
					default:
						Console.WriteLine("ERROR: Invalid syntax: " + args[i]);
						return 1;
				}
			}
			if (data == null || (type != "REG_SZ" && type != "REG_DWORD"))
			{
				Console.WriteLine("ERROR: Invalid syntax.");
				return 1;
			}

			key = key.StartsWith(@"HKLM\") ? @"HKEY_LOCAL_MACHINE\" + key.Substring(5)
				: key.StartsWith(@"HKCR\") ? @"HKEY_CLASSES_ROOT\" + key.Substring(5) : key;
			if (type == "REG_DWORD")
			{
				Registry.SetValue(key, name, Int32.Parse(data), RegistryValueKind.DWord);
			}
			else
			{
				Registry.SetValue(key, name, data, RegistryValueKind.String);
			}
			Console.WriteLine("The operation completed successfully.");
			return 0;
		}
	}
}

// Stand-in for Windows' regsvr32.exe: registers (or with /u removes) HKCR\CLSID\{guid}\InprocServer32 for
// each COM-visible class with a Guid in the given assembly.
//   regsvr32.exe /s [/u] "path"
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Regsvr32
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var unregister = args.Contains("/u");
			var path = args.LastOrDefault(arg => !arg.StartsWith("/"));
			if (path == null)
			{
				Console.WriteLine("Usage: regsvr32.exe /s [/u] \"path\"");
				return 1;
			}

			try
			{
				var classes = Assembly.LoadFrom(path.Replace('\\', '/')).GetTypes()
					.Where(type => type.IsClass && Marshal.IsTypeVisibleFromCom(type) && type.IsDefined(typeof(GuidAttribute), false));
				foreach (var type in classes)
				{
					var key = @"CLSID\" + type.GUID.ToString("B").ToUpperInvariant();
					if (unregister)
					{
						Registry.ClassesRoot.DeleteSubKeyTree(key, false);
					}
					else
					{
						Registry.SetValue(@"HKEY_CLASSES_ROOT\" + key + @"\InprocServer32", "", path);
					}
				}
				return 0;
			}
			catch (Exception exception)
			{
				Console.WriteLine(exception.Message);
				return 3;
			}
		}
	}
}

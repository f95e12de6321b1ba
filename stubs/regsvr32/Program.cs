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
			var path = args.LastOrDefault(arg => arg != "/s" && arg != "/u");
			if (path == null)
			{
				Console.WriteLine("Usage: regsvr32.exe /s [/u] \"path\"");
				return 1;
			}

			try
			{
				// Loads a .NET assembly and writes the keys itself; regsvr32 calls the DLL's
				// exported DllRegisterServer, or DllUnregisterServer with /u.
				var assembly = Assembly.LoadFrom(path.Replace('\\', '/'));
				var classes = assembly.GetTypes().Where(type => type.IsClass && type.IsPublic && type.IsDefined(typeof(GuidAttribute), false) &&
					(type.GetCustomAttribute<ComVisibleAttribute>() ?? assembly.GetCustomAttribute<ComVisibleAttribute>() ?? new ComVisibleAttribute(true)).Value);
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

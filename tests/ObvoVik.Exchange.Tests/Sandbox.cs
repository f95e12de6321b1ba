using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvoVik.Exchange.Tests
{
	/// <summary>
	/// A registry, event log and working folder of a test's own. Each Run starts the program's Main in a new
	/// application domain: Mono caches registry keys per domain, and regsvr32 changes them from another process.
	/// </summary>
	public sealed class Sandbox : IDisposable
	{
		public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string Examples = Path.Combine(Bin, "..", "examples");

		private AppDomain _domain;
		private Runner _runner;

		static Sandbox()
		{
			// The manager starts "\regsvr32.exe" from the PATH
			Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		}

		public Sandbox()
		{
			Folder = Path.Combine(Path.GetTempPath(), "obvovik-tests", Guid.NewGuid().ToString());
			Directory.CreateDirectory(Folder);
			Environment.CurrentDirectory = Folder;
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
		}

		public string Folder { get; private set; }
		public string Output { get; private set; }

		private Runner Domain
		{
			get
			{
				if (_runner == null)
				{
					_domain = AppDomain.CreateDomain("sandbox", null, new AppDomainSetup { ApplicationBase = Bin });
					_runner = (Runner) _domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
				}
				return _runner;
			}
		}

		public string PathOf(string relativePath)
		{
			return Path.Combine(Folder, relativePath);
		}

		public void Set(string key, string name, object value)
		{
			Domain.Set(key, name, value);
		}

		public object Get(string key, string name)
		{
			return Domain.Get(key, name);
		}

		/// <summary>Runs a program of bin/ and keeps what it printed in Output.</summary>
		public int Run(string program, params string[] args)
		{
			string output;
			var exitCode = Domain.Run(Path.Combine(Bin, program), args, out output);
			Output = output;
			Unload();
			return exitCode;
		}

		/// <summary>Calls a static method in the sandbox's domain and keeps what it printed in Output.</summary>
		public void Call(Action<string> method, string argument)
		{
			Output = Domain.Call(method, argument);
			Unload();
		}

		public void Dispose()
		{
			Unload();
			Environment.CurrentDirectory = Bin;
			Directory.Delete(Folder, true);
		}

		private void Unload()
		{
			if (_domain != null)
			{
				AppDomain.Unload(_domain);
				_domain = null;
				_runner = null;
			}
		}

		public class Runner : MarshalByRefObject
		{
			public int Run(string path, string[] args, out string output)
			{
				var writer = new StringWriter();
				Console.SetOut(writer);
				var exitCode = AppDomain.CurrentDomain.ExecuteAssembly(path, args);
				output = writer.ToString();
				return exitCode;
			}

			public string Call(Action<string> method, string argument)
			{
				var writer = new StringWriter();
				Console.SetOut(writer);
				method(argument);
				return writer.ToString();
			}

			public void Set(string key, string name, object value)
			{
				Registry.SetValue(key, name, value);
			}

			public object Get(string key, string name)
			{
				return Registry.GetValue(key, name, null);
			}
		}
	}
}

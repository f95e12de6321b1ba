// Stand-in for PowerShell's runspaces (System.Management.Automation.Runspaces): a pipeline runs each
// command through the Exchange snap-in's cmdlets and collects their errors.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
	public class RunspaceConfiguration
	{
		private RunspaceConfiguration()
		{
			SnapIns = new List<string>();
		}

		internal List<string> SnapIns { get; private set; }

		public static RunspaceConfiguration Create()
		{
			return new RunspaceConfiguration();
		}

		/// <summary>
		/// Only records the name; PowerShell loads the snap-in and throws if it isn't registered.
		/// </summary>
		public void AddPSSnapIn(string name, out PSSnapInException warning)
		{
			warning = null;
			SnapIns.Add(name);
		}
	}

	public static class RunspaceFactory
	{
		public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
		{
			return new Runspace(runspaceConfiguration);
		}
	}

	public class Runspace
	{
		private readonly RunspaceConfiguration _configuration;

		internal Runspace(RunspaceConfiguration configuration)
		{
			_configuration = configuration;
		}

		public void Open()
		{
		}

		public Pipeline CreatePipeline()
		{
			return new Pipeline(_configuration);
		}

		public void Close()
		{
		}
	}

	public class Command
	{
		public Command(string command, bool isScript)
		{
			CommandText = command;
		}

		public string CommandText { get; private set; }
	}

	public class CommandCollection : Collection<Command>
	{
	}

	public class PipelineReader<T>
	{
		private readonly Queue<T> _items;

		internal PipelineReader(IEnumerable<T> items)
		{
			_items = new Queue<T>(items);
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public T Read()
		{
			return _items.Count > 0 ? _items.Dequeue() : default(T);
		}
	}

	public class Pipeline : IDisposable
	{
		private readonly RunspaceConfiguration _configuration;

		internal Pipeline(RunspaceConfiguration configuration)
		{
			_configuration = configuration;
			Commands = new CommandCollection();
			Error = new PipelineReader<object>(new object[0]);
			Output = new PipelineReader<PSObject>(new PSObject[0]);
		}

		public CommandCollection Commands { get; private set; }
		public PipelineReader<object> Error { get; private set; }

		/// <summary>Empty after Invoke, which returns the output.</summary>
		public PipelineReader<PSObject> Output { get; private set; }

		public Collection<PSObject> Invoke(IEnumerable input)
		{
			var results = new Collection<PSObject>();
			var errors = new List<object>();
			// Each command runs alone, not fed another's output as in a PowerShell pipeline, and a
			// failure goes to Error instead of being thrown from Invoke.
			foreach (var command in Commands)
			{
				try
				{
					var result = TransportAgentCmdlets.Run(command.CommandText, _configuration.SnapIns);
					if (result != null)
					{
						results.Add(result);
					}
				}
				catch (Exception exception)
				{
					errors.Add(exception.Message);
				}
			}
			Error = new PipelineReader<object>(errors);
			return results;
		}

		public void Dispose()
		{
		}
	}
}

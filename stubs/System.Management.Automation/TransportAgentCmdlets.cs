// Stand-in for the Exchange snap-in's transport agent cmdlets, working on the agents store
// HKLM\SOFTWARE\Microsoft\ExchangeServer\TransportAgents\<name> (AssemblyPath, TransportAgentFactory, Enabled).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace System.Management.Automation
{
	internal static class TransportAgentCmdlets
	{
		/// <summary>
		/// Agents are kept under this registry key here; Exchange keeps its transport agents in the
		/// transport role's agents.config file.
		/// </summary>
		private const string KeyTransportAgents = @"SOFTWARE\Microsoft\ExchangeServer\TransportAgents";

		private static readonly string[] ExchangeSnapIns =
		{
			"Microsoft.Exchange.Management.PowerShell.Admin",
			"Microsoft.Exchange.Management.PowerShell.E2010"
		};

		/// <summary>Runs one command line; an error is thrown.</summary>
		internal static PSObject Run(string script, IEnumerable<string> snapIns)
		{
			var tokens = Tokenize(script);
			var cmdlet = tokens.Count > 0 ? tokens[0].Item1 : "";
			var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (var i = 1; i < tokens.Count; i++)
			{
				if (!tokens[i].Item2)
				{
					throw new ArgumentException("A positional parameter cannot be found that accepts argument '" + tokens[i].Item1 + "'.");
				}
				var parameter = tokens[i].Item1.Substring(1).Split(new[] { ':' }, 2);
				if (parameter.Length == 2)
				{
					parameters[parameter[0]] = parameter[1];
				}
				else
				{
					parameters[parameter[0]] = i + 1 < tokens.Count && !tokens[i + 1].Item2 ? tokens[++i].Item1 : "$true";
				}
			}

			if (snapIns.Intersect(ExchangeSnapIns).Any())
			{
				switch (cmdlet.ToLowerInvariant())
				{
					case "install-transportagent":
						return Install(Parameter(parameters, "Name"), Parameter(parameters, "AssemblyPath"), Parameter(parameters, "TransportAgentFactory"));
					case "enable-transportagent":
						using (var agent = OpenAgent(Parameter(parameters, "Identity"), true))
						{
							agent.SetValue("Enabled", 1, RegistryValueKind.DWord);
						}
						return null;
					case "uninstall-transportagent":
						var identity = Parameter(parameters, "Identity");
						OpenAgent(identity, false).Close();
						Registry.LocalMachine.DeleteSubKeyTree(KeyTransportAgents + @"\" + identity);
						return null;
					case "get-transportagent":
						// Identity is required here; Exchange's Get-TransportAgent without it
						// lists every installed agent.
						return Get(Parameter(parameters, "Identity"));
				}
			}
			throw new InvalidOperationException("The term '" + cmdlet + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
		}

		private static PSObject Install(string name, string assemblyPath, string factory)
		{
			using (var agents = Registry.LocalMachine.CreateSubKey(KeyTransportAgents))
			{
				if (agents.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("Transport agent \"" + name + "\" already exists.");
				}
				if (!File.Exists(assemblyPath.Replace('\\', '/')))
				{
					throw new FileNotFoundException("The assembly \"" + assemblyPath + "\" doesn't exist.");
				}
				using (var agent = agents.CreateSubKey(name))
				{
					agent.SetValue("AssemblyPath", assemblyPath);
					agent.SetValue("TransportAgentFactory", factory);
					agent.SetValue("Enabled", 0, RegistryValueKind.DWord);
				}
			}
			return Get(name);
		}

		private static PSObject Get(string name)
		{
			using (var agent = OpenAgent(name, false))
			{
				// Only these four properties; Exchange's output also carries each agent's
				// Priority.
				return new PSObject(new[]
				{
					new PSPropertyInfo("Identity", name),
					new PSPropertyInfo("Enabled", (int) agent.GetValue("Enabled", 0) == 1),
					new PSPropertyInfo("AssemblyPath", agent.GetValue("AssemblyPath")),
					new PSPropertyInfo("TransportAgentFactory", agent.GetValue("TransportAgentFactory"))
				});
			}
		}

		private static RegistryKey OpenAgent(string name, bool writable)
		{
			var agent = Registry.LocalMachine.OpenSubKey(KeyTransportAgents + @"\" + name, writable);
			if (agent == null)
			{
				throw new InvalidOperationException("Transport agent \"" + name + "\" isn't found.");
			}
			return agent;
		}

		private static string Parameter(IDictionary<string, string> parameters, string name)
		{
			string value;
			if (!parameters.TryGetValue(name, out value))
			{
				throw new ArgumentException("A required parameter is missing: -" + name);
			}
			return value;
		}

		/// <summary>Splits a command line into words: "double" and 'single' quotes ('' inside single quotes is one
		/// quote). Each word says whether it is a parameter name (an unquoted word starting with '-').</summary>
		private static List<Tuple<string, bool>> Tokenize(string script)
		{
			var tokens = new List<Tuple<string, bool>>();
			var token = new StringBuilder();
			bool inToken = false, quoted = false;
			for (var i = 0; i <= script.Length; i++)
			{
				var c = i < script.Length ? script[i] : ' ';
				if (Char.IsWhiteSpace(c))
				{
					if (inToken)
					{
						tokens.Add(Tuple.Create(token.ToString(), !quoted && token[0] == '-'));
						token.Clear();
						inToken = quoted = false;
					}
				}
				else if (c == '"' || c == '\'')
				{
					inToken = quoted = true;
					for (i++; i < script.Length; i++)
					{
						if (script[i] == c)
						{
							if (c != '\'' || i + 1 >= script.Length || script[i + 1] != c)
							{
								break;
							}
							i++;
						}
						token.Append(script[i]);
					}
				}
				else
				{
					inToken = true;
					token.Append(c);
				}
			}
			return tokens;
		}
	}
}

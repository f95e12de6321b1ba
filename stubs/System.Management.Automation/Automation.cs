// Stand-in for PowerShell's System.Management.Automation.dll: the members that the manager calls.
using System;
using System.Collections.Generic;

namespace System.Management.Automation
{
	public class PSSnapInException : Exception
	{
	}

	public enum PSMemberTypes
	{
		NoteProperty = 2
	}

	public class PSObject
	{
		public PSObject(IEnumerable<PSPropertyInfo> properties)
		{
			Properties = new List<PSPropertyInfo>(properties);
		}

		public IList<PSPropertyInfo> Properties { get; private set; }
	}

	public class PSPropertyInfo
	{
		public PSPropertyInfo(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public object Value { get; private set; }

		public string TypeNameOfValue
		{
			get { return Value == null ? typeof(object).FullName : Value.GetType().FullName; }
		}

		public PSMemberTypes MemberType
		{
			// Always NoteProperty here; in PowerShell it follows the property's kind, such as
			// Property.
			get { return PSMemberTypes.NoteProperty; }
		}
	}
}

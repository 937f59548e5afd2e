// Stand-in for the framework's System.Management (WMI), built in its place on machines that are not Windows.
// It is not WMI and reaches no Windows host: it serves this machine as the host "localhost" (also ".",
// "127.0.0.1" and the machine's name), namespace root\cimv2, with only the members that ZenroRex calls:
// - WQL subset: SELECT * | props FROM class [WHERE prop = value [AND ...]], values quoted or bare;
// - Win32_Process (ProcessId, Name) from this machine's processes (/proc);
// - Win32_DiskDrive (DeviceID, Model, Size, SCSIPort, SCSIBus, SCSITargetId, SCSILogicalUnit) from /sys/block;
// - Win32_Process.Create: the command inside a leading cmd /s /c "..." runs with /bin/sh -c in the given directory.
// Any other host, namespace, class or method throws ManagementException, as an unreachable host does.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementScope
	{
		private string path;

		public ManagementScope(string path)
		{
			this.path = path;
		}

		public void Connect()
		{
			Match m = Regex.Match(path, @"^\\\\([^\\]+)\\(.+)$");
			string host = m.Groups[1].Value.ToLower();
			if (!(host == "localhost" || host == "." || host == "127.0.0.1" || host == Environment.MachineName.ToLower()))
				throw new ManagementException("The RPC server is unavailable: " + path);
			if (!m.Groups[2].Value.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase))
				throw new ManagementException("Invalid namespace: " + path);
		}
	}

	public class ObjectQuery
	{
		internal string queryString;

		public ObjectQuery(string query)
		{
			queryString = query;
		}
	}

	public class ManagementObjectSearcher
	{
		private ManagementScope scope;
		private ObjectQuery query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		public ManagementObjectCollection Get()
		{
			scope.Connect();
			Match m = Regex.Match(query.queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (!m.Success) throw new ManagementException("Invalid query: " + query.queryString);
			List<ManagementBaseObject> found = new List<ManagementBaseObject>();
			foreach (PropertyDataCollection row in LocalHost.rows(m.Groups[2].Value))
			{
				if (matches(row, m.Groups[3].Value)) found.Add(new ManagementBaseObject(select(row, m.Groups[1].Value)));
			}
			return new ManagementObjectCollection(found);
		}

		private static bool matches(PropertyDataCollection row, string where)
		{
			if (where.Length == 0) return true;
			foreach (string condition in Regex.Split(where, @"\s+AND\s+", RegexOptions.IgnoreCase))
			{
				Match m = Regex.Match(condition, @"^\s*(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+))\s*$");
				if (!m.Success) throw new ManagementException("Invalid query: " + where);
				string value = m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value;
				if (!string.Equals(Convert.ToString(row[m.Groups[1].Value].Value), value, StringComparison.OrdinalIgnoreCase)) return false;
			}
			return true;
		}

		private static PropertyDataCollection select(PropertyDataCollection row, string properties)
		{
			if (properties.Trim() == "*") return row;
			PropertyDataCollection selected = new PropertyDataCollection();
			foreach (string name in properties.Split(','))
			{
				selected.add(row[name.Trim()]);
			}
			return selected;
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private List<ManagementBaseObject> objects;

		internal ManagementObjectCollection(List<ManagementBaseObject> objects)
		{
			this.objects = objects;
		}

		public int Count
		{
			get { return objects.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}
	}

	public class ManagementBaseObject
	{
		private PropertyDataCollection properties;

		internal ManagementBaseObject(PropertyDataCollection properties)
		{
			this.properties = properties;
		}

		public PropertyDataCollection Properties
		{
			get { return properties; }
		}

		public object this[string propertyName]
		{
			get { return properties[propertyName].Value; }
		}
	}

	public class PropertyDataCollection : IEnumerable
	{
		private List<PropertyData> properties = new List<PropertyData>();

		internal void add(PropertyData property)
		{
			properties.Add(property);
		}

		internal void add(string name, object value)
		{
			properties.Add(new PropertyData(name, value));
		}

		public PropertyData this[string propertyName]
		{
			get
			{
				PropertyData found = properties.Find(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
				if (found == null) throw new ManagementException("Not found: " + propertyName);
				return found;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return properties.GetEnumerator();
		}
	}

	public class PropertyData
	{
		private string name;
		private object value;

		internal PropertyData(string name, object value)
		{
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return name; }
		}

		public object Value
		{
			get { return value; }
		}
	}

	public class ManagementClass
	{
		private ManagementScope scope;
		private string className;

		// path: \\host\namespace:class
		public ManagementClass(string path)
		{
			int colon = path.LastIndexOf(':');
			scope = new ManagementScope(path.Substring(0, colon));
			className = path.Substring(colon + 1);
		}

		// Win32_Process.Create(CommandLine, CurrentDirectory, ProcessStartupInformation, out ProcessId)
		public object InvokeMethod(string methodName, object[] args)
		{
			scope.Connect();
			if (!className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase) || !methodName.Equals("Create", StringComparison.OrdinalIgnoreCase))
				throw new ManagementException("Invalid method: " + className + "." + methodName);
			string commandLine = (string)args[0];
			Match shell = Regex.Match(commandLine, "^cmd /s /c \"(.*)\"$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (shell.Success) commandLine = shell.Groups[1].Value;
			string directory = (string)args[1];
			if (!Directory.Exists(directory)) return 9u; // Path Not Found
			ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh", "-c '" + commandLine.Replace("'", "'\\''") + "'");
			startInfo.WorkingDirectory = directory;
			startInfo.UseShellExecute = false;
			args[3] = (uint)Process.Start(startInfo).Id;
			return 0u;
		}
	}

	// This machine's rows of the classes that the stand-in serves.
	internal static class LocalHost
	{
		internal static List<PropertyDataCollection> rows(string className)
		{
			List<PropertyDataCollection> rows = new List<PropertyDataCollection>();
			if (className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
			{
				foreach (string dir in Directory.GetDirectories("/proc"))
				{
					uint pid;
					if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
					string stat;
					try { stat = File.ReadAllText(dir + "/stat"); } catch (IOException) { continue; } // ended meanwhile
					// "pid (name) state ...": an ended process not yet reaped (state Z) is not running
					if (stat[stat.LastIndexOf(')') + 2] == 'Z') continue;
					PropertyDataCollection row = new PropertyDataCollection();
					row.add("ProcessId", pid);
					row.add("Name", stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1));
					rows.Add(row);
				}
			}
			else if (className.Equals("Win32_DiskDrive", StringComparison.OrdinalIgnoreCase))
			{
				foreach (string dir in Directory.GetDirectories("/sys/block"))
				{
					if (!Directory.Exists(dir + "/device")) continue;
					PropertyDataCollection row = new PropertyDataCollection();
					row.add("DeviceID", "/dev/" + Path.GetFileName(dir));
					row.add("Model", File.Exists(dir + "/device/model") ? File.ReadAllText(dir + "/device/model").Trim() : null);
					row.add("Size", ulong.Parse(File.ReadAllText(dir + "/size").Trim()) * 512);
					// SCSI address from the scsi_device entry named host:channel:target:lun
					string[] address = new string[4];
					if (Directory.Exists(dir + "/device/scsi_device"))
					{
						foreach (string entry in Directory.GetDirectories(dir + "/device/scsi_device")) address = Path.GetFileName(entry).Split(':');
					}
					string[] names = { "SCSIPort", "SCSIBus", "SCSITargetId", "SCSILogicalUnit" };
					for (int i = 0; i < names.Length; i++) row.add(names[i], address[i] == null ? null : (object)ushort.Parse(address[i]));
					rows.Add(row);
				}
			}
			else
			{
				throw new ManagementException("Invalid class: " + className);
			}
			return rows;
		}
	}
}

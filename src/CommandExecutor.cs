using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using log4net;

using fenritia.common.Lib.HyperV;
using fenritia.common.Lib.DbOps;

namespace fenritia.proxy.ZenroRex
{
	/// <summary>
	/// Does the commands of one request on its host, through WMI and the host's files.
	/// Request: pass & cmd.id & host & folder & session:detail & timeout & the command's arguments...
	/// </summary>
	class CommandExecutor
	{
		private static FilePropertiesCache filePropertiesCache = new FilePropertiesCache(1.0);

		private string path;
		private ILog log;
		private string[] commands;
		private string hostName;
		private string folder;
		private FileUtil fileUtil;
		private ManagementScope scope;
		private int commandTimeout = 300;
		private bool commandTimeoutSet = false;

		public CommandExecutor(string path, ILog log, string[] commands)
		{
			this.path = path;
			this.log = log;
			this.commands = commands;
			hostName = commands[2];
			folder = commands[3];
			fileUtil = new FileUtil(hostName);
		}

		public void setCommandTimeoutSet(bool commandTimeoutSet)
		{
			this.commandTimeoutSet = commandTimeoutSet;
		}

		public void setCommandTimeout(int commandTimeout)
		{
			this.commandTimeout = commandTimeout;
		}

		/// <summary>
		/// cmd 2: arguments: WMI namespace, then one or more WQL queries. A line an object, an empty line after each query.
		/// </summary>
		public string makeWMICalls()
		{
			connect(commands[6]);
			StringBuilder result = new StringBuilder();
			for (int i = 7; i < commands.Length; i++)
			{
				log.Info("CommandExecutor.makeWMICalls(): " + commands[i] + " on host " + hostName);
				foreach (ManagementBaseObject mo in query(commands[i]))
				{
					string line = "";
					foreach (PropertyData pd in mo.Properties)
					{
						line += (line.Length == 0 ? "" : "|") + pd.Name + "=" + (pd.Value is Array ? string.Join(",", ((Array)pd.Value).Cast<object>()) : Convert.ToString(pd.Value));
					}
					result.Append(line + Environment.NewLine);
				}
				result.Append(Environment.NewLine);
			}
			return result.ToString();
		}

		/// <summary>
		/// cmd 3: runs the command line and waits for it.
		/// </summary>
		public string executeRemoteCommand()
		{
			connectHost();
			return runAndWait(commands[6]);
		}

		/// <summary>
		/// cmd 4: runs the command line and answers its output.
		/// </summary>
		public string executeRemoteCommandReturnOutput()
		{
			connectHost();
			return runReturnOutput(commands[6]);
		}

		/// <summary>
		/// cmd 5: copies the script from bin when the host's copy is missing or older, runs it with the arguments and answers its output.
		/// </summary>
		public string executeRemoteScriptReturnOutput()
		{
			return runReturnOutput(copyScript());
		}

		/// <summary>
		/// cmd 6: writes the script text of the request to the folder, runs it (through the given command, if any), deletes it and answers its output.
		/// </summary>
		public string executeRemoteCommandScriptReturnOutput()
		{
			connectHost();
			string script = folder + commands[6];
			File.WriteAllText(fileUtil.getUncPath(script), commands[7]);
			string output = runReturnOutput((commands[8].Trim().Length == 0 ? "" : commands[8] + " ") + "\"" + script + "\"");
			File.Delete(fileUtil.getUncPath(script));
			return output;
		}

		/// <summary>
		/// cmd 7 and 8: copies the tool files from bin (7: only those missing or older on the host, 8: all), runs the first with the arguments and answers its output.
		/// </summary>
		public string hBAVerifyCopyExecuteReturnOutput(int cmdId)
		{
			connectHost();
			string[] files = commands[6].Split(',');
			foreach (string file in files)
			{
				copyToHost(file, cmdId == 7);
			}
			return runReturnOutput("\"" + folder + files[0] + "\" " + commands[7]);
		}

		/// <summary>
		/// cmd 9: a line a disk: DeviceID|Model|Port|Bus|Target|LUN
		/// </summary>
		public string getHbaLUNMappings()
		{
			connect("root\\cimv2");
			StringBuilder result = new StringBuilder();
			foreach (ManagementBaseObject disk in query("SELECT DeviceID, Model, SCSIPort, SCSIBus, SCSITargetId, SCSILogicalUnit FROM Win32_DiskDrive"))
			{
				result.Append(disk["DeviceID"] + "|" + disk["Model"] + "|" + disk["SCSIPort"] + "|" + disk["SCSIBus"] + "|" + disk["SCSITargetId"] + "|" + disk["SCSILogicalUnit"] + Environment.NewLine);
			}
			return result.ToString();
		}

		/// <summary>
		/// cmd 10: copies scli.exe from bin, runs it with the arguments and answers its output.
		/// </summary>
		public string executeSCLICopy()
		{
			connectHost();
			copyToHost("scli.exe", false);
			return runReturnOutput("\"" + folder + "scli.exe\" " + commands[6]);
		}

		/// <summary>
		/// cmd 11: copies the files from bin into the folder.
		/// </summary>
		public string putFiles()
		{
			Directory.CreateDirectory(fileUtil.getUncPath(folder));
			string[] files = commands[6].Split(',');
			foreach (string file in files)
			{
				copyToHost(file, false);
			}
			return "SUCCESS: " + files.Length + " file(s) copied";
		}

		/// <summary>
		/// cmd 12: a line a file: name|created|modified (UTC), or name|NOT FOUND
		/// </summary>
		public string getFilesProperties()
		{
			StringBuilder result = new StringBuilder();
			foreach (string file in commands[6].Split(','))
			{
				FileProperties fileProp = filePropertiesCache.GetFileInfo(hostName, folder, file, log, fileUtil);
				result.Append(file + "|" + (fileProp == null ? "NOT FOUND" : fileProp.getCreationTimeUtc().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|" + fileProp.getLastWriteTimeUtc().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + Environment.NewLine);
			}
			return result.ToString();
		}

		/// <summary>
		/// cmd 13: deletes those of the files that exist in the folder.
		/// </summary>
		public string deleteFiles()
		{
			int deleted = 0;
			foreach (string file in commands[6].Split(','))
			{
				string filePath = fileUtil.getUncPath(folder + file);
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
					deleted++;
				}
			}
			log.Info("CommandExecutor.deleteFiles(): " + deleted + " file(s) deleted in " + folder + " on host " + hostName);
			return "SUCCESS: " + deleted + " file(s) deleted";
		}

		/// <summary>
		/// cmd 14: sends the file's bytes as they are.
		/// </summary>
		public void getFile(Socket socket)
		{
			socket.Send(File.ReadAllBytes(fileUtil.getUncPath(folder + commands[6])));
		}

		/// <summary>
		/// cmd 15: copies the script as cmd 5 does, runs it with the arguments and waits for it.
		/// </summary>
		public string executeRemoteScript()
		{
			return runAndWait(copyScript());
		}

		/// <summary>
		/// cmd 16: as cmd 15 but without waiting: answers the process id.
		/// </summary>
		public string executeRemoteScriptAsync()
		{
			return createProcess(copyScript(), null).ToString();
		}

		/// <summary>
		/// cmd 17: true while the process runs on the host.
		/// </summary>
		public string isRemoteProcessAlive()
		{
			connect("root\\cimv2");
			return isProcessAlive(Convert.ToInt32(commands[6])) ? "true" : "false";
		}

		private void connect(string wmiNamespace)
		{
			scope = new ManagementScope("\\\\" + hostName + "\\" + wmiNamespace);
			scope.Connect();
		}

		// WMI first, so that an unreachable host is known before its files are touched
		private void connectHost()
		{
			connect("root\\cimv2");
			Directory.CreateDirectory(fileUtil.getUncPath(folder));
		}

		private ManagementObjectCollection query(string wql)
		{
			return new ManagementObjectSearcher(scope, new ObjectQuery(wql)).Get();
		}

		// The script of bin named in the request, copied as copyToHost verifies: its command line with the arguments.
		private string copyScript()
		{
			connectHost();
			copyToHost(commands[6], true);
			return "\"" + folder + commands[6] + "\" " + commands[7];
		}

		// Copies a file of bin into the folder; with verify only when the host's copy is missing or older.
		private void copyToHost(string fileName, bool verify)
		{
			string source = path + "bin\\" + fileName;
			if (verify)
			{
				FileProperties fileProp = filePropertiesCache.GetFileInfo(hostName, folder, fileName, log, fileUtil);
				if (fileProp != null && fileProp.getLastWriteTimeUtc() >= File.GetLastWriteTimeUtc(source))
				{
					log.Info("CommandExecutor.copyToHost(): " + folder + fileName + " is current on host " + hostName);
					return;
				}
			}
			log.Info("CommandExecutor.copyToHost(): Copying " + source + " to " + folder + fileName + " on host " + hostName);
			File.Copy(source, fileUtil.getUncPath(folder + fileName), true);
		}

		// Win32_Process.Create in the folder; with an output file, stdout and stderr go to it.
		private int createProcess(string commandLine, string outputFile)
		{
			string processCommand = "cmd /s /c \"" + commandLine + (outputFile == null ? "" : " > \"" + outputFile + "\" 2>&1") + "\"";
			log.Info("CommandExecutor.createProcess(): " + ZenroRex.hideParams(processCommand) + " on host " + hostName);
			ManagementClass processClass = new ManagementClass("\\\\" + hostName + "\\root\\cimv2:Win32_Process");
			object[] args = new object[] { processCommand, folder, null, null };
			uint returnValue = Convert.ToUInt32(processClass.InvokeMethod("Create", args));
			if (returnValue != 0)
			{
				throw new Exception("Win32_Process.Create returned " + returnValue + " for " + ZenroRex.hideParams(processCommand));
			}
			return Convert.ToInt32(args[3]);
		}

		private string runAndWait(string commandLine)
		{
			int pid = createProcess(commandLine, null);
			waitForProcess(pid);
			return "SUCCESS: process " + pid + " ended";
		}

		private string runReturnOutput(string commandLine)
		{
			string outputFile = folder + "zenrorex_" + commands[1] + ".out";
			waitForProcess(createProcess(commandLine, outputFile));
			string output = File.ReadAllText(fileUtil.getUncPath(outputFile));
			File.Delete(fileUtil.getUncPath(outputFile));
			return output;
		}

		// Polls once a second; a command_timeout set in zenrorex.properties wins over the request's timeout field.
		private void waitForProcess(int pid)
		{
			int timeout = (commandTimeoutSet || commands[5].Trim().Length == 0) ? commandTimeout : Convert.ToInt32(commands[5]);
			DateTime end = DateTime.UtcNow.AddSeconds(timeout);
			while (isProcessAlive(pid))
			{
				if (DateTime.UtcNow >= end)
				{
					throw new Exception("Process " + pid + " still running on host " + hostName + " after " + timeout + " seconds");
				}
				Thread.Sleep(1000);
			}
			log.Info("CommandExecutor.waitForProcess(): Process " + pid + " ended on host " + hostName);
		}

		private bool isProcessAlive(int pid)
		{
			return query("SELECT ProcessId FROM Win32_Process WHERE ProcessId = " + pid).Count > 0;
		}
	}
}

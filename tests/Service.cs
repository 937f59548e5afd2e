using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fenritia.proxy.ZenroRex.Tests
{
	/// <summary>
	/// ZenroRex started in this process as the service manager starts it: ImagePath in Mono's registry (kept in the
	/// tests' own folder) points at a base folder laid out here, bin/ and conf/zenrorex.properties with its own port and pass.
	/// </summary>
	public class Service : IDisposable
	{
		public static readonly string root = Path.Combine(Path.GetTempPath(), "zenrorex-tests") + "/";
		private static int requestId = 0;

		public readonly string baseDir;
		public readonly string folder = root + "work/"; // the jobs' folder on localhost
		public readonly int port;
		private ServiceBase service;

		static Service()
		{
			if (Directory.Exists(root)) Directory.Delete(root, true);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", root + "registry");
		}

		public Service() : this("main", "pass=secret\n") { }

		internal Service(string name, string properties)
		{
			baseDir = root + name + "/";
			Directory.CreateDirectory(baseDir + "bin");
			Directory.CreateDirectory(baseDir + "conf");
			Directory.CreateDirectory(folder);
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			File.WriteAllText(baseDir + "conf/zenrorex.properties", "# test\n9=skipped\nport=" + port + "\n" + properties);
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\ZenroRex");
			key.SetValue("ImagePath", "\"" + root + name + "\\bin\\ZenroRex.exe\"");
			key.Close();
			service = (ServiceBase)Activator.CreateInstance(Type.GetType("fenritia.proxy.ZenroRex.ZenroRex, ZenroRex"));
			call("OnStart", (object)new string[0]);
			for (int i = 0; i < 100 && !listening(); i++) Thread.Sleep(100);
		}

		public void Dispose()
		{
			call("OnStop");
		}

		private void call(string method, params object[] args)
		{
			typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
		}

		// a whole request sent and its connection closed by the service: a bare connect and close can make the listener
		// restart, resetting the next client
		public bool listening()
		{
			try
			{
				send("secret&1.0");
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		// pass & cmd.id & host & folder & session:detail & timeout & arguments
		public string fields(int cmd, string host, string folder, string timeout, params string[] args)
		{
			return "secret&" + cmd + "." + Interlocked.Increment(ref requestId) + "&" + host + "&" + folder + "&test:" + cmd + "&" + timeout + "&" + string.Join("&", args);
		}

		public string request(int cmd, params string[] args)
		{
			return send(fields(cmd, "localhost", folder, "", args));
		}

		public string send(string request, int split = 0)
		{
			return Encoding.ASCII.GetString(sendBytes(request, split));
		}

		// split: the first bytes are sent alone, the rest a moment later
		public byte[] sendBytes(string request, int split = 0)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", port))
			{
				byte[] bytes = Encoding.ASCII.GetBytes(request);
				client.GetStream().Write(bytes, 0, split);
				Thread.Sleep(split > 0 ? 50 : 0);
				client.GetStream().Write(bytes, split, bytes.Length - split);
				MemoryStream answer = new MemoryStream();
				client.GetStream().CopyTo(answer);
				return answer.ToArray();
			}
		}

		public static string readLog()
		{
			using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../logs/zenrorex.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				return reader.ReadToEnd();
			}
		}

		// an executable file in the service's bin folder
		public void putBin(string name, string text)
		{
			File.WriteAllText(baseDir + "bin/" + name, text);
			Process.Start("chmod", "+x " + baseDir + "bin/" + name).WaitForExit();
		}
	}

	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<Service> { }
}

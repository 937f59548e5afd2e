using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace fenritia.proxy.ZenroRex.Tests
{
	[Collection("service")]
	public class StartTests
	{
		private Service service;

		public StartTests(Service service)
		{
			this.service = service;
		}

		[Fact]
		public void startTakesPortAndPassFromConfigurationAndAnswersVersion()
		{
			Assert.Equal("ZenroRex 10.1.00 09142016-121500", service.send("secret&1.7"));
			Assert.Equal(File.ReadAllText(service.baseDir + "conf/zenrorex.properties"), File.ReadAllText(service.baseDir + "conf/zenrorex.properties.backup.zenrorex"));
			string log = Service.readLog();
			Assert.Contains("BAD Command for startup config: 9=skipped", log);
			Assert.Contains("Current Configuration:", log);
			Assert.Contains("Port: " + service.port + ";", log);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:/proc/zenrorex-events"); // an event log that can't be written
			try
			{
				using (Service unlogged = new Service("unlogged", "pass=secret\n"))
				{
					Assert.Equal("ZenroRex 10.1.00 09142016-121500", unlogged.send("secret&1.11"));
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			}
		}

		[Fact]
		public void wrongPasswordGetsNoAnswerAndUnknownCommandAnError()
		{
			Assert.Equal("", service.send("wrong&1.8"));
			Assert.Equal("ERROR: Unknown Command. Command not found for CMD Id: 99", service.send(service.fields(99, "localhost", service.folder, "")));
			Assert.StartsWith("ERROR: Unknown Command. Invalid command number x", service.send("secret&x.9&localhost"));
			using (Service unset = new Service("unset", ""))
			{
				Assert.Equal("", unset.send("None&1.12"));
			}
		}

		[Fact]
		public void addressMissingFromAcceptListIsRefused()
		{
			using (Service guarded = new Service("guarded", "pass=secret\nactive_ip_accept_list=true\n"))
			{
				File.WriteAllText(guarded.baseDir + "conf/ip_accept_list.properties", "# only\n127.0.0.2\n");
				Assert.StartsWith("ERROR: ZenroRex refuses to process Request", guarded.send("secret&1.10"));
			}
		}

		[Fact]
		public void stopClosesListenerAndBacksUpConfiguration()
		{
			Service stopped = new Service("stopped", "pass=secret\n");
			Assert.True(stopped.listening());
			File.Delete(stopped.baseDir + "conf/zenrorex.properties.backup.zenrorex");
			stopped.Dispose();
			Assert.True(File.Exists(stopped.baseDir + "conf/zenrorex.properties.backup.zenrorex"));
			Assert.False(stopped.listening());
		}
	}
}

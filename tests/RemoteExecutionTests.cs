using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace fenritia.proxy.ZenroRex.Tests
{
	[Collection("service")]
	public class RemoteExecutionTests
	{
		private Service service;

		public RemoteExecutionTests(Service service)
		{
			this.service = service;
		}

		private static string[] lines(string answer)
		{
			return answer.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
		}

		[Fact]
		public void wmiCallsAnswerALineAnObjectAndAnEmptyLineAfterEachQuery()
		{
			int pid = Process.GetCurrentProcess().Id;
			string[] answer = lines(service.request(2, "root\\cimv2", "SELECT ProcessId, Name FROM Win32_Process WHERE ProcessId = " + pid, "SELECT ProcessId FROM Win32_Process WHERE Name = 'no-such-process'"));
			Assert.StartsWith("ProcessId=" + pid + "|Name=", answer[0]);
			Assert.Equal(new string[] { "", "", "" }, answer.Skip(1).ToArray());
		}

		[Fact]
		public void remoteCommandRunsInFolderAndIsWaitedFor()
		{
			Assert.Matches("^SUCCESS: process [0-9]+ ended$", service.request(3, "sleep 1; echo done > made3.txt"));
			Assert.Equal("done\n", File.ReadAllText(service.folder + "made3.txt"));
		}

		[Fact]
		public void remoteCommandOutputHoldsStdoutAndStderrAndItsFileIsDeleted()
		{
			string answer = service.request(4, "sh -c \"echo out; no-such-command\"");
			Assert.StartsWith("out\n", answer);
			Assert.Contains("no-such-command: not found", answer);
			Assert.Empty(Directory.GetFiles(service.folder, "zenrorex_*.out"));
			string secret = "hidden" + DateTime.Now.Ticks;
			Assert.Equal("ConvertTo-SecureString " + secret + "\n", service.request(4, "echo ConvertTo-SecureString " + secret));
			Assert.DoesNotContain(secret, Service.readLog());
		}

		[Fact]
		public void scriptFromBinIsCopiedIntoAMissingFolderAndRunWithItsArguments()
		{
			service.putBin("script5.sh", "#!/bin/sh\necho \"args: $1 $2\"\n");
			string folder = Service.root + "work5/";
			Assert.Equal("args: one two\n", service.send(service.fields(5, "localhost", folder, "", "script5.sh", "one two")));
			Assert.True(File.Exists(folder + "script5.sh"));
		}

		[Fact]
		public void scriptTextOfTheRequestIsRunAndDeleted()
		{
			Assert.Equal("from " + service.folder + "script6.sh\n", service.request(6, "script6.sh", "echo from $0", "sh"));
			Assert.False(File.Exists(service.folder + "script6.sh"));
			string text = "echo " + new string('x', 5000);
			Assert.Equal(new string('x', 5000) + "\n", service.send(service.fields(6, "localhost", service.folder, "", "long6.sh", text, "sh"), 100));
		}

		[Fact]
		public void toolsAreCopiedWhenMissingOrOlderWithVerifyAndAlwaysWithout()
		{
			service.putBin("tool7.sh", "#!/bin/sh\necho \"tool $1\"; cat tool7.dat\n");
			service.putBin("tool7.dat", "bin\n");
			File.WriteAllText(service.folder + "tool7.sh", "#!/bin/sh\necho older\n");
			File.SetLastWriteTimeUtc(service.folder + "tool7.sh", new DateTime(2000, 1, 1));
			Assert.Equal("tool a\nbin\n", service.request(7, "tool7.sh,tool7.dat", "a"));
			File.WriteAllText(service.folder + "tool7.dat", "current on host\n");
			Assert.Equal("tool a\ncurrent on host\n", service.request(7, "tool7.sh,tool7.dat", "a"));
			Assert.Equal("tool a\nbin\n", service.request(8, "tool7.sh,tool7.dat", "a"));
		}

		[Fact]
		public void hbaLunMappingsAnswerALineADisk()
		{
			string[] disks = Directory.GetDirectories("/sys/block").Where(d => Directory.Exists(d + "/device")).Select(d => "/dev/" + Path.GetFileName(d)).ToArray();
			string[] answer = lines(service.request(9));
			Assert.Equal(disks, answer.Take(answer.Length - 1).Select(l => l.Split('|')[0]).ToArray());
			Assert.All(answer.Take(answer.Length - 1), l => Assert.Equal(6, l.Split('|').Length));
		}

		[Fact]
		public void scliIsCopiedAndRunWithTheArguments()
		{
			service.putBin("scli.exe", "#!/bin/sh\necho \"scli $*\"\n");
			Assert.Equal("scli -t 1\n", service.request(10, "-t 1"));
		}

		[Fact]
		public void asyncScriptAnswersItsPidWhichIsAliveUntilItEnds()
		{
			service.putBin("sleeper.sh", "#!/bin/sh\nsleep $1\n");
			string pid = service.request(16, "sleeper.sh", "2");
			Assert.Equal("true", service.request(17, pid));
			Assert.Matches("^SUCCESS: process [0-9]+ ended$", service.request(15, "sleeper.sh", "0"));
			Stopwatch watch = Stopwatch.StartNew();
			while (service.request(17, pid) == "true" && watch.Elapsed.TotalSeconds < 10) Thread.Sleep(200);
			Assert.Equal("false", service.request(17, pid));
		}

		[Fact]
		public void processOutlivingTheTimeoutIsAnErrorAndConfiguredTimeoutWins()
		{
			Assert.StartsWith("ERROR: Could not executeRemoteCommand().Process ", service.send(service.fields(3, "localhost", service.folder, "1", "sleep 3")));
			using (Service configured = new Service("timeout", "pass=secret\ncommand_timeout=1\n"))
			{
				Stopwatch watch = Stopwatch.StartNew();
				Assert.StartsWith("ERROR: Could not executeRemoteCommandReturnOutput().Process ", configured.send(configured.fields(4, "localhost", service.folder, "60", "sleep 5")));
				Assert.True(watch.Elapsed.TotalSeconds < 4);
			}
		}

		[Fact]
		public void otherHostIsAnErrorAndNothingRunsHere()
		{
			Assert.StartsWith("ERROR: Could not executeRemoteCommand().The RPC server is unavailable", service.send(service.fields(3, "otherhost", service.folder, "", "echo ran > other3.txt")));
			Assert.False(File.Exists(service.folder + "other3.txt"));
		}
	}
}

using System;
using System.IO;
using System.Linq;
using Xunit;

using fenritia.common.Lib.HyperV;

namespace fenritia.proxy.ZenroRex.Tests
{
	[Collection("service")]
	public class FileTests
	{
		private Service service;

		public FileTests(Service service)
		{
			this.service = service;
		}

		[Fact]
		public void filesOfBinArePutIntoAMissingFolder()
		{
			service.putBin("put1.txt", "one");
			service.putBin("put2.txt", "two");
			string folder = Service.root + "put/";
			Assert.Equal("SUCCESS: 2 file(s) copied", service.send(service.fields(11, "localhost", folder, "", "put1.txt,put2.txt")));
			Assert.Equal("one", File.ReadAllText(folder + "put1.txt"));
			Assert.Equal("two", File.ReadAllText(folder + "put2.txt"));
		}

		[Fact]
		public void filesPropertiesAreTheFilesOwnTimesOrNotFound()
		{
			string expected = "";
			foreach (string name in new string[] { "prop1.txt", "prop2.txt" })
			{
				File.WriteAllText(service.folder + name, name);
				File.SetLastWriteTimeUtc(service.folder + name, new DateTime(2015, 6, 7, 8, 9, 10));
				expected += name + "|" + File.GetCreationTimeUtc(service.folder + name).ToString("yyyy-MM-dd HH:mm:ss") + "|2015-06-07 08:09:10" + Environment.NewLine;
			}
			Assert.Equal(expected + "prop3.txt|NOT FOUND" + Environment.NewLine, service.request(12, "prop1.txt,prop2.txt,prop3.txt"));
			string other = Service.root + "other12/";
			Directory.CreateDirectory(other);
			File.WriteAllText(other + "prop1.txt", "other");
			File.SetLastWriteTimeUtc(other + "prop1.txt", new DateTime(2016, 1, 2, 3, 4, 5));
			Assert.EndsWith("|2016-01-02 03:04:05" + Environment.NewLine, service.send(service.fields(12, "localhost", other, "", "prop1.txt")));
		}

		[Fact]
		public void deleteCountsOnlyTheFilesThatExisted()
		{
			File.WriteAllText(service.folder + "delete1.txt", "x");
			Assert.Equal("SUCCESS: 1 file(s) deleted", service.request(13, "delete1.txt,delete2.txt"));
			Assert.False(File.Exists(service.folder + "delete1.txt"));
		}

		[Fact]
		public void fileBytesComeBackUnchangedAndAMissingFileGetsNoAnswer()
		{
			byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
			File.WriteAllBytes(service.folder + "get.bin", bytes);
			Assert.Equal(bytes, service.sendBytes(service.fields(14, "localhost", service.folder, "", "get.bin")));
			Assert.Empty(service.sendBytes(service.fields(14, "localhost", service.folder, "", "missing.bin")));
		}

		[Fact]
		public void otherHostFilesAreReachedThroughItsAdminShare()
		{
			Assert.Equal(@"\\host1\C$\Windows\Temp\fenritia\a.txt", new FileUtil("host1").getUncPath(@"C:\Windows\Temp\fenritia\a.txt"));
			Assert.Equal(@"C:\Windows\Temp\fenritia\a.txt", new FileUtil("localhost").getUncPath(@"C:\Windows\Temp\fenritia\a.txt"));
		}
	}
}

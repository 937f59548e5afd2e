using System;
using System.IO;

using fenritia.common.Lib.DbOps;

namespace fenritia.common.Lib.HyperV
{
  /// <summary>
  /// Reaches a host's files: the proxy's own machine (localhost) in place, another host through its admin share.
  /// </summary>
  public class FileUtil
  {
    private string hostName;

    public FileUtil(string hostName)
    {
      this.hostName = hostName;
    }

    // C:\Windows\Temp\x on host H is \\H\C$\Windows\Temp\x
    public string getUncPath(string filePath)
    {
      if (hostName.Equals("localhost")) return filePath;
      return "\\\\" + hostName + "\\" + filePath.Replace(':', '$');
    }

    // null when the file is missing
    public FileProperties getBasicFileProperties(string filePath)
    {
      FileInfo fileInfo = new FileInfo(getUncPath(filePath));
      if (!fileInfo.Exists) return null;
      return new FileProperties(fileInfo.Name, fileInfo.CreationTimeUtc, fileInfo.LastWriteTimeUtc);
    }
  }
}

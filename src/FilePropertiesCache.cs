using System;
using System.Collections;
using System.IO;

using log4net;

using fenritia.common.Lib.HyperV;
using fenritia.common.Lib.DbOps;

namespace fenritia.proxy.ZenroRex
{
  class FilePropertiesCache
  {
    private Hashtable distFileHash = Hashtable.Synchronized(new Hashtable());
    private double checkIntervalDays = 1.0;

    public FilePropertiesCache(double checkIntervalDays)
    {
      this.checkIntervalDays = checkIntervalDays;
    }

    public FileProperties GetFileInfo(string hostName, string filePath, string fileName, ILog log, FileUtil fileUtil)
    {
      // Key is host plus the file's folder and name. A null or expired entry falls through to a
      // refresh.
      FileProperties fileProp = (FileProperties)distFileHash[hostName + ":" + filePath + fileName];
      if (fileProp != null)
      {
        DateTime lastCheck = fileProp.getTimeLastCheckedUtc();
        // Fresh while last check plus the interval is not before now; with 1.0 days, checked 10:00
        // stays cached until 10:00 next day.
        if (lastCheck.AddDays(checkIntervalDays).CompareTo(DateTime.UtcNow) >= 0)
        {
          return fileProp;
        }
      }

      if (log.IsInfoEnabled) { log.Info("FilePropertiesCache.GetFileInfo(): Cache outdated for file: " + filePath + fileName + " on host " + hostName); }

      // Only the exact string "localhost" reads from disk; a missing local file goes to the
      // helper.
      if (hostName.Equals("localhost") && File.Exists(filePath + fileName))
      {
        FileInfo fileInfo = new FileInfo(filePath + fileName);
        distFileHash[hostName + ":" + filePath + fileName] = new FileProperties(fileName, fileInfo.CreationTimeUtc, fileInfo.LastWriteTimeUtc);       
      }
      else
      {
        distFileHash[hostName + ":" + filePath + fileName] = fileUtil.getBasicFileProperties(filePath + fileName);
      }

      // Re-reads the stored value, which may be null if the helper returned null.
      fileProp = (FileProperties)distFileHash[hostName + ":" + filePath + fileName];

      return fileProp;
    }
  }
}

using System;

namespace fenritia.common.Lib.DbOps
{
  /// <summary>
  /// A file's times as read at one moment; that moment is kept to tell when the reading is outdated.
  /// </summary>
  public class FileProperties
  {
    private string fileName;
    private DateTime creationTimeUtc;
    private DateTime lastWriteTimeUtc;
    private DateTime timeLastCheckedUtc;

    public FileProperties(string fileName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
    {
      this.fileName = fileName;
      this.creationTimeUtc = creationTimeUtc;
      this.lastWriteTimeUtc = lastWriteTimeUtc;
      this.timeLastCheckedUtc = DateTime.UtcNow;
    }

    public DateTime getCreationTimeUtc()
    {
      return creationTimeUtc;
    }

    public DateTime getLastWriteTimeUtc()
    {
      return lastWriteTimeUtc;
    }

    public DateTime getTimeLastCheckedUtc()
    {
      return timeLastCheckedUtc;
    }
  }
}

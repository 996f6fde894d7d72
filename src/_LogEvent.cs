using System;

namespace CmnDatabaseExt
{
  /// <summary>
  /// One row of _EventLog; the property order is the column order of the table, of
  /// [dbo].[_pdbtype__LogEvent] and of the table-valued parameter.
  /// </summary>
  public class _LogEvent
  {
    public long ID { get; set; }
    public DateTime EventTime { get; set; }
    public int Level { get; set; }
    public string Logger { get; set; }
    public string ThreadName { get; set; }
    public string Message { get; set; }
    public string UserGUID { get; set; }
  }
}

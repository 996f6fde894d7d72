/*
 * Buffers log4net events and writes them in batches to SQL Server on a background task per batch,
 * through a table-valued parameter and a stored procedure. Events stamped in application time are
 * shifted by the measured offset between the server clock and the local clock, so stored times
 * follow the server's UTC clock. The static connection string is shared by every instance; it is
 * cleared after ten failed batches if none has yet got past the server-time query, and later
 * flushes then only trace a message. SQL Server info messages can be fed back into the log4net
 * repository through DbLogHandler, which parses prefixed messages as XML log records.
 */
using CmnGeneral;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Util;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dta = CmnDatabaseExt.DbExtensions;

namespace CmnDatabaseExt
{
  public class DbLogAppender : BufferingAppenderSkeleton
  {
    /// <summary>
    /// Chosen per event through the TimeBase property; only App events are shifted by the clock
    /// offset in SendBuffer.
    /// </summary>
    public enum TimeBase
    {
      App,  // _LogEvent data time is UTC time of the event.
      SQL,  // _LogEvent data time is UTC time on SQL Server at the moment of event entry into DB.
    }

    /// <summary>
    /// Retention counted in identity values: after each insert, rows with ID below lastID minus
    /// this are deleted, so lastID 250000 keeps IDs 150000 and up.
    /// </summary>
    public const int MAX_LOG_MESSAGES = 100000;
    public const string TimeBasePropName = "TimeBase";
    public const string UserGuidPropName = "UserGUID";

    private static readonly ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Also guards m_AccessErrorCount, which the background tasks update.
    /// </summary>
    protected static object m_Lock = new object(); // используется в свойствах.
    /// <summary>
    /// 0 to 9 counts failed batches and reaching 10 clears the connection string; -1 means a batch
    /// got past the server-time query, after which failures are no longer counted.
    /// </summary>
    protected static int m_AccessErrorCount = 0;
    protected static SqlConnectionString m_ConnectionString;
    /// <summary>
    /// Null disables database logging, and SendBuffer then only traces a message.
    /// </summary>
    public static SqlConnectionString ConnectionString
    {
      get
      {
        lock (m_Lock)
          return m_ConnectionString;
      }
      set
      {
        lock (m_Lock)
          m_ConnectionString = value;
      }
    }

    // Не должен вызываться часто.
    //
    protected override void SendBuffer(LoggingEvent[] events)
    {
      if (ConnectionString != null)
      {
        try
        {
          // Rows are built in memory first, so the caller's thread does no database work.
          DataTable eventTable = Dta.CreateDataTable(typeof(_LogEvent));

          // One _LogEvent is refilled for each event and handed to AddEntityRow to add a row.
          _LogEvent eventRow = new _LogEvent();

          // The table has no column for the time base, so it is kept in this array, aligned by
          // index with the rows; the patch loop relies on row n coming from event n.
          TimeBase[] timeBases = new TimeBase[events.Length];

          for (int nEvent = 0; nEvent < events.Length; nEvent++)
          {
            LoggingEvent logEvent = events[nEvent];

            // The append procedure inserts every column except ID, so the database assigns it.
            eventRow.ID = 0;
            // A property value that is not a TimeBase makes the cast throw; the outer catch then
            // traces it and the whole batch is dropped.
            if (logEvent.Properties.Contains(TimeBasePropName))
              // Если свойство time base присутствует, то оно должно иметь значение типа TimeBase.
              //
              timeBases[nEvent] = (TimeBase)logEvent.Properties[TimeBasePropName];
            else
              // Если нет, по умолчанию считаем что это будет app time.
              //
              timeBases[nEvent] = TimeBase.App;
            eventRow.EventTime = logEvent.TimeStampUtc;
            eventRow.Level = logEvent.Level.Value;
            eventRow.Logger = logEvent.LoggerName;
            eventRow.ThreadName = logEvent.ThreadName;
            eventRow.Message = logEvent.RenderedMessage;
            // A UserGUID property, when present, must be a string; otherwise log4net's UserName is
            // stored.
            eventRow.UserGUID = logEvent.Properties.Contains(UserGuidPropName) ? (string)logEvent.Properties[UserGuidPropName] : logEvent.UserName;

            Dta.AddEntityRow(eventTable, eventRow);
          }

          events = null;

          // The database work runs on a thread-pool task, so SendBuffer returns before rows are
          // written, and errors inside it never reach the outer catch.
          Task.Run(() =>
          {
            Dta.ExecuteInTransaction(
              // Events with app time base get shifted by the difference between SQL Server time and local time.
              //
              (SqlProcessor processor) =>
              {
                try
                {
                  DateTime timeBeforeQuery = DateTime.UtcNow;

                  var sqlTime = Dta.MakeSqlParameter("@sqlTime", DateTime.MinValue, ParameterDirection.Output);
                  processor.ExecuteSqlCommand(@"SELECT @sqlTime = SYSUTCDATETIME();", sqlTime);

                  DateTime timeAfterQuery = DateTime.UtcNow;
                  // Server time is compared with the midpoint of the local round trip: with
                  // 10:00:00.000 before and 10:00:00.040 after, the median is 10:00:00.020, and a
                  // server reading of 10:00:01.020 gives a lag of +1 s.
                  DateTime timeLocalMedian = timeBeforeQuery + TimeSpan.FromMilliseconds((timeAfterQuery - timeBeforeQuery).TotalMilliseconds / 2);

                  TimeSpan dbTimeLag = Dta.GetParamValue<DateTime>(sqlTime) - timeLocalMedian;

                  // Patch table data.
                  //
                  int iEventTimeInRow = eventTable.Columns.IndexOf(nameof(_LogEvent.EventTime));
                  // Row n is matched to timeBases[n], which holds because rows were added in event
                  // order.
                  for (int nRow = 0; nRow < eventTable.Rows.Count; nRow++)
                    if (timeBases[nRow] == TimeBase.App)
                    {
                      DateTime eventTime = eventTable.Rows[nRow].Field<DateTime>(iEventTimeInRow);
                      eventTime += dbTimeLag;
                      eventTable.Rows[nRow].SetField(iEventTimeInRow, eventTime);
                    }

                  // Reached only after the server-time query succeeds; from here on, failures in
                  // this process no longer count toward clearing the connection string.
                  lock (m_Lock)
                    m_AccessErrorCount = -1;

                  var paramEventTable = new SqlParameter("@eventTable", eventTable);
                  paramEventTable.SqlDbType = SqlDbType.Structured;
                  // Same table type that the append procedure declares for its @eventTable
                  // parameter.
                  paramEventTable.TypeName = "[dbo].[_pdbtype__LogEvent]";

                  var paramLastID = Dta.MakeSqlParameter("@lastID", (long)0, ParameterDirection.Output);

                  // The procedure returns IDENT_CURRENT of _EventLog, or 0 when that is null.
                  processor.ExecuteSqlCommand("EXEC [dbo].[_pdbproc_DbLogProcs_DoAppendTable] @eventTable, @lastID OUTPUT;", paramEventTable, paramLastID);

                  // While fewer than MAX_LOG_MESSAGES IDs exist the threshold is negative, and the
                  // delete removes nothing.
                  long threshold = Dta.GetParamValue<long>(paramLastID) - MAX_LOG_MESSAGES;

                  processor.ExecuteSqlCommand("DELETE FROM _EventLog WHERE ID < @idThreshold", Dta.MakeSqlParameter("@idThreshold", threshold, ParameterDirection.Input));
                }
                catch (Exception ex)
                {
                  DebugHelp.TRACE("Logging exception: {0}\n", ex.ToString());
                  // The tenth counted failure sets the shared connection string to null, so later
                  // SendBuffer calls skip the database.
                  lock (m_Lock)
                    if (m_AccessErrorCount >= 0)
                      if (++m_AccessErrorCount >= 10)
                        ConnectionString = null;
                }
              }, ConnectionString, 60);
          });

        }
        catch (Exception ex)
        {
          // Only failures while building the table land here; the whole batch is lost.
          DebugHelp.TRACE("Logging exception: {0}\n", ex.ToString());
          return;
        }
      }
      else
        DebugHelp.TRACE("No connection string available for logging events\n");
    }

    /// <summary>
    /// Flushes every buffering appender in the calling assembly's repository, which triggers
    /// SendBuffer on demand.
    /// </summary>
    public static void FlushLog()
    {
      foreach (var appender in LogManager.GetRepository(Assembly.GetCallingAssembly()).GetAppenders())
      {
        var bas = appender as BufferingAppenderSkeleton;
        if (bas != null)
        {
          bas.Flush();
        }
      }
    }

    /// <summary>
    /// Never returns, so it needs a thread of its own; it flushes once per period and ignores any
    /// exception.
    /// </summary>
    public static void LogFlushTask(TimeSpan autoFlushPeriod)
    {
      while (true)
      {
        Thread.Sleep(autoFlushPeriod);
        try
        {
          FlushLog();
        }
        catch
        {
        }
      }
    }

    /// <param name="e">SqlError messages.</param>
    public static void DbLogHandler(object sender, SqlInfoMessageEventArgs e)
    {
      try
      {
        // The signature fits SqlInfoMessageEventHandler; each message in the batch goes to
        // LogSqlError.
        foreach (var error in e.Errors)
          LogSqlError((SqlError)error);
      }
      catch (Exception ex)
      {
        log.SqlException(ex, "Unable to handle the connection event");
      }
    }

    /// <summary>
    /// Builds a LoggingEvent from a SQL Server message and hands it straight to every appender in
    /// the calling assembly's repository, without going through a logger.
    /// </summary>
    public static void  LogSqlError(SqlError error)
    {
      try
      {
        var repo = LogManager.GetRepository(Assembly.GetCallingAssembly());

        var logData = new LoggingEventData();

        logData.Domain = AppDomain.CurrentDomain.ToString();
        logData.Identity = Thread.CurrentPrincipal.Identity.ToString();
        logData.LocationInfo = new LocationInfo(error.Source, error.Procedure, error.Server, error.LineNumber.ToString());
        // We can log properties that are not copied into the loggers but make special handling on loggers that support this.
        //
        logData.Properties = new PropertiesDictionary();
        logData.ThreadName = Thread.CurrentThread.ManagedThreadId.ToString();
        logData.UserName = Thread.CurrentPrincipal.ToString();

        // Prefixed messages come from the LogEvent procedure's RAISERROR; the rest of the text is
        // XML whose child elements are all optional.
        if (error.Message.StartsWith(DbLogProcs.LOG_EVENT_PREFIX))
        {
          DebugHelp.TRACE("Log message from database: {0}\n", error.Message);

          // If this is xml formatted log entry - this is our own logging table format.
          //
          XElement eventXml = XElement.Parse(error.Message.Substring(DbLogProcs.LOG_EVENT_PREFIX.Length));

          // A missing element gives null through SingleOrDefault and the string cast; a repeated
          // element throws, and the catch logs the failure instead.
          string eventTime = (string)eventXml.Descendants(nameof(_LogEvent.EventTime)).SingleOrDefault();
          string levelStr = (string)eventXml.Descendants(nameof(_LogEvent.Level)).SingleOrDefault();
          string logger = (string)eventXml.Descendants(nameof(_LogEvent.Logger)).SingleOrDefault();
          string message = (string)eventXml.Descendants(nameof(_LogEvent.Message)).SingleOrDefault();

          Level level; 
          if (levelStr is null)
            level = Level.Info;
          else
          {
            // Known numbers map to log4net's predefined Level instances; any other number becomes
            // a new Level named by its own text.
            int levelValue = int.Parse(levelStr, CultureInfo.InvariantCulture);
            if (levelValue == Level.Alert.Value)
              level = Level.Alert;
            else
            if (levelValue == Level.Critical.Value)
              level = Level.Critical;
            else
            if (levelValue == Level.Debug.Value)
              level = Level.Debug;
            else
            if (levelValue == Level.Emergency.Value)
              level = Level.Emergency;
            else
            if (levelValue == Level.Error.Value)
              level = Level.Error;
            else
            if (levelValue == Level.Fatal.Value)
              level = Level.Fatal;
            else
            if (levelValue == Level.Fine.Value)
              level = Level.Fine;
            else
            if (levelValue == Level.Finer.Value)
              level = Level.Finer;
            else
            if (levelValue == Level.Finest.Value)
              level = Level.Finest;
            else
            if (levelValue == Level.Info.Value)
              level = Level.Info;
            else
            if (levelValue == Level.Notice.Value)
              level = Level.Notice;
            else
            if (levelValue == Level.Severe.Value)
              level = Level.Severe;
            else
            if (levelValue == Level.Trace.Value)
              level = Level.Trace;
            else
            if (levelValue == Level.Verbose.Value)
              level = Level.Verbose;
            else
            if (levelValue == Level.Warn.Value)
              level = Level.Warn;
            else
              level = new Level(levelValue, levelStr);
          }

          // A time sent by the procedure is read as UTC and marks the event SQL, so SendBuffer
          // does not shift it again; without one, the current time is used and marked App.
          logData.TimeStampUtc = eventTime is null ? DateTime.UtcNow : DateTime.Parse(eventTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
          logData.Level = level;
          logData.LoggerName = logger;
          logData.Message = message;
          logData.Properties[TimeBasePropName] = eventTime is null ? TimeBase.App : TimeBase.SQL;
        }
        else
        {
          logData.TimeStampUtc = DateTime.UtcNow;
          // Severity above 10 gives Error, 1 to 10 gives Info and 0 gives Finest; class 16, for
          // example, maps to Error.
          logData.Level = error.Class > 0 ? (error.Class <= 10 ? Level.Info : Level.Error) : Level.Finest;
          logData.LoggerName = "SQL Server";
          logData.Message = error.Message;
          logData.Properties[TimeBasePropName] = TimeBase.App;
        }

        LoggingEvent loggingEvent = new LoggingEvent(logData);

        // Any DbLogAppender among these buffers the event like any other and later stores it.
        foreach (var appender in repo.GetAppenders())
          appender.DoAppend(loggingEvent);
      }
      catch (Exception ex)
      {
        log.SqlException(ex, "Unable to log the message: {0}", error.Message);
      }
    }
  }
}

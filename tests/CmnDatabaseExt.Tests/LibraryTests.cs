/*
 * Tests a log4net appender that writes events to an _EventLog table, the stored procedures it
 * declares, the handler that turns SQL Server messages into events, the timed flush, and the text
 * writer and reader for NVARCHAR(MAX) columns. The static constructor configures log4net once with
 * a memory appender and the buffered database appender. Each test calls NewServer for a fresh
 * server, logs, flushes, then polls the table with WaitForRows. The appender's connection string
 * and error count are static, so each test resets what it needs first.
 */
using CmnDatabaseExt;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using Xunit;
using Dta = CmnDatabaseExt.DbExtensions;

namespace CmnDatabaseExt.Tests
{
  // One class: the appender's state is static, so these tests must not run in parallel.
  public class LibraryTests
  {
    /// <summary>
    /// Exposes the inherited static m_AccessErrorCount so the failure test can reset it and wait on
    /// it.
    /// </summary>
    class TestAppender : DbLogAppender
    {
      public static int AccessErrorCount { get { return m_AccessErrorCount; } set { m_AccessErrorCount = value; } }
    }

    /// <summary>
    /// Gets every event the database appender gets, so tests can compare rows with events as
    /// logged, such as thread and user names.
    /// </summary>
    static readonly MemoryAppender s_Memory = new MemoryAppender();

    static LibraryTests()
    {
      AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.UnauthenticatedPrincipal);
      // BufferSize 100 is more than any test logs, so rows reach the database only through
      // FlushLog or LogFlushTask.
      var dbAppender = new TestAppender { BufferSize = 100 };
      dbAppender.ActivateOptions();
      BasicConfigurator.Configure(LogManager.GetRepository(typeof(LibraryTests).Assembly), s_Memory, dbAppender);
    }

    /// <summary>
    /// A new stand-in, its clock an hour ahead, with _EventLog and the logging objects; the
    /// appender writes to it.
    /// </summary>
    static SqlConnectionString NewServer(string schema = null)
    {
      var server = new SqlServerStandIn.Server(0, 3600);
      var cs = new SqlConnectionString(String.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=x", server.Port));
      // The schema and the procedure declarations run in one transaction; a caller's schema
      // replaces the _EventLog script.
      Dta.ExecuteInTransaction(proc => { proc.ExecuteSqlCommand(schema ?? File.ReadAllText("_EventLog.sql")); new DbLogProcs(new ProcBase(proc)).DeclareAll(true); }, cs, 60);
      DbLogAppender.ConnectionString = cs;
      // Drops events from earlier tests so GetEvents shows only this test's.
      s_Memory.Clear();
      return cs;
    }

    static void Execute(SqlConnectionString cs, string sql, SqlInfoMessageEventHandler handler = null)
    {
      using (var connection = new SqlConnection(cs.ToString()))
      {
        // The handler is attached before Open so that no message is missed; a null handler adds
        // nothing.
        connection.InfoMessage += handler;
        connection.Open();
        new SqlCommand(sql, connection).ExecuteNonQuery();
      }
    }

    /// <summary>
    /// _EventLog's rows (ID, EventTime, Level, Logger, ThreadName, Message, UserGUID) once they
    /// fit.
    /// </summary>
    static List<object[]> WaitForRows(SqlConnectionString cs, Func<List<object[]>, bool> fits)
    {
      var rows = new List<object[]>();
      // Checks fits before the first sleep, then re-reads the whole table every 100 ms, at most
      // 100 times (about 10 s); the final Assert fails if rows never fit.
      for (int n = 0; n < 100 && !fits(rows); n++)
      {
        Thread.Sleep(100);
        rows.Clear();
        using (var connection = new SqlConnection(cs.ToString()))
        {
          connection.Open();
          using (var reader = new SqlCommand("SELECT ID, EventTime, Level, Logger, ThreadName, Message, UserGUID FROM _EventLog", connection).ExecuteReader())
            while (reader.Read())
              rows.Add(Enumerable.Range(0, 7).Select(reader.GetValue).ToArray());
        }
      }
      Assert.True(fits(rows));
      return rows;
    }

    static void AssertServerTime(DateTime time)
    {
      // The server clock runs 3600 s ahead, so 3500 to 3700 allows 100 s of slack.
      Assert.InRange((time - DateTime.UtcNow).TotalSeconds, 3500, 3700);
    }

    [Fact]
    public void DeclareAll_CreatesThenDropsTheTypeAndProcedures()
    {
      var cs = NewServer();
      Execute(cs, "EXEC [dbo].[_pdbproc_DbLogProcs_LogEvent] 40000, N'L', N'M'");
      Dta.ExecuteInTransaction(proc => new DbLogProcs(new ProcBase(proc)).DeclareAll(false), cs, 60);
      // After DeclareAll(false) the procedure is gone, so calling it throws.
      Assert.Throws<SqlException>(() => Execute(cs, "EXEC [dbo].[_pdbproc_DbLogProcs_LogEvent] 40000, N'L', N'M'"));
      // The type was dropped as well, else it could not be created again; drops go in reverse order.
      Dta.ExecuteInTransaction(proc => new DbLogProcs(new ProcBase(proc)).DeclareAll(true), cs, 60);
      var order = new List<int>();
      // The lambdas never use the builder, so a null proc is enough to record the order; false
      // runs the items last to first.
      new ProcBase(null).DeclareItems(false, b => order.Add(1), b => order.Add(2));
      Assert.Equal(new[] { 2, 1 }, order);
    }

    [Fact]
    public void Appender_WritesEvents_ShiftingOnlyAppTimeOntoTheServerClock()
    {
      var cs = NewServer();
      LogManager.GetLogger("Orders").Info("accepted");
      ThreadContext.Properties[DbLogAppender.UserGuidPropName] = "guid-1";
      LogManager.GetLogger("Billing").Warn("rejected");
      ThreadContext.Properties.Remove(DbLogAppender.UserGuidPropName);
      // DbLogHandler turns the procedure's message into a level-70000 event, which the appender
      // also buffers.
      Execute(cs, "EXEC [dbo].[_pdbproc_DbLogProcs_LogEvent] 70000, N'TSql', N'from T-SQL'", DbLogAppender.DbLogHandler);
      DbLogAppender.FlushLog();

      // Ordered by message: accepted, from T-SQL, rejected.
      var rows = WaitForRows(cs, r => r.Count == 3).OrderBy(r => (string)r[5]).ToList();
      LoggingEvent accepted = s_Memory.GetEvents().Single(e => e.RenderedMessage == "accepted");
      // With no user GUID property set, the UserGUID column holds the event's user name.
      Assert.Equal(new object[] { 40000, "Orders", accepted.ThreadName, "accepted", accepted.UserName }, rows[0].Skip(2));
      Assert.Equal(new object[] { 70000, "TSql", "from T-SQL" }, new[] { rows[1][2], rows[1][3], rows[1][5] });
      Assert.Equal(new object[] { 60000, "Billing", "rejected", "guid-1" }, new[] { rows[2][2], rows[2][3], rows[2][5], rows[2][6] });
      // App events and the T-SQL event must each land an hour ahead exactly once; a shift applied
      // twice would fall outside the range.
      foreach (var row in rows)
        AssertServerTime((DateTime)row[1]);
    }

    [Fact]
    public void Appender_DeletesRowsMoreThanMaxBelowTheLastIdentity()
    {
      // A step of 60000 gives IDs 1, 60001 and 120001.
      var cs = NewServer(File.ReadAllText("_EventLog.sql").Replace("IDENTITY(1,1)", "IDENTITY(1,60000)"));
      for (int n = 0; n < 3; n++)
        LogManager.GetLogger("Trim").Info(n);
      DbLogAppender.FlushLog();
      // Row 1 lies 120000 below the last identity and is deleted, while 60001 lies 60000 below and
      // stays, so the limit is at least 60000 and below 120000.
      Assert.Equal(new object[] { 60001L, 120001L }, WaitForRows(cs, r => r.Count == 2 && (long)r[0][0] > 1).Select(r => r[0]));
    }

    [Fact]
    public void Appender_TenFailedBatchesWithNoSuccess_ClearTheConnectionString()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      // Stopping the listener leaves a free port that refuses connections.
      listener.Stop();
      DbLogAppender.ConnectionString = new SqlConnectionString(String.Format("Data Source=127.0.0.1,{0};Connect Timeout=1", port));
      TestAppender.AccessErrorCount = 0;
      for (int n = 1; n <= 10; n++)
      {
        Assert.NotNull(DbLogAppender.ConnectionString);
        LogManager.GetLogger("Fail").Info(n);
        DbLogAppender.FlushLog();
        // Waits up to 30 s for the nth failure to be counted before the next batch.
        for (int wait = 0; wait < 300 && TestAppender.AccessErrorCount < n; wait++)
          Thread.Sleep(100);
      }
      Assert.Null(DbLogAppender.ConnectionString);
    }

    [Fact]
    public void LogFlushTask_SendsBufferedEventsByItself()
    {
      var cs = NewServer();
      LogManager.GetLogger("Flush").Info("periodic");
      // Nothing here calls FlushLog, so the row can only come from the task; a background thread
      // cannot keep the test process alive.
      new Thread(() => DbLogAppender.LogFlushTask(TimeSpan.FromMilliseconds(200))) { IsBackground = true }.Start();
      Assert.Equal("periodic", WaitForRows(cs, r => r.Count == 1)[0][5]);
    }

    [Fact]
    public void DbLogHandler_TurnsServerMessagesIntoEvents()
    {
      var cs = NewServer();
      // Level 60000 is log4net's WARN, and 12345 has no named level. PRINT and the severity-5
      // RAISERROR come from SQL Server as messages, not errors.
      Execute(cs, "EXEC [dbo].[_pdbproc_DbLogProcs_LogEvent] 60000, N'TSql', N'<b>& 5% off'; EXEC [dbo].[_pdbproc_DbLogProcs_LogEvent] 12345, N'TSql', N'odd'; PRINT N'printed'; RAISERROR(N'raised', 5, 1);", DbLogAppender.DbLogHandler);
      // Nothing of this test is to reach _EventLog.
      DbLogAppender.ConnectionString = null;
      DbLogAppender.FlushLog();

      LoggingEvent[] events = s_Memory.GetEvents();
      // The markup, ampersand and percent sign pass through unchanged.
      Assert.Equal(new[] { "WARN TSql <b>& 5% off", "12345 TSql odd", "FINEST SQL Server printed", "INFO SQL Server raised" }, events.Select(e => String.Format("{0} {1} {2}", e.Level.Name, e.LoggerName, e.RenderedMessage)));
      Assert.Equal(12345, events[1].Level.Value);
      AssertServerTime(events[0].TimeStampUtc);
      Assert.Equal(DbLogAppender.TimeBase.SQL, events[0].Properties[DbLogAppender.TimeBasePropName]);
    }

    [Fact]
    public void TextWriterAndReader_RoundTripATextLongerThanTheirBuffers()
    {
      var cs = NewServer("CREATE TABLE Docs(ID INT, Body NVARCHAR(MAX)); INSERT INTO Docs(ID, Body) VALUES (1, N'');");
      // 250000 six-digit numbers make 1,500,000 characters.
      string text = String.Concat(Enumerable.Range(0, 250000).Select(n => n.ToString("D6")));
      // Each call builds a new SqlParameter, because one parameter cannot belong to two commands'
      // collections.
      Func<List<object>> idParams(int id) => () => new List<object> { Dta.MakeSqlParameter("@id", id, ParameterDirection.Input) };
      Dta.ExecuteInTransaction(proc =>
      {
        using (var writer = new DbTextWriter(proc, "Docs", "Body", "ID = @id", idParams(1)))
        {
          writer.Write(text.Substring(0, 1000));
          writer.Write(text.Substring(1000));
        }
        using (var reader = new DbTextReader(proc, "Docs", "Body", "ID = @id", idParams(2)))
          Assert.Equal((-1, ""), (reader.Peek(), reader.ReadToEnd()));
        using (var reader = new DbTextReader(proc, "Docs", "Body", "ID = @id", idParams(1)))
          Assert.Equal(text[0], reader.Read());
      }, cs, 60);

      // Reads on a new connection after the transaction has committed; the context owns and
      // disposes that connection.
      using (var context = new DbContext(new SqlConnection(cs.ToString()), true))
      using (var reader = new DbTextReader(context.Database, "SELECT SUBSTRING(Body, @fieldOffset + 1, @maxLength) FROM Docs WHERE ID = 1"))
      {
        Assert.Equal(text[0], reader.Peek());
        Assert.Equal(text, reader.ReadToEnd());
      }
    }
  }
}

/*
 * An application that uses every part of CmnDatabaseExt against the server that its connection
 * string names: a SQL Server, or the stand-in in stubs/SqlServer.
 */
using CmnDatabaseExt;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Dta = CmnDatabaseExt.DbExtensions;

class Program
{
  static int Main(string[] args)
  {
    try
    {
      // LogSqlError reads Thread.CurrentPrincipal, which .NET 10 leaves null without a policy.
      AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.UnauthenticatedPrincipal);
      // args[0] is the only argument; without it the IndexOutOfRangeException reaches the catch
      // below and the exit code is 1.
      var connectionString = new SqlConnectionString(args[0]);

      // The schema script is read from the output folder, and it runs with DeclareAll(true) in one
      // transaction, so a failure in either rolls both back.
      string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "_EventLog.sql"));
      Dta.ExecuteInTransaction(proc => { proc.ExecuteSqlCommand(schema); new DbLogProcs(new ProcBase(proc)).DeclareAll(true); }, connectionString, 60);
      Console.WriteLine("1. _EventLog, the table type and the procedures are declared");

      var console = new ConsoleAppender { Layout = new PatternLayout("   %level %logger: %message%newline") };
      var dbAppender = new DbLogAppender { BufferSize = 4 };
      // log4net appenders put properties such as the layout into effect at ActivateOptions, so
      // that call comes before they are handed to the configurator.
      console.ActivateOptions();
      dbAppender.ActivateOptions();
      // GetLogger(string) below uses the repository of the calling assembly, which here is the
      // entry assembly configured on this line.
      BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), console, dbAppender);
      DbLogAppender.ConnectionString = connectionString;
      // IsBackground lets the process end when Main returns without waiting for this thread.
      new Thread(() => DbLogAppender.LogFlushTask(TimeSpan.FromSeconds(1))) { IsBackground = true }.Start();
      Console.WriteLine("2. log4net writes to the console and to _EventLog");

      LogManager.GetLogger("Example.Orders").Info("Order 1 accepted");
      LogManager.GetLogger("Example.Orders").Warn("Order 2 delayed");
      // The user GUID is set only around the Error call; removing it afterwards keeps later events
      // on this thread from carrying it.
      ThreadContext.Properties[DbLogAppender.UserGuidPropName] = "0f8fad5b-d9cb-469f-a165-70867728950e";
      LogManager.GetLogger("Example.Billing").Error("Invoice 3 rejected");
      ThreadContext.Properties.Remove(DbLogAppender.UserGuidPropName);
      DbLogAppender.FlushLog();
      Console.WriteLine("3. Rows in _EventLog:");
      using (var connection = new SqlConnection(args[0]))
      {
        connection.Open();
        // Polls because the rows may reach the table only after FlushLog returns: each pass waits
        // 500 ms, counts all rows afresh and stops at three; after 20 passes, about 10 seconds, it
        // gives up.
        for (int rows = 0, tries = 0; rows < 3; tries++)
        {
          if (tries == 20)
            throw new Exception("The events did not reach _EventLog");
          Thread.Sleep(500);
          // UserGUID is read with GetValue, since it is NULL for events logged without it and
          // GetString would throw on NULL.
          using (var reader = new SqlCommand("SELECT ID, EventTime, Level, Logger, Message, UserGUID FROM _EventLog", connection).ExecuteReader())
            for (rows = 0; reader.Read(); rows++)
              Console.WriteLine("   {0} {1:O} {2} {3}: {4} ({5})", reader.GetInt64(0), reader.GetDateTime(1), reader.GetInt32(2), reader.GetString(3), reader.GetString(4), reader.GetValue(5));
        }

        Console.WriteLine("4. Server messages as log events:");
        // Subscribed after the reads, so only the messages of the command below, such as the PRINT
        // text, reach the handler.
        connection.InfoMessage += DbLogAppender.DbLogHandler;
        var command = new SqlCommand("EXEC [dbo].[_pdbproc_DbLogProcs_LogEvent] @level, @logger, @message; PRINT N'Hello from PRINT';", connection);
        command.Parameters.AddWithValue("@level", Level.Warn.Value);
        command.Parameters.AddWithValue("@logger", "Example.TSql");
        command.Parameters.AddWithValue("@message", "Logged from T-SQL");
        command.ExecuteNonQuery();
      }

      // 150000 numbers of seven digits each, "0000000" to "0149999", give 1050000 characters.
      string text = String.Concat(Enumerable.Range(0, 150000).Select(n => n.ToString("D7")));
      string readBack = null;
      Dta.ExecuteInTransaction(proc =>
      {
        proc.ExecuteSqlCommand("CREATE TABLE Documents(ID INT, Body NVARCHAR(MAX)); INSERT INTO Documents(ID, Body) VALUES (1, N'');");
        using (var writer = new DbTextWriter(proc, "Documents", "Body", "ID = 1"))
          writer.Write(text);
        // The writer is disposed before reading, and both use the same processor and transaction,
        // so the read sees the text just written.
        using (var reader = new DbTextReader(proc, "Documents", "Body", "ID = 1"))
          readBack = reader.ReadToEnd();
      }, connectionString, 60);
      Console.WriteLine("5. Wrote {0} characters, read {1}: {2}", text.Length, readBack.Length, readBack == text ? "they match" : "they differ");

      Dta.ExecuteInTransaction(proc => new DbLogProcs(new ProcBase(proc)).DeclareAll(false), connectionString, 60);
      Console.WriteLine("6. The table type and the procedures are dropped");
      return readBack == text ? 0 : 1;
    }
    catch (Exception ex)
    {
      Console.WriteLine("Failed: {0}", ex);
      return 1;
    }
  }
}

/*
 * Creates or drops the database objects behind the log appender: a table type for _LogEvent, a
 * procedure that inserts a table of events and reports the last identity, and a procedure that
 * packs one event into XML and sends it to the client as an info message. Each Declare method runs
 * a CREATE when bCreate is true and a DROP when it is false. Each command is paired with an
 * anonymous object whose property names match the {…} placeholders in its SQL text.
 */
using CmnGeneral;
using log4net.Core;
using log4net.Util;
using System.Collections.Generic; // Dictionary<>, List<>
using System.Reflection;  // MethodBase
using System.Security.Principal;

namespace CmnDatabaseExt
{
  public class DbLogProcs
  {
    /// <summary>
    /// The LogEvent procedure puts this before its XML, and LogSqlError tests for it to tell log
    /// events from other server messages.
    /// </summary>
    public const string LOG_EVENT_PREFIX = "Log event: ";

    protected ProcBase m_Base;

    public DbLogProcs(ProcBase procBase)
    {
      m_Base = procBase;
    }

    public void DeclareAll(bool bCreate)
    {
      // The table type is listed before the append procedure, because the procedure's parameter
      // uses that type.
      m_Base.DeclareItems
      (
        bCreate,

        // tables
        //
        (_bCreate) => m_Base.DeclareTableType(_bCreate, typeof(_LogEvent)),

        // procs
        //
        (_bCreate) => DeclareDoAppendTable(_bCreate),

        (_bCreate) => DeclareLogEvent(_bCreate)
      );
    }

    public void DeclareConstants(bool bCreate)
    {
      m_Base.DeclareItems
       (
        bCreate
       );
    }

    public void DeclareDoAppendTable(bool bCreate)
    {
      var declName = new { DeclareName = m_Base.DeclareProcName(bCreate, MethodBase.GetCurrentMethod()) };
      if (bCreate)
        m_Base.ExecuteCmd
        (
          @"
CREATE PROCEDURE [dbo].[{DeclareName}](

  @eventTable [dbo].[_pdbtype__LogEvent] READONLY,
  @lastID BIGINT OUTPUT

) AS
BEGIN
  SET NOCOUNT ON;

  INSERT INTO [dbo].[_EventLog](EventTime, Level, Logger, ThreadName, Message, UserGUID)
  SELECT EventTime, Level, Logger, ThreadName, Message, UserGUID
  FROM @eventTable;

  SET @lastID = ISNULL(IDENT_CURRENT(N'[dbo].[_EventLog]'), 0);
END;
",
          declName
        );
      else
        m_Base.ExecuteCmd(ProcBase.MakeDropProcedureCmd("{DeclareName}"), declName);
    }

    /// <summary>
    /// Callable from T-SQL to log an event: RAISERROR at severity 0 WITH NOWAIT sends it to the
    /// client at once, where DbLogHandler receives it. Each element is inserted holding a dummy 0
    /// and then replaced with the variable's value. A null parameter leaves its element out, while
    /// EventTime, in style 121, is always present.
    /// </summary>
    public void DeclareLogEvent(bool bCreate)
    {
      var declParams =
        new
        {
          DeclareName = m_Base.DeclareProcName(bCreate, MethodBase.GetCurrentMethod()),
          LOG_EVENT_PREFIX = DbLogProcs.LOG_EVENT_PREFIX
        };

      if (bCreate)
        m_Base.ExecuteCmd(
          @"
CREATE PROCEDURE [dbo].[{DeclareName}](

  @level INT,
  @logger NVARCHAR(MAX),
  @message NVARCHAR(MAX)

) AS
BEGIN
  SET NOCOUNT ON;

  DECLARE @eventTime NVARCHAR(MAX) = CONVERT(NVARCHAR(MAX), SYSUTCDATETIME(), 121);

  DECLARE @eventXML XML = N'<LogEvent></LogEvent>';

  SET @eventXML.modify(N'insert <EventTime>0</EventTime> into (/LogEvent[1])');
  SET @eventXML.modify(N'replace value of (/LogEvent/EventTime/text())[1] with sql:variable(""@eventTime"")');

  IF( @level IS NOT NULL )
  BEGIN
    SET @eventXML.modify(N'insert <Level>0</Level> into (/LogEvent[1])');
    SET @eventXML.modify(N'replace value of (/LogEvent/Level/text())[1] with sql:variable(""@level"")');
  END;

  IF( @logger IS NOT NULL )
  BEGIN
    SET @eventXML.modify(N'insert <Logger>0</Logger> into (/LogEvent[1])');
    SET @eventXML.modify(N'replace value of (/LogEvent/Logger/text())[1] with sql:variable(""@logger"")');
  END;

  IF( @message IS NOT NULL )
  BEGIN
    SET @eventXML.modify(N'insert <Message>0</Message> into (/LogEvent[1])');
    SET @eventXML.modify(N'replace value of (/LogEvent/Message/text())[1] with sql:variable(""@message"")');
  END;

  DECLARE @eventStr NVARCHAR(MAX) = REPLACE(N'{LOG_EVENT_PREFIX}' + CAST(@eventXML AS NVARCHAR(MAX)), N'%', N'%%');

  --
  -- Raising an error with a severity less than 10 just produces a message that can be processed by
  -- an appropriate event handler. RAISERROR reads the text as a format string, so each % is doubled.
  --
  RAISERROR(@eventStr, 0, 0) WITH NOWAIT;

END;
",
          declParams
        );
      else
        m_Base.ExecuteCmd(ProcBase.MakeDropProcedureCmd("{DeclareName}"), declParams);
    }
  }
}

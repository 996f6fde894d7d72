/*
 * NOT SQL SERVER: a small stand-in for it, for CmnDatabaseExt's example and tests, since SQL Server
 * does not run on these machines. A TDS server on 127.0.0.1 that System.Data.SqlClient logs in to
 * (no encryption), running on in-memory tables only the statements that the library, its example
 * and its tests send, parsed with Microsoft.SqlServer.TransactSql.ScriptDom; anything else is
 * answered with an error that names it. A rollback puts back the tables as they were at the
 * transaction's start, changes of other connections included; types and procedures stay.
 * Start: dotnet run --project stubs/SqlServer -- PORT CLOCK_OFFSET_SECONDS
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SqlServerStandIn
{
  public class Server
  {
    public int Port;
    /// <summary>
    /// Seconds that SYSUTCDATETIME() adds to this machine's clock.
    /// </summary>
    public double ClockOffset;

    internal Dictionary<string, Table> m_Tables = Session.Map<Table>();
    internal Dictionary<string, Table> m_Types = Session.Map<Table>();
    internal Dictionary<string, CreateProcedureStatement> m_Procs = Session.Map<CreateProcedureStatement>();
    internal long m_TransactionCount;

    public static void Main(string[] args)
    {
      var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 14330, args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0);
      Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", server.Port);
      Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Port 0 takes a free one.
    /// </summary>
    public Server(int port, double clockOffset)
    {
      ClockOffset = clockOffset;
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Port = ((IPEndPoint)listener.LocalEndpoint).Port;
      Start(() =>
      {
        while (true)
        {
          TcpClient client = listener.AcceptTcpClient();
          Start(() => Serve(client));
        }
      });
    }

    static void Start(ThreadStart action)
    {
      new Thread(action) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
      var session = new Session(this);
      using (client)
        try
        {
          Stream stream = client.GetStream();
          while (true)
          {
            byte type = 0;
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
              stream.ReadExactly(header);
              type = header[0];
              byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
              stream.ReadExactly(body);
              message.Write(body);
            } while ((header[1] & 1) == 0);

            var w = new BinaryWriter(new MemoryStream());
            var r = new BinaryReader(new MemoryStream(message.ToArray()));
            if (type == 0x12)
              // PRELOGIN: version 15.0, encryption not supported.
              w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
            else
            if (type == 0x10)
            {
              // LOGIN7: LOGINACK for TDS 7.4, the collation, DONE.
              Session.Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); Session.BVarChar(t, "stand-in"); t.Write(new byte[] { 15, 0, 0, 0 }); });
              Session.Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Session.Collation); t.Write((byte)0); });
              Session.Done(w, 0xFD, 0, 0);
            }
            else
            {
              // The transaction descriptor in ALL_HEADERS is skipped, and statements change the
              // shared tables at once, so other connections see uncommitted rows that SQL Server's
              // default READ COMMITTED isolation would hide.
              r.ReadBytes(r.ReadInt32() - 4);  // ALL_HEADERS
              // Requests of all connections run one at a time under this lock, where SQL Server
              // runs sessions concurrently under its own locks.
              lock (this)
                session.Run(type, r, w);
            }
            Send(stream, ((MemoryStream)w.BaseStream).ToArray());
          }
        }
        catch (IOException)
        {
        }
    }

    static void Send(Stream stream, byte[] data)
    {
      for (int pos = 0, packet = 1; ; packet++)
      {
        // Replies go out in 4096-byte packets, 8 header bytes plus 4088 of data, whereas SQL
        // Server uses the packet size negotiated at login.
        int size = Math.Min(data.Length - pos, 4088);
        bool bLast = pos + size == data.Length;
        stream.Write(new byte[] { 4, (byte)(bLast ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)packet, 0 });
        stream.Write(data, pos, size);
        pos += size;
        if (bLast)
          return;
      }
    }
  }

  class Table
  {
    public List<string> Columns = new List<string>();
    public List<Type> Types = new List<Type>();
    public List<object[]> Rows = new List<object[]>();
    public int IdentityColumn = -1;
    public long Seed, Increment;
    public long? LastIdentity;

    public Table Copy()
    {
      var table = (Table)MemberwiseClone();
      table.Rows = Rows.Select(row => (object[])row.Clone()).ToList();
      return table;
    }
  }

  class SqlError : Exception
  {
    public int Number, Class, State;

    public SqlError(string message, int number, int severity = 16, int state = 1) : base(message)
    {
      Number = number;
      Class = severity;
      State = state;
    }
  }

  class Session
  {
    protected Server m_Server;
    protected BinaryWriter m_W;
    protected Dictionary<string, object> m_Vars;
    protected Dictionary<string, Type> m_VarTypes;
    protected string m_Proc;
    protected int m_Line;
    protected long m_Transaction;
    protected Dictionary<string, Table> m_SavedTables;

    internal static Dictionary<string, T> Map<T>()
    {
      return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
    }

    internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public Session(Server server)
    {
      m_Server = server;
    }

    /// <summary>
    /// Answers a SQL batch, an RPC (sp_executesql only) or a transaction manager request.
    /// </summary>
    public void Run(byte type, BinaryReader r, BinaryWriter w)
    {
      m_W = w;
      m_Vars = Map<object>();
      m_VarTypes = Map<Type>();
      m_Proc = "";
      byte done = (byte)(type == 3 ? 0xFE : 0xFD);
      try
      {
        if (type == 1)
          Execute(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))));
        else
        if (type == 3)
          ExecuteSql(r);
        else
        if (type == 0x0E)
        {
          // 5 begin, 7 commit, 8 rollback: ENVCHANGE 8, 9 or 10 with the transaction descriptor.
          int request = r.ReadUInt16();
          byte envChange = (byte)(request == 5 ? 8 : request == 7 ? 9 : request == 8 ? 10 : throw new SqlError(String.Format("Transaction request {0} not supported by the stand-in.", request), 40000));
          if (envChange == 8)
          {
            m_Transaction = ++m_Server.m_TransactionCount;
            m_SavedTables = m_Server.m_Tables.ToDictionary(item => item.Key, item => item.Value.Copy(), StringComparer.OrdinalIgnoreCase);
          }
          if (envChange == 10)
            m_Server.m_Tables = m_SavedTables;
          Token(w, 0xE3, t => { t.Write(envChange); if (envChange != 8) t.Write((byte)0); t.Write((byte)8); t.Write(m_Transaction); if (envChange == 8) t.Write((byte)0); });
        }
        else
          throw new SqlError(String.Format("TDS message type {0} not supported by the stand-in.", type), 40000);
        Done(w, done, 0, 0);
      }
      catch (Exception ex)
      {
        // Failures other than SqlError, such as a bad cast, come back as error 50000 with severity
        // 16, not under the numbers SQL Server gives them.
        var error = ex as SqlError ?? new SqlError(ex.Message, 50000);
        Message(0xAA, error.Message, error.Number, error.Class, error.State);
        // Any error ends the whole request here, while SQL Server goes on with the next statement
        // of a batch after most statement-level errors, RAISERROR of severity 11 to 18 included.
        Done(w, done, 2, 0);
      }
    }

    /// <summary>
    /// sp_executesql: the statement, the declarations, then the parameters; OUTPUT ones are
    /// returned by name.
    /// </summary>
    void ExecuteSql(BinaryReader r)
    {
      if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
        throw new SqlError("RPC other than sp_executesql not supported by the stand-in.", 40000);
      r.ReadUInt16();
      string sql = null;
      var outputs = new List<int>();
      var names = new List<string>();
      for (int n = 0; r.BaseStream.Position < r.BaseStream.Length; n++)
      {
        string name = ReadBVarChar(r);
        bool bOutput = (r.ReadByte() & 1) != 0;
        Type type = ReadType(r, out byte tdsType, out int length);
        object value = tdsType == 0xF3 ? ReadTable(r) : ReadValue(r, tdsType, length);
        names.Add(name);
        if (n == 0)
          sql = (string)value;
        else
        if (n > 1)
          Declare(name, type, value);
        if (bOutput)
          outputs.Add(n);
      }
      Execute(sql);
      foreach (int n in outputs)
      {
        Type type = m_VarTypes[names[n]];
        m_W.Write((byte)0xAC);
        m_W.Write((ushort)n);
        BVarChar(m_W, names[n]);
        m_W.Write((byte)1);
        m_W.Write(0);
        m_W.Write((ushort)0);
        WriteType(m_W, type);
        WriteValue(m_W, type, m_Vars[names[n]]);
      }
    }

    /// <summary>
    /// A table-valued parameter; its columns, sent without names, are those of its table type by
    /// position.
    /// </summary>
    Table ReadTable(BinaryReader r)
    {
      ReadBVarChar(r);
      ReadBVarChar(r);
      string typeName = ReadBVarChar(r);
      if (!m_Server.m_Types.TryGetValue(typeName, out Table tableType))
        throw new SqlError(String.Format("Cannot find data type {0}.", typeName), 2715);
      var columns = new List<(byte, int)>();
      for (int n = r.ReadUInt16(); n > 0; n--)
      {
        r.ReadBytes(6);
        ReadType(r, out byte tdsType, out int length);
        columns.Add((tdsType, length));
        ReadBVarChar(r);
      }
      r.ReadByte();
      var table = new Table { Columns = tableType.Columns, Types = tableType.Types };
      while (r.ReadByte() == 1)
        table.Rows.Add(columns.Select((c, k) => ToType(ReadValue(r, c.Item1, c.Item2), tableType.Types[k])).ToArray());
      return table;
    }

    void Execute(string sql)
    {
      var script = (TSqlScript)new TSql170Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
      if (errors.Count > 0)
        throw new SqlError(errors[0].Message, 102, 15);
      foreach (var batch in script.Batches)
        foreach (var statement in batch.Statements)
          Run(statement);
    }

    void Run(TSqlStatement statement)
    {
      m_Line = statement.StartLine;
      switch (statement)
      {
        // SET options such as NOCOUNT are accepted and ignored, so row counts are still sent after
        // SET NOCOUNT ON.
        case PredicateSetStatement:
          break;  // SET NOCOUNT ON
        case BeginEndBlockStatement block:
          foreach (var inner in block.StatementList.Statements)
            Run(inner);
          break;
        case IfStatement test:
          if (Test(test.Predicate, null, null))
            Run(test.ThenStatement);
          else
          if (test.ElseStatement is not null)
            Run(test.ElseStatement);
          break;
        case DeclareVariableStatement declare:
          foreach (var v in declare.Declarations)
            Declare(v.VariableName.Value, TypeOf(v.DataType), v.Value is null ? null : Eval(v.Value));
          break;
        case SetVariableStatement set:
          if (!set.FunctionCallExists)
            Assign(set.Variable.Name, Eval(set.Expression));
          else
          if (set.Identifier.Value.Equals("modify", StringComparison.OrdinalIgnoreCase))
            ModifyXml((XElement)Eval(set.Variable), (string)Eval(set.Parameters[0]));
          else
            throw Unsupported(set);
          break;
        case SelectStatement select:
          Select((QuerySpecification)select.QueryExpression);
          break;
        case InsertStatement insert:
          Insert(insert.InsertSpecification);
          break;
        case UpdateStatement update:
          Update(update.UpdateSpecification);
          break;
        case DeleteStatement delete:
          Table table = TableOf(delete.DeleteSpecification.Target);
          Count(table.Rows.RemoveAll(row => Where(delete.DeleteSpecification.WhereClause, table, row)));
          break;
        case CreateTableStatement create:
          // Objects are keyed by the last part of their name only, so the schema is ignored;
          // MakeTable keeps only names, types and IDENTITY, dropping NULL rules, defaults and
          // keys.
          Add(m_Server.m_Tables, create.SchemaObjectName, MakeTable(create.Definition));
          break;
        case CreateTypeTableStatement create:
          Add(m_Server.m_Types, create.Name, MakeTable(create.Definition));
          break;
        case CreateProcedureStatement create:
          Add(m_Server.m_Procs, create.ProcedureReference.Name, create);
          break;
        case DropProcedureStatement drop:
          foreach (var name in drop.Objects)
            Remove(m_Server.m_Procs, name);
          break;
        case DropTypeStatement drop:
          Remove(m_Server.m_Types, drop.Name);
          break;
        case ExecuteStatement execute:
          Call((ExecutableProcedureReference)execute.ExecuteSpecification.ExecutableEntity);
          break;
        case PrintStatement print:
          Message(0xAB, ToText(Eval(print.Expression)), 0, 0, 1);
          break;
        case RaiseErrorStatement raise:
          // The text is a format string: "%%" gives "%"; substitutions are not supported.
          string text = Regex.Replace(ToText(Eval(raise.FirstParameter)), "%.?", m => m.Value == "%%" ? "%" : throw Unsupported(raise));
          var error = new SqlError(text, 50000, Convert.ToInt32(Eval(raise.SecondParameter)), Convert.ToInt32(Eval(raise.ThirdParameter)));
          if (error.Class > 10)
            throw error;
          Message(0xAB, error.Message, error.Number, error.Class, error.State);
          break;
        default:
          throw Unsupported(statement);
      }
    }

    static SqlError Unsupported(TSqlFragment fragment)
    {
      return new SqlError(String.Format("{0} not supported by the SQL Server stand-in.", fragment.GetType().Name), 40000);
    }

    /// <summary>
    /// INFO (0xAB) or ERROR (0xAA).
    /// </summary>
    void Message(byte token, string text, int number, int severity, int state)
    {
      Token(m_W, token, t =>
      {
        t.Write(number);
        t.Write((byte)state);
        t.Write((byte)severity);
        t.Write((ushort)text.Length);
        t.Write(Encoding.Unicode.GetBytes(text));
        BVarChar(t, "stand-in");
        BVarChar(t, m_Proc);
        t.Write(m_Line);
      });
    }

    void Count(long rows)
    {
      // Row counts always come as DONEINPROC, in a batch as in a procedure, whereas SQL Server
      // sends DONE with the more bit for statements that sit directly in a batch.
      Done(m_W, 0xFF, 0x11, rows);  // DONEINPROC: more, count
    }

    static void Add<T>(Dictionary<string, T> items, SchemaObjectName name, T item)
    {
      if (!items.TryAdd(name.BaseIdentifier.Value, item))
        throw new SqlError(String.Format("There is already an object named '{0}' in the database.", name.BaseIdentifier.Value), 2714);
    }

    static void Remove<T>(Dictionary<string, T> items, SchemaObjectName name)
    {
      if (!items.Remove(name.BaseIdentifier.Value))
        throw new SqlError(String.Format("Cannot drop '{0}', because it does not exist.", name.BaseIdentifier.Value), 3701);
    }

    Table MakeTable(TableDefinition definition)
    {
      var table = new Table();
      foreach (var column in definition.ColumnDefinitions)
      {
        if (column.IdentityOptions is not null)
        {
          table.IdentityColumn = table.Columns.Count;
          table.Seed = Convert.ToInt64(Eval(column.IdentityOptions.IdentitySeed));
          table.Increment = Convert.ToInt64(Eval(column.IdentityOptions.IdentityIncrement));
        }
        table.Columns.Add(column.ColumnIdentifier.Value);
        table.Types.Add(TypeOf(column.DataType));
      }
      return table;
    }

    Type TypeOf(DataTypeReference type)
    {
      if (type is XmlDataTypeReference)
        return typeof(XElement);
      if (type is UserDataTypeReference)
        return typeof(Table);
      // Lengths are ignored, so NVARCHAR(10) holds any string; DATETIME and DATETIME2 both become
      // DateTime, so DATETIME values are not rounded to 1/300-second steps.
      switch (((SqlDataTypeReference)type).SqlDataTypeOption)
      {
        case SqlDataTypeOption.BigInt: return typeof(long);
        case SqlDataTypeOption.Int: return typeof(int);
        case SqlDataTypeOption.DateTime: return typeof(DateTime);
        case SqlDataTypeOption.DateTime2: return typeof(DateTime);
        case SqlDataTypeOption.NVarChar: return typeof(string);
      }
      throw Unsupported(type);
    }

    static object ToType(object value, Type type)
    {
      if (value is null || type == typeof(Table) || value.GetType() == type)
        return value;
      if (type == typeof(string))
        return ToText(value);
      if (type == typeof(XElement))
        return XElement.Parse((string)value);
      return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Dates as CONVERT style 121 gives them for DATETIME2.
    /// </summary>
    static string ToText(object value)
    {
      if (value is DateTime time)
        return time.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
      if (value is XElement xml)
        return xml.ToString(SaveOptions.DisableFormatting);
      return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    void Declare(string name, Type type, object value)
    {
      m_VarTypes[name] = type;
      m_Vars[name] = ToType(value, type);
    }

    void Assign(string name, object value)
    {
      Eval(new VariableReference { Name = name });
      m_Vars[name] = ToType(value, m_VarTypes[name]);
    }

    /// <summary>
    /// The two XML DML forms: insert an element into the root, replace the text of a child of the
    /// root with a variable.
    /// </summary>
    void ModifyXml(XElement xml, string dml)
    {
      Match insert = Regex.Match(dml, @"^insert (<.+>) into \(/(\w+)\[1\]\)$");
      Match replace = Regex.Match(dml, @"^replace value of \(/(\w+)/(\w+)/text\(\)\)\[1\] with sql:variable\(""(@\w+)""\)$");
      if (insert.Success && xml.Name == insert.Groups[2].Value)
        xml.Add(XElement.Parse(insert.Groups[1].Value));
      else
      if (replace.Success && xml.Name == replace.Groups[1].Value)
        xml.Element(replace.Groups[2].Value)?.SetValue(ToText(Eval(new VariableReference { Name = replace.Groups[3].Value })));
      else
      if (!insert.Success && !replace.Success)
        throw new SqlError(String.Format("XML DML '{0}' not supported by the stand-in.", dml), 40000);
    }

    Table TableOf(TableReference reference)
    {
      string name = (reference as NamedTableReference ?? throw Unsupported(reference)).SchemaObject.BaseIdentifier.Value;
      return m_Server.m_Tables.TryGetValue(name, out Table table) ? table : throw new SqlError(String.Format("Invalid object name '{0}'.", name), 208);
    }

    static int Column(Table table, string name)
    {
      int n = table.Columns.FindIndex(column => column.Equals(name, StringComparison.OrdinalIgnoreCase));
      return n >= 0 ? n : throw new SqlError(String.Format("Invalid column name '{0}'.", name), 207);
    }

    static int Column(Table table, ColumnReferenceExpression column)
    {
      return Column(table, column.MultiPartIdentifier.Identifiers.Last().Value);
    }

    bool Where(WhereClause where, Table table, object[] row)
    {
      return where is null || Test(where.SearchCondition, table, row);
    }

    /// <summary>
    /// The rows a query gives: FROM one table or table variable, WHERE, a list of expressions.
    /// </summary>
    List<object[]> Query(QuerySpecification query)
    {
      var expressions = query.SelectElements.Select(element => (element as SelectScalarExpression ?? throw Unsupported(element)).Expression).ToList();
      if (query.FromClause is null)
        return new List<object[]> { expressions.Select(e => Eval(e)).ToArray() };
      TableReference from = query.FromClause.TableReferences.Single();
      Table table = from is VariableTableReference v ? (Table)Eval(v.Variable) : TableOf(from);
      return table.Rows.Where(row => Where(query.WhereClause, table, row)).Select(row => expressions.Select(e => Eval(e, table, row)).ToArray()).ToList();
    }

    void Select(QuerySpecification query)
    {
      if (query.SelectElements.All(element => element is SelectSetVariable))
      {
        foreach (SelectSetVariable set in query.SelectElements)
          Assign(set.Variable.Name, Eval(set.Expression));
        return;
      }
      List<object[]> rows = Query(query);
      int count = query.SelectElements.Count;
      // Each result column takes the .NET type of its first non-null value, or NVARCHAR(MAX) when
      // all are null, rather than the declared type that SQL Server would send.
      var types = Enumerable.Range(0, count).Select(k => rows.Select(row => row[k]).FirstOrDefault(value => value is not null)?.GetType() ?? typeof(string)).ToList();
      m_W.Write((byte)0x81);
      m_W.Write((ushort)count);
      for (int k = 0; k < count; k++)
      {
        var element = (SelectScalarExpression)query.SelectElements[k];
        m_W.Write(0);
        m_W.Write((ushort)1);
        WriteType(m_W, types[k]);
        BVarChar(m_W, element.ColumnName?.Value ?? (element.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? "");
      }
      foreach (var row in rows)
      {
        m_W.Write((byte)0xD1);
        for (int k = 0; k < count; k++)
          WriteValue(m_W, types[k], row[k]);
      }
      Count(rows.Count);
    }

    void Insert(InsertSpecification insert)
    {
      Table table = TableOf(insert.Target);
      var columns = insert.Columns.Select(column => Column(table, column)).ToList();
      List<object[]> rows = insert.InsertSource is SelectInsertSource select
        ? Query((QuerySpecification)select.Select)
        : ((ValuesInsertSource)insert.InsertSource).RowValues.Select(row => row.ColumnValues.Select(value => Eval(value)).ToArray()).ToList();
      foreach (var values in rows)
      {
        var row = new object[table.Columns.Count];
        if (table.IdentityColumn >= 0)
          row[table.IdentityColumn] = table.LastIdentity = table.LastIdentity + table.Increment ?? table.Seed;
        for (int k = 0; k < columns.Count; k++)
          row[columns[k]] = ToType(values[k], table.Types[columns[k]]);
        table.Rows.Add(row);
      }
      Count(rows.Count);
    }

    /// <summary>
    /// Only SET column .WRITE(value, NULL, NULL), which appends.
    /// </summary>
    void Update(UpdateSpecification update)
    {
      Table table = TableOf(update.Target);
      FunctionCall write = (update.SetClauses.Single() as FunctionCallSetClause)?.MutatorFunction;
      if (write is null || !write.FunctionName.Value.Equals("WRITE", StringComparison.OrdinalIgnoreCase) || Eval(write.Parameters[1]) is not null)
        throw Unsupported(update);
      int column = Column(table, ((MultiPartIdentifierCallTarget)write.CallTarget).MultiPartIdentifier.Identifiers.Last().Value);
      var rows = table.Rows.Where(row => Where(update.WhereClause, table, row)).ToList();
      foreach (var row in rows)
        row[column] = (string)row[column] + (string)Eval(write.Parameters[0], table, row);
      Count(rows.Count);
    }

    /// <summary>
    /// EXEC with positional arguments; the procedure runs with its own variables.
    /// </summary>
    void Call(ExecutableProcedureReference execute)
    {
      string name = execute.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
      if (!m_Server.m_Procs.TryGetValue(name, out CreateProcedureStatement proc))
        throw new SqlError(String.Format("Could not find stored procedure '{0}'.", name), 2812);
      if (execute.Parameters.Any(p => p.Variable is not null))
        throw Unsupported(execute);
      var args = execute.Parameters.Select(p => Eval(p.ParameterValue)).ToList();
      var (vars, varTypes, caller) = (m_Vars, m_VarTypes, m_Proc);
      m_Vars = Map<object>();
      m_VarTypes = Map<Type>();
      m_Proc = name;
      for (int n = 0; n < proc.Parameters.Count; n++)
        Declare(proc.Parameters[n].VariableName.Value, TypeOf(proc.Parameters[n].DataType), n < args.Count ? args[n] : null);
      foreach (var statement in proc.StatementList.Statements)
        Run(statement);
      var results = m_Vars;
      (m_Vars, m_VarTypes, m_Proc) = (vars, varTypes, caller);
      for (int n = 0; n < execute.Parameters.Count; n++)
        if (execute.Parameters[n].IsOutput)
          Assign(((VariableReference)execute.Parameters[n].ParameterValue).Name, results[proc.Parameters[n].VariableName.Value]);
    }

    bool Test(BooleanExpression test, Table table, object[] row)
    {
      switch (test)
      {
        case BooleanParenthesisExpression inner:
          return Test(inner.Expression, table, row);
        case BooleanIsNullExpression isNull:
          return (Eval(isNull.Expression, table, row) is null) != isNull.IsNot;
        case BooleanComparisonExpression compare:
          object a = Eval(compare.FirstExpression, table, row), b = Eval(compare.SecondExpression, table, row);
          if (a is null || b is null)
            return false;
          int order = a is string || b is string ? String.Compare(ToText(a), ToText(b), StringComparison.OrdinalIgnoreCase)
            : a is DateTime time ? time.CompareTo(Convert.ToDateTime(b))
            : Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
          if (compare.ComparisonType == BooleanComparisonType.Equals)
            return order == 0;
          if (compare.ComparisonType == BooleanComparisonType.LessThan)
            return order < 0;
          break;
      }
      throw Unsupported(test);
    }

    object Eval(ScalarExpression expression, Table table = null, object[] row = null)
    {
      switch (expression)
      {
        case NullLiteral:
          return null;
        case IntegerLiteral integer:
          // An integer literal outside the INT range becomes BIGINT here, whereas SQL Server types
          // it as NUMERIC.
          return int.TryParse(integer.Value, out int n) ? n : (object)long.Parse(integer.Value);
        case StringLiteral text:
          return text.Value;
        case VariableReference v:
          return m_Vars.TryGetValue(v.Name, out object value) ? value : throw new SqlError(String.Format("Must declare the scalar variable \"{0}\".", v.Name), 137, 15);
        case ColumnReferenceExpression column:
          return row[Column(table, column)];
        case ParenthesisExpression inner:
          return Eval(inner.Expression, table, row);
        case CastCall cast:
          return ToType(Eval(cast.Parameter, table, row), TypeOf(cast.DataType));
        case ConvertCall convert:
          return ToType(Eval(convert.Parameter, table, row), TypeOf(convert.DataType));
        case BinaryExpression add when add.BinaryExpressionType == BinaryExpressionType.Add:
          object a = Eval(add.FirstExpression, table, row), b = Eval(add.SecondExpression, table, row);
          if (a is null || b is null)
            return null;
          if (a is string || b is string)
            return ToText(a) + ToText(b);
          // INT and BIGINT sums wrap on overflow, since C# arithmetic is unchecked by default,
          // whereas SQL Server raises an arithmetic overflow error.
          return a is long || b is long ? Convert.ToInt64(a) + Convert.ToInt64(b) : (object)(Convert.ToInt32(a) + Convert.ToInt32(b));
        case FunctionCall call:
          return Function(call, call.Parameters.Select(p => Eval(p, table, row)).ToList());
      }
      throw Unsupported(expression);
    }

    object Function(FunctionCall call, List<object> args)
    {
      switch (call.FunctionName.Value.ToUpperInvariant())
      {
        case "SYSUTCDATETIME":
          return DateTime.UtcNow.AddSeconds(m_Server.ClockOffset);
        case "ISNULL":
          return args[0] ?? args[1];
        case "IDENT_CURRENT":
          // Before the first insert, the seed.
          return m_Server.m_Tables.TryGetValue(((string)args[0]).Split('.').Last().Trim('[', ']'), out Table table) ? table.LastIdentity ?? table.Seed : null;
        case "REPLACE":
          return args.Contains(null) ? null : ((string)args[0]).Replace((string)args[1], (string)args[2]);
        case "SUBSTRING":
          if (args[0] is null)
            return null;
          string text = (string)args[0];
          long start = Convert.ToInt64(args[1]), from = Math.Max(start, 1), to = Math.Min(start + Convert.ToInt64(args[2]), text.Length + 1);
          // A negative length gives an empty string here, where SQL Server raises an error. For
          // example, SUBSTRING('abcdef', 0, 3) gives from 1 and to 3, so it returns 'ab', as SQL
          // Server does.
          return from < to ? text.Substring((int)from - 1, (int)(to - from)) : "";
      }
      throw Unsupported(call);
    }

    internal static void Token(BinaryWriter w, byte token, Action<BinaryWriter> writeBody)
    {
      var body = new BinaryWriter(new MemoryStream());
      writeBody(body);
      w.Write(token);
      w.Write((ushort)body.BaseStream.Length);
      w.Write(((MemoryStream)body.BaseStream).ToArray());
    }

    internal static void Done(BinaryWriter w, byte token, int status, long count)
    {
      w.Write(token);
      w.Write((ushort)status);
      w.Write((ushort)0);
      w.Write(count);
    }

    internal static void BVarChar(BinaryWriter w, string text)
    {
      w.Write((byte)text.Length);
      w.Write(Encoding.Unicode.GetBytes(text));
    }

    internal static string ReadBVarChar(BinaryReader r)
    {
      return Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
    }

    /// <summary>
    /// The types this stand-in sends and takes: INTN, DATETIMN, DATETIME2N, NVARCHAR (MAX as PLP)
    /// and, in ReadParam, table-valued parameters.
    /// </summary>
    internal static Type ReadType(BinaryReader r, out byte tdsType, out int length)
    {
      tdsType = r.ReadByte();
      length = 0;
      switch (tdsType)
      {
        case 0x26: length = r.ReadByte(); return length == 8 ? typeof(long) : typeof(int);
        case 0x6F: length = r.ReadByte(); return typeof(DateTime);
        case 0x2A: length = r.ReadByte(); return typeof(DateTime);  // the length is the scale
        case 0xE7: length = r.ReadUInt16(); r.ReadBytes(5); return typeof(string);
        case 0xF3: return typeof(Table);
      }
      throw new SqlError(String.Format("TDS type 0x{0:X2} not supported by the stand-in.", tdsType), 40000);
    }

    internal static object ReadValue(BinaryReader r, byte tdsType, int length)
    {
      if (tdsType == 0xE7)
      {
        if (length != 0xFFFF)
        {
          int size = r.ReadUInt16();
          return size == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
        }
        if (r.ReadUInt64() == ulong.MaxValue)
          return null;
        var text = new MemoryStream();
        for (int chunk; (chunk = r.ReadInt32()) > 0;)
          text.Write(r.ReadBytes(chunk));
        return Encoding.Unicode.GetString(text.ToArray());
      }
      int n = r.ReadByte();
      if (n == 0)
        return null;
      byte[] b = r.ReadBytes(n);
      if (tdsType == 0x26)
        return n == 8 ? BitConverter.ToInt64(b) : (object)BitConverter.ToInt32(b);
      if (tdsType == 0x6F)
        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3);
      long time = 0;
      for (int k = n - 4; k >= 0; k--)
        time = time << 8 | b[k];
      long days = b[n - 3] | b[n - 2] << 8 | b[n - 1] << 16;
      return new DateTime(days * TimeSpan.TicksPerDay + time * (long)Math.Pow(10, 7 - length));
    }

    internal static void WriteType(BinaryWriter w, Type type)
    {
      if (type == typeof(string))
      {
        w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
        w.Write(Collation);
      }
      else
        w.Write(type == typeof(DateTime) ? new byte[] { 0x2A, 7 } : new byte[] { 0x26, (byte)(type == typeof(long) ? 8 : 4) });
    }

    internal static void WriteValue(BinaryWriter w, Type type, object value)
    {
      if (type == typeof(string))
      {
        if (value is null)
          w.Write(ulong.MaxValue);
        else
        {
          byte[] b = Encoding.Unicode.GetBytes((string)value);
          w.Write((ulong)b.Length);
          if (b.Length > 0)
          {
            w.Write(b.Length);
            w.Write(b);
          }
          w.Write(0);
        }
      }
      else
      if (value is null)
        w.Write((byte)0);
      else
      if (value is DateTime time)
      {
        long ticks = time.TimeOfDay.Ticks, days = time.Ticks / TimeSpan.TicksPerDay;
        w.Write((byte)8);
        w.Write((uint)ticks);
        w.Write((byte)(ticks >> 32));
        w.Write((ushort)days);
        w.Write((byte)(days >> 16));
      }
      else
      if (value is long number)
      {
        w.Write((byte)8);
        w.Write(number);
      }
      else
      {
        w.Write((byte)4);
        w.Write((int)value);
      }
    }
  }
}

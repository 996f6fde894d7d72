using CmnGeneral;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Dta = CmnDatabaseExt.DbExtensions;

namespace CmnDatabaseExt
{
  /// <summary>
  /// This class allows to write something to a blob at SQL Server.
  /// It uses .WRITE() operator.
  /// </summary>
  public class DbTextWriter : TextWriter
  {
    protected SqlProcessor m_Proc;
    protected bool m_bCloseProcessor = false;

    protected string m_Cmd;
    protected Func<List<object>> m_CreateSqlParams;

    // We limit the buffer size, so that different  sessions don't occupy more memory during .WRITE() operations.
    //
    protected char[] m_Buffer = new char[1 * 1024 * 1024];  // Default .NET value is 1024.
    protected int m_BufferPos;

    // Must be: UPDATE ... SET @fieldName .WRITE(@fieldData, NULL, NULL) WHERE...
    //
    public DbTextWriter(SqlProcessor proc, string cmd, Func<List<object>> createSqlParams = null)
    {
      m_Proc = proc;
      m_Cmd = cmd;
      m_CreateSqlParams = createSqlParams;
    }
    public DbTextWriter(System.Data.Entity.Database db, string cmd, Func<List<object>> createSqlParams = null) : this(new SqlProcessor(db), cmd, createSqlParams) { m_bCloseProcessor = true; }

    public DbTextWriter(SqlProcessor proc, string tableName, string fieldName, string condition, Func<List<object>> createSqlParams = null)
    {
      m_Proc = proc;
      m_Cmd = String.Format("UPDATE {0} SET {1} .WRITE({3}, NULL, NULL) WHERE {2}", tableName, fieldName, condition, DataParamName);
      m_CreateSqlParams = createSqlParams;
    }
    public DbTextWriter(System.Data.Entity.Database db, string tableName, string fieldName, string condition, Func<List<object>> createSqlParams = null) : this(new SqlProcessor(db), tableName, fieldName, condition, createSqlParams) { m_bCloseProcessor = true; }

    public override Encoding Encoding { get { throw new NotSupportedException(); } }

    public const string DataParamName = "@fieldData";

    protected override void Dispose(bool disposing)
    {
      // Pending characters are written only when disposing; a finalizer call skips them.
      if (disposing)
        FlushBuffer();

      if (m_bCloseProcessor && (m_Proc is not null))
        m_Proc.Dispose();

      base.Dispose(disposing);
    }

    // May cause nothing to be written to database until buffer is filled.
    //
    public override void Write(char value)
    {
      m_Buffer[m_BufferPos++] = value;
      if (m_BufferPos == m_Buffer.Length)
        FlushBuffer();
    }

    // May cause nothing to be written to database until buffer is filled.
    //
    public override void Write(char[] buffer, int index, int count)
    {
      // Fills the buffer and sends it whenever it is full. Example: with the 1 Mi-char buffer,
      // writing 1.5 Mi chars into an empty buffer goes out in one command.
      for (; count> 0;)
      {
        // If we have big chunk to write - don't use buffer, write it directly.
        //
        if ((m_BufferPos == 0) && (count >= m_Buffer.Length))
        {
          WriteBuffer(buffer, index, count);

          return;
        }

        int nAdded = AddToBuffer(buffer, index, count);

        if (m_BufferPos == m_Buffer.Length)
          FlushBuffer();

        index += nAdded; count -= nAdded;
      }
    }

    protected int AddToBuffer(char[] buffer, int index, int count)
    {
      int free = m_Buffer.Length - m_BufferPos;
      int toCopy = count > free ? free : count;

      Buffer.BlockCopy(buffer, index * sizeof(char), m_Buffer, m_BufferPos * sizeof(char), toCopy * sizeof(char));
      m_BufferPos += toCopy;

      return toCopy;
    }

    // Writes the contents of the buffer to database.
    //
    protected void FlushBuffer()
    {
      if (m_BufferPos > 0)
      {
        WriteBuffer(m_Buffer, 0, m_BufferPos);
        m_BufferPos = 0;
      }
    }

    protected void WriteBuffer(char[] buffer, int index, int count)
    {
      if (m_CreateSqlParams is null)
        m_Proc.ExecuteSqlCommand(m_Cmd, Dta.MakeSqlParameter(DataParamName, new String(buffer, index, count), ParameterDirection.Input));
      else
      {
        // Fresh parameters for every command because SqlParameter objects can't be reused across
        // commands.
        List<object> prms = m_CreateSqlParams();
        prms.Add(Dta.MakeSqlParameter(DataParamName, new String(buffer, index, count), ParameterDirection.Input));
        m_Proc.ExecuteSqlCommand(m_Cmd, prms.ToArray());
      }
    }
  }
}

/*
 * Streams a large text column out of SQL Server as a TextReader, running a SUBSTRING query once
 * per chunk and advancing an offset by the characters received. Each query gets the current offset
 * and the chunk size as parameters, plus any extra parameters the optional factory returns, called
 * fresh for each chunk. A null or empty result ends the stream. Constructors taking an Entity
 * Framework Database create their own SqlProcessor and dispose it with the reader.
 */
using CmnGeneral;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Dta = CmnDatabaseExt.DbExtensions;

namespace CmnDatabaseExt
{
  public class DbTextReader : TextReader
  {
    protected SqlProcessor m_Proc;
    protected bool m_bCloseProcessor = false;

    protected string m_Query;
    protected Func<List<object>> m_CreateSqlParams;

    /// <summary>
    /// Also the chunk size: each query asks for up to 1,048,576 characters.
    /// </summary>
    protected char[] m_Buffer = new char[1 * 1024 * 1024];  // Default .NET value is 1024.
    /// <summary>
    /// Count of characters already fetched from the field; the SQL adds 1 because SUBSTRING counts
    /// from 1, so offset 1048576 asks from position 1048577.
    /// </summary>
    protected int m_FieldOffset;
    protected int m_BufferPos;
    /// <summary>
    /// The range from m_BufferPos up to this value is the unread part of the current chunk.
    /// </summary>
    protected int m_BufferedSize;
    /// <summary>
    /// Counts characters returned by Read(char[], ...), including the chunk-sized calls Peek and
    /// Read() make to refill the buffer.
    /// </summary>
    protected int m_CharsProcessed;

    // Must be SELECT SUBSTRING(Text, @fieldOffset + 1, @maxLength) FROM ...
    //
    public DbTextReader(SqlProcessor proc, string query, Func<List<object>> createSqlParams = null)
    {
      m_Proc = proc;
      m_Query = query;
      m_CreateSqlParams = createSqlParams;
    }

    public DbTextReader(System.Data.Entity.Database db, string query, Func<List<object>> createSqlParams = null) : this(new SqlProcessor(db), query, createSqlParams) { m_bCloseProcessor = true; }

    public DbTextReader(SqlProcessor proc, string tableName, string fieldName, string condition, Func<List<object>> createSqlParams = null)
    {
      m_Proc = proc;
      // The table, field and condition go in as raw text; {3} and {4} become the offset and length
      // parameter names.
      m_Query = String.Format("SELECT SUBSTRING({1}, {3} + 1, {4}) FROM {0} WHERE {2}", tableName, fieldName, condition, OffsetParamName, MaxLengthParamName);
      m_CreateSqlParams = createSqlParams;
    }

    public DbTextReader(System.Data.Entity.Database db, string tableName, string fieldName, string condition, Func<List<object>> createSqlParams = null) : this(new SqlProcessor(db), tableName, fieldName, condition, createSqlParams) { m_bCloseProcessor = true; }

    public int CharsProcessed // for progress indicator.
    {
      get
      {
        return m_CharsProcessed;
      }
    }

    public const string OffsetParamName = "@fieldOffset";
    public const string MaxLengthParamName = "@maxLength";

    protected override void Dispose(bool disposing)
    {
      // Only a processor the reader created itself is disposed.
      if (m_bCloseProcessor && (m_Proc is not null))
        m_Proc.Dispose();

      base.Dispose(disposing);
    }

    public override int Peek()
    {
      if (m_BufferPos >= m_BufferedSize)
      {
        // Read(char[], ...) moves m_BufferPos through the buffer it fills, so it is reset after it.
        m_BufferedSize = Read(m_Buffer, 0, m_Buffer.Length);
        m_BufferPos = 0;
      }

      // Still empty after a refill means the query returned no more text.
      if (m_BufferPos >= m_BufferedSize)
        return -1;

      return m_Buffer[m_BufferPos];
    }

    public override int Read()
    {
      if (m_BufferPos >= m_BufferedSize)
      {
        // Read(char[], ...) moves m_BufferPos through the buffer it fills, so it is reset after it.
        m_BufferedSize = Read(m_Buffer, 0, m_Buffer.Length);
        m_BufferPos = 0;
      }

      if (m_BufferPos >= m_BufferedSize)
        return -1;

      return m_Buffer[m_BufferPos++];
    }

    /// <summary>
    /// Copies until count characters are delivered or a query yields nothing; a chunk shorter than
    /// requested does not end the loop, so another query follows.
    /// </summary>
    public override int Read(char[] buffer, int index, int count)
    {
      int readChars = 0;

      for (; readChars < count;)
      {
        if (m_BufferPos >= m_BufferedSize)
        {
          m_BufferPos = 0;

          string str;
          // Without a factory only the offset and length are sent; with one, a new list is
          // requested for every chunk and the two parameters are added to it.
          if (m_CreateSqlParams is null)
            str = m_Proc.SqlQuery<string>(m_Query,
              Dta.MakeSqlParameter(DbTextReader.OffsetParamName, m_FieldOffset, ParameterDirection.Input),
              Dta.MakeSqlParameter(DbTextReader.MaxLengthParamName, m_Buffer.Length, ParameterDirection.Input))
              .SingleOrDefault();
          else
          {
            List<object> prms = m_CreateSqlParams();
            prms.Add(Dta.MakeSqlParameter(DbTextReader.OffsetParamName, m_FieldOffset, ParameterDirection.Input));
            prms.Add(Dta.MakeSqlParameter(DbTextReader.MaxLengthParamName, m_Buffer.Length, ParameterDirection.Input));
            str = m_Proc.SqlQuery<string>(m_Query, prms.ToArray())
              .SingleOrDefault();
          }
          
          // Null, from no row or a NULL field, ends the data; an empty string past the end also
          // gives size 0 and ends the read.
          if (str is null)
            m_BufferedSize = 0;
          else
          {
            m_BufferedSize = str.Length;

            for (int j = 0; j < m_BufferedSize; j++)
              m_Buffer[j] = str[j];

            // Advances past the received text, so a full chunk moves the offset from 0 to 1048576.
            m_FieldOffset += m_BufferedSize;
          }
        }

        // If buffer is empty we cannot read anything.
        //
        if (m_BufferPos >= m_BufferedSize)
          break;

        for (; m_BufferPos < m_BufferedSize && readChars < count;)
        {
          buffer[index++] = m_Buffer[m_BufferPos++];
          readChars++;
        }
      }

      m_CharsProcessed += readChars;

      return readChars;
    }

  }
}

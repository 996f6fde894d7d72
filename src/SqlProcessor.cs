using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace CmnDatabaseExt
{
  /// <summary>
  /// Runs plain ADO.NET commands on a connection. The connection, and the transaction if one is
  /// wanted, are opened on the first command, so that a server that can't be reached fails inside
  /// the caller's code; Dispose closes only what was opened here.
  /// </summary>
  public class SqlProcessor : IDisposable
  {
    protected DbConnection m_Connection;
    protected DbTransaction m_Transaction;
    protected bool m_bUseTransaction;
    protected bool m_bOwnConnection;
    protected bool m_bOpened;
    protected int m_Timeout;

    /// <summary>
    /// Uses the connection of an EF6 Database; EF builds no model and sends no queries of its own.
    /// </summary>
    public SqlProcessor(System.Data.Entity.Database db)
    {
      m_Connection = db.Connection;
    }

    internal SqlProcessor(DbConnection connection, bool bOwnConnection, bool bUseTransaction, int timeout)
    {
      m_Connection = connection;
      m_bOwnConnection = bOwnConnection;
      m_bUseTransaction = bUseTransaction;
      m_Timeout = timeout;
    }

    protected DbCommand MakeCommand(string sql, object[] parameters)
    {
      if (m_Connection.State != ConnectionState.Open)
      {
        m_Connection.Open();
        m_bOpened = true;
      }
      if (m_bUseTransaction && (m_Transaction is null))
        m_Transaction = m_Connection.BeginTransaction();

      DbCommand cmd = m_Connection.CreateCommand();
      cmd.CommandText = sql;
      cmd.Transaction = m_Transaction;
      if (m_Timeout > 0)
        cmd.CommandTimeout = m_Timeout;
      cmd.Parameters.AddRange(parameters);
      return cmd;
    }

    public int ExecuteSqlCommand(string sql, params object[] parameters)
    {
      using (DbCommand cmd = MakeCommand(sql, parameters))
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of each row.
    /// </summary>
    public List<T> SqlQuery<T>(string sql, params object[] parameters)
    {
      var result = new List<T>();
      using (DbCommand cmd = MakeCommand(sql, parameters))
      using (DbDataReader reader = cmd.ExecuteReader())
        while (reader.Read())
          result.Add(reader.IsDBNull(0) ? default(T) : (T)reader.GetValue(0));
      return result;
    }

    /// <summary>
    /// Commits the transaction if a command has begun one.
    /// </summary>
    public void Commit()
    {
      if (m_Transaction is not null)
        m_Transaction.Commit();
    }

    /// <summary>
    /// An uncommitted transaction is rolled back.
    /// </summary>
    public void Dispose()
    {
      if (m_Transaction is not null)
        m_Transaction.Dispose();
      if (m_bOpened)
        m_Connection.Close();
      if (m_bOwnConnection)
        m_Connection.Dispose();
    }
  }
}

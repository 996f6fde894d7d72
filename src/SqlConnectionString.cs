namespace CmnDatabaseExt
{
  /// <summary>
  /// An ADO.NET connection string for SQL Server.
  /// </summary>
  public class SqlConnectionString
  {
    protected string m_Value;

    public SqlConnectionString(string value)
    {
      m_Value = value;
    }

    public override string ToString()
    {
      return m_Value;
    }
  }
}

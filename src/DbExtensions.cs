using log4net;
using System;
using System.Data;
using System.Data.SqlClient;

namespace CmnDatabaseExt
{
  public static class DbExtensions
  {
    /// <summary>
    /// A column for each public property of the entity type, in declaration order.
    /// </summary>
    public static DataTable CreateDataTable(Type entityType)
    {
      var table = new DataTable(entityType.Name);
      foreach (var prop in entityType.GetProperties())
        table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
      return table;
    }

    /// <summary>
    /// Copies the entity's values into a new row, so the entity object may be reused.
    /// </summary>
    public static void AddEntityRow(DataTable table, object entity)
    {
      DataRow row = table.NewRow();
      foreach (DataColumn column in table.Columns)
        row[column] = entity.GetType().GetProperty(column.ColumnName).GetValue(entity) ?? DBNull.Value;
      table.Rows.Add(row);
    }

    public static SqlParameter MakeSqlParameter(string name, object value, ParameterDirection direction)
    {
      var parameter = new SqlParameter(name, value);
      parameter.Direction = direction;
      return parameter;
    }

    public static T GetParamValue<T>(SqlParameter parameter)
    {
      return parameter.Value is DBNull ? default(T) : (T)parameter.Value;
    }

    /// <summary>
    /// Runs the action on a processor in one transaction: commits when it returns, rolls back if
    /// it throws. Seconds is the command timeout.
    /// </summary>
    public static void ExecuteInTransaction(Action<SqlProcessor> action, SqlConnectionString connectionString, int seconds)
    {
      using (var processor = new SqlProcessor(new SqlConnection(connectionString.ToString()), true, true, seconds))
      {
        action(processor);
        processor.Commit();
      }
    }

    public static void SqlException(this ILog log, Exception ex, string format, params object[] args)
    {
      log.Error(String.Format(format, args), ex);
    }
  }
}

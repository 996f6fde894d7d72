using System;
using System.Linq;
using System.Reflection;

namespace CmnDatabaseExt
{
  /// <summary>
  /// Creates and drops database objects through a processor.
  /// </summary>
  public class ProcBase
  {
    protected SqlProcessor m_Proc;

    public ProcBase(SqlProcessor proc)
    {
      m_Proc = proc;
    }

    /// <summary>
    /// Puts each property of values in place of {Name} in the template and runs the text.
    /// </summary>
    public void ExecuteCmd(string template, object values)
    {
      string cmd = template;
      foreach (var prop in values.GetType().GetProperties())
        cmd = cmd.Replace("{" + prop.Name + "}", Convert.ToString(prop.GetValue(values)));
      m_Proc.ExecuteSqlCommand(cmd);
    }

    /// <summary>
    /// Creates in the given order and drops in reverse order, so that what depends on an item
    /// goes before it.
    /// </summary>
    public void DeclareItems(bool bCreate, params Action<bool>[] items)
    {
      foreach (var item in bCreate ? items : items.Reverse())
        item(bCreate);
    }

    /// <summary>
    /// [dbo].[_pdbtype_TypeName] AS TABLE, a column per property in declaration order.
    /// </summary>
    public void DeclareTableType(bool bCreate, Type type)
    {
      var declParams = new
      {
        DeclareName = String.Format("[dbo].[_pdbtype_{0}]", type.Name),
        Columns = String.Join(", ", type.GetProperties().Select(prop => String.Format("[{0}] {1}", prop.Name, SqlTypeName(prop.PropertyType))))
      };
      ExecuteCmd(bCreate ? "CREATE TYPE {DeclareName} AS TABLE({Columns});" : "DROP TYPE {DeclareName};", declParams);
    }

    protected static string SqlTypeName(Type type)
    {
      if (type == typeof(long))
        return "BIGINT";
      if (type == typeof(int))
        return "INT";
      if (type == typeof(DateTime))
        return "DATETIME2";
      if (type == typeof(string))
        return "NVARCHAR(MAX)";
      throw new NotSupportedException(String.Format("No SQL type for {0}", type));
    }

    /// <summary>
    /// _pdbproc_DeclaringType_Name for a method named DeclareName.
    /// </summary>
    public string DeclareProcName(bool bCreate, MethodBase method)
    {
      string name = method.Name.StartsWith("Declare") ? method.Name.Substring("Declare".Length) : method.Name;
      return String.Format("_pdbproc_{0}_{1}", method.DeclaringType.Name, name);
    }

    public static string MakeDropProcedureCmd(string name)
    {
      return String.Format("DROP PROCEDURE [dbo].[{0}];", name);
    }
  }
}

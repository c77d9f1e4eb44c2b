/*
 * Wraps SQL Server command execution: a caller gets a connection or command from the helper, fills
 * in the command, then picks an Execute method by result shape, such as a data reader, a plain or
 * typed DataTable, custom objects added to a collection, or a scalar.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;



namespace Common.Data.Sql
{  
  public interface ISqlHelper
  {
    #region New (not IDBHelper) Methods
    SqlCommand CreateCommand();
    SqlConnection CreateConnection();
    string GetPublicConnectionString();
    int ExecuteAsDataTable(SqlCommand pCommand, DataTable pDataTable, int? pMaxRows);
    /// <summary>
    /// The new() constraint lets the helper create the typed table itself, so T needs a public
    /// parameterless constructor.
    /// </summary>
    T ExecuteAsCustomDataTable<T>(SqlCommand pCommand) where T : DataTable, new();
    T ExecuteAsCustomDataTable<T>(SqlCommand pCommand, int pMaxRows)
      where T : DataTable, new();
    int ExecuteAsCustomObject<T>(SqlCommand pCommand, ICollection<T> pCustomObjects);
    T ExecuteAsScalar<T>(SqlCommand pCommand);
    T ExecuteAsScalarFunction<T>(SqlCommand pCommand, SqlDbType pReturnParmType);
    #endregion


    #region IDBHelper Methods
    DbDataReader ExecuteAsDataReader(SqlCommand pCommand);
    int ExecuteAsDataTable(SqlCommand pCommand, DataTable pDataTable);
    DataTable ExecuteAsDataTable(SqlCommand pCommand, int pMaxRows);
    DataTable ExecuteAsDataTable(SqlCommand pCommand);
    int ExecuteAsNonQuery(SqlCommand pCommand);
    #endregion
  }
}

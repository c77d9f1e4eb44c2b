using System;
using System.Linq;


namespace Common.Data.Sql
{
  /// <summary>
  /// Marks a method as able to generate a SqlCommand
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public class SqlCommandAttribute : Attribute
  {
    /// <summary>
    /// Construct CommandTemplate attribute that defines a SqlCommand is generated from the parameters and r esult codes defined
    /// in the method. The method parameters must match the Parameters defined in SqlParams attributes.
    /// </summary>
    /// <param name="pCommandText">The text entered the SqlCommand object</param>
    public SqlCommandAttribute(string pCommandText)
    {
      // Commands default to stored procedures; IsStoredProcedure must be set to false for plain
      // SQL text.
      CommandText = pCommandText;
      IsStoredProcedure = true;
    }


    /// <summary>
    /// Defines a SqlCommand.
    /// </summary>
    public string CommandText { get; set; }

    /// <summary>
    /// Defines wheter the SqlCommand is a stored procedure.
    /// </summary>
    public bool IsStoredProcedure { get; set; }
  }
}

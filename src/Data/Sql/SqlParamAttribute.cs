using System;


namespace Common.Data.Sql
{
  /// <summary>
  /// Maps a method parameter to a SqlCommand parameter.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  public class SqlParamAttribute : Attribute
  {
    public SqlParamAttribute()
    {
      ParamFactory = typeof(DefaultParamFactory);
    }

    /// <summary>
    /// The name of the SqlCommand parameter; null unless given.
    /// </summary>
    public string ParameterName { get; set; }

    /// <summary>
    /// Whether the method parameter is left out of the SqlCommand.
    /// </summary>
    public bool Ignore { get; set; }

    /// <summary>
    /// The IParamFactory type that makes the SqlParameter from the value.
    /// </summary>
    public Type ParamFactory { get; set; }
  }
}

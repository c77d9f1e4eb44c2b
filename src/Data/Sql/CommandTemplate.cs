using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Common.Data.Sql
{
  /// <summary>
  /// Models a Command
  /// </summary>
  class CommandTemplate
  {
    /// <summary>
    /// Returns a template of a command
    /// </summary>
    /// <param name="pCommandType">Command Type</param>
    public CommandTemplate(CommandType pCommandType)
    {
      Parameters = new List<ParamTemplate>();
      mCommandType = pCommandType;
    }

    private CommandType mCommandType;

    /// <summary>
    /// The method it created from
    /// </summary>
    public MethodBase Method { get; set; }
    /// <summary>
    /// Command Attribute associated with the method
    /// </summary>
    public SqlCommandAttribute CommandAttribute { get; set; }
    /// <summary>
    /// Command parameters
    /// </summary>
    public List<ParamTemplate> Parameters { get; protected set; }
    
    /// <summary>
    /// Populates a sqlcommand
    /// </summary>
    public void MakeCommand(SqlCommand pCmd, object[] pArgs)
    {
      // The length check is only valid after the null checks have passed.
      if (pCmd == null) { throw new ArgumentNullException("pCmd"); }
      if (pArgs == null) { throw new ArgumentNullException("pArgs"); }

      if (pArgs != null && pArgs.Length != Parameters.Count)
      {
        throw new ArgumentException(string.Format("The method {0} has {1} parameters, MakeCommand was only passed {2}",
          Method, Parameters.Count, pArgs.Length));
      }
      if (pArgs == null && pArgs.Length != 0)
      {
        throw new ArgumentException(string.Format("The method {0} has no parameters, MakeCommand was passed {1}",
          Method, pArgs.Length));
      }


      // CommandType comes from the constructor, not from CommandAttribute.IsStoredProcedure.
      pCmd.CommandText = CommandAttribute.CommandText;
      pCmd.CommandType = this.mCommandType;
      foreach (var item in Parameters)
      {
        // Ignored parameters take no SQL parameter, but they still count towards the argument
        // count above.
        if (item.ParamAttribute.Ignore) { continue; }
        // Arguments are matched by the method parameter's position, so pArgs must follow the
        // method signature order.
        pCmd.Parameters.Add(item.Make(pArgs[item.Param.Position]));

      }
    }
  }

  public class DefaultParamFactory : IParamFactory
  {
    public static readonly DefaultParamFactory Instance = new DefaultParamFactory();
    

    /// <summary>
    /// Each call clones the template, so the template's Value and Size stay untouched across
    /// commands.
    /// </summary>
    public SqlParameter Make(IParamTemplateInfo pTemplate, object pValue)
    {
      // RealParamTemplate must not be null here; ParamTemplate allows null only for parameters
      // that never reach this factory.
      SqlParameter param = ((ICloneable)pTemplate.RealParamTemplate).Clone() as SqlParameter;
      param.Size = 0;
      param.Value = pValue ?? DBNull.Value;
      if (pTemplate.RealParamTemplate.Size > 0 && param.Size > pTemplate.RealParamTemplate.Size)
      {
        throw new ArgumentException(string.Format("The size of the parameter {0}/{1} from method {2} is too large! Declared size {1}, Actual size {2}",
            pTemplate.RealParamTemplate.ParameterName,
            pTemplate.RealParamTemplate.Size,
            param.Size));
      }
      return param;
    }
  }

  /// <summary>
  /// For parameters that must never be turned into SQL parameters; any call is a usage error.
  /// </summary>
  public class NullParamFactory : IParamFactory
  {
    public static readonly NullParamFactory Instance = new NullParamFactory();

    /// <summary>
    /// Throws an InvalidOperationException
    /// </summary>
    public SqlParameter Make(IParamTemplateInfo pTemplate, object pValue)
    {
      throw new InvalidOperationException();
    }
  }

  class ParamTemplate : IParamTemplateInfo
  {
    /// <summary>
    /// Contruct a parameter template
    /// </summary>
    /// <param name="pRealParamTemplate">SQL param Template, this code uses ADO to source the cloned parameters</param>
    /// <param name="pParam">the method param that relates to the SQL param</param>
    /// <param name="pParamAttribute">the sqlparam attribute related to the SQL param</param>
    public ParamTemplate(SqlParameter pRealParamTemplate, ParameterInfo pParam, SqlParamAttribute pParamAttribute)
    {
      RealParamTemplate = pRealParamTemplate;
      Param = pParam;
      
      // A null RealParamTemplate skips the name check; names otherwise compare ignoring case, so
      // "@Id" matches "@ID".
      if (RealParamTemplate != null && !string.Equals(pParamAttribute.ParameterName, RealParamTemplate.ParameterName,
        StringComparison.OrdinalIgnoreCase)) 
      { 
        throw new ArgumentException(string.Format("Inconsistent Parameter names, RealParamTemplate:={0}, ParamAttribute:={1}",
          pRealParamTemplate.ParameterName, pParamAttribute.ParameterName)); }
      ParamAttribute = pParamAttribute;
      // Built-in factories are shared singletons; any other type needs a public parameterless
      // constructor.
      if (ParamAttribute.ParamFactory == typeof(DefaultParamFactory))
      {
        ParamFactory = DefaultParamFactory.Instance;
        return;
      }
      if (ParamAttribute.ParamFactory == typeof(NullParamFactory))
      {
        ParamFactory = NullParamFactory.Instance;
        return;
      }
      //not DefaultParam or Null, but maybe resolvable
      ParamFactory = Activator.CreateInstance(ParamAttribute.ParamFactory) as IParamFactory;
    }
    /// <summary>
    /// The Param we are basing our template off
    /// </summary>
    public ParameterInfo Param { get; protected set; }

    /// <summary>
    /// The SQLParamAttribute that corresponds to our param
    /// </summary>
    public SqlParamAttribute ParamAttribute { get; protected set; }

    /// <summary>
    /// The IParamFactory based on the SQLParamAttribute that is used to create the instance.
    /// </summary>
    public IParamFactory ParamFactory { get; protected set; }

    /// <summary>
    /// The SQL parameter that is cloned to create the instance
    /// </summary>
    public SqlParameter RealParamTemplate { get; protected set; }

    /// <summary>
    /// Populates a SQL param with a value
    /// </summary>
    public SqlParameter Make(object pValue)
    {
      return ParamFactory.Make(this, pValue);
    }
  }
}

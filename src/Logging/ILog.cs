/*
 * Declares a leveled logging contract with five levels, Debug, Info, Warn, Error and Fatal. Each
 * level offers a message call, a message-and-exception call and a format call that takes an
 * exception before its format arguments. The IsXxxEnabled properties let callers skip building
 * costly messages when a level is off.
 */
using System;



namespace Common.Logging
{
  public interface ILog
  {
    #region Log Messages
    void Debug(object message);
    void Debug(object message, Exception t);
    void DebugFormat(string message, Exception t, params object[] pArguments);
    
    void Info(object message);
    void Info(object message, Exception t);
    void InfoFormat(string message, Exception t, params object[] pArguments);


    void Warn(object message);
    void Warn(object message, Exception t);
    void WarnFormat(string message, Exception t, params object[] pArguments);
    

    void Error(object message);
    void Error(object message, Exception t);
    void ErrorFormat(string message, Exception t, params object[] pArguments);


    void Fatal(object message);
    void Fatal(object message, Exception t);
    void FatalFormat(string message, Exception t, params object[] pArguments);
    #endregion


    #region Conditional Logging Query
    bool IsDebugEnabled { get; }
    bool IsInfoEnabled { get; }
    bool IsWarnEnabled { get; }
    bool IsErrorEnabled { get; }
    bool IsFatalEnabled { get; }
    #endregion
  }
}

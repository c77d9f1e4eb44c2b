/*
 * Wraps log4net loggers behind the library's ILog. GetLogger builds a fresh adapter around the
 * log4net logger for the given type, and the adapter forwards each level's calls, adding only a
 * level check before formatting.
 */
using System;



namespace Common.Logging
{
  /// <summary>
  /// Hands out the library's loggers; each hands on to the log4net logger of the same type.
  /// </summary>
  public static class LogFactory
  {
    /// <summary>
    /// Each call allocates a new wrapper, so callers such as the registry keep the result in a
    /// static field rather than asking again.
    /// </summary>
    public static ILog GetLogger(Type pType)
    {
      return new Log4NetLog(log4net.LogManager.GetLogger(pType));
    }

    private class Log4NetLog : ILog
    {
      private readonly log4net.ILog mLog;

      public Log4NetLog(log4net.ILog pLog)
      {
        mLog = pLog;
      }

      #region Log Messages
      /// <summary>
      /// The plain variants forward straight to log4net without checking the level first.
      /// </summary>
      public void Debug(object message) { mLog.Debug(message); }
      public void Debug(object message, Exception t) { mLog.Debug(message, t); }
      /// <summary>
      /// The Format variants test the level before calling string.Format, so no formatting work is
      /// done when the level is off. The exception t is passed on as given, null included;
      /// DebugFormat("Added {0}", null, "x") logs "Added x" with no exception.
      /// </summary>
      public void DebugFormat(string message, Exception t, params object[] pArguments)
      {
        if (mLog.IsDebugEnabled) mLog.Debug(string.Format(message, pArguments), t);
      }

      public void Info(object message) { mLog.Info(message); }
      public void Info(object message, Exception t) { mLog.Info(message, t); }
      public void InfoFormat(string message, Exception t, params object[] pArguments)
      {
        if (mLog.IsInfoEnabled) mLog.Info(string.Format(message, pArguments), t);
      }

      public void Warn(object message) { mLog.Warn(message); }
      public void Warn(object message, Exception t) { mLog.Warn(message, t); }
      public void WarnFormat(string message, Exception t, params object[] pArguments)
      {
        if (mLog.IsWarnEnabled) mLog.Warn(string.Format(message, pArguments), t);
      }

      public void Error(object message) { mLog.Error(message); }
      public void Error(object message, Exception t) { mLog.Error(message, t); }
      public void ErrorFormat(string message, Exception t, params object[] pArguments)
      {
        if (mLog.IsErrorEnabled) mLog.Error(string.Format(message, pArguments), t);
      }

      public void Fatal(object message) { mLog.Fatal(message); }
      public void Fatal(object message, Exception t) { mLog.Fatal(message, t); }
      public void FatalFormat(string message, Exception t, params object[] pArguments)
      {
        if (mLog.IsFatalEnabled) mLog.Fatal(string.Format(message, pArguments), t);
      }
      #endregion

      #region Conditional Logging Query
      /// <summary>
      /// These read through to the wrapped logger on each access instead of caching, so callers can
      /// skip building arguments when a level is off.
      /// </summary>
      public bool IsDebugEnabled { get { return mLog.IsDebugEnabled; } }
      public bool IsInfoEnabled { get { return mLog.IsInfoEnabled; } }
      public bool IsWarnEnabled { get { return mLog.IsWarnEnabled; } }
      public bool IsErrorEnabled { get { return mLog.IsErrorEnabled; } }
      public bool IsFatalEnabled { get { return mLog.IsFatalEnabled; } }
      #endregion
    }
  }
}

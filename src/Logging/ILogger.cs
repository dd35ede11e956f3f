using System;
using System.Runtime.CompilerServices;

namespace wellevia.Logging
{
  public enum LogLevel
  {
    None = 0,
    Errors = 1,
    All = 2
  }

  public interface ILogger
  {
    event EventHandler<LogFailureEventArgs> LogFailure;
    LogLevel LogLevel { get; set; }
    void Error(Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
    void Error(string message, Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
    void Error(string message);
    void Warn(Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
    void Warn(string message, Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
    void Warn(string message);
    void Info(string message);
  }
}

/*
 * Writes log entries to a single file through a producer-consumer queue. Error, Warn and Info
 * filter by LogLevel, format a timestamped line and add it to a BlockingCollection. A long-running
 * task started by the constructor takes entries one at a time and appends them to the file, so
 * callers never wait on disk I/O and entries reach the file in the order they were queued.
 * Exception overloads flatten an exception tree into one line of distinct messages. Write failures
 * are not thrown; they surface only through the LogFailure event, which is raised on the writer
 * task's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace wellevia.Logging
{
  /// <summary>
  /// Carries the message of the exception that stopped one entry from being written.
  /// </summary>
  public class LogFailureEventArgs :EventArgs
  {
    public LogFailureEventArgs(string error)
    {
      Error = error;
    }

    public string Error { get; private set; }
  }

  internal class Logger :ILogger
  {
    private readonly string _logFile;
    /// <summary>
    /// Unbounded queue shared between the calling threads, which only add, and the single writer
    /// task, which only takes.
    /// </summary>
    private readonly BlockingCollection<string> _logQueue;

    #region Internal Constructors
    internal Logger(string logFile)
    {
      _logFile = logFile;
      _logQueue = new();
      // The task is discarded and runs for the object's lifetime; LongRunning suits it because it
      // blocks in TryTake whenever the queue is empty.
      _ = Task.Factory.StartNew(() => WriteToFile(), TaskCreationOptions.LongRunning);
    }
    #endregion

    public event EventHandler<LogFailureEventArgs> LogFailure;

    public LogLevel LogLevel
    {
      get; set;
    }

    public void Error(Exception exception, [CallerFilePath]string memberClass = "", [CallerMemberName]string memberName = "", [CallerLineNumber]int lineNumber = 0)
    {
      // Errors and All both let errors and warnings through, while Info below needs All.
      if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
      {
        var sb = new StringBuilder();
        // The leading newline puts the exception messages on their own line below the caller
        // details.
        sb.Append(Environment.NewLine).Append(AggregateMessages(exception));
        AddToQueue(sb.ToString(), "ERROR", memberClass, memberName, lineNumber);
      }
    }

    public void Error(string message, Exception exception, [CallerFilePath]string memberClass = "", [CallerMemberName]string memberName = "", [CallerLineNumber]int lineNumber = 0)
    {
      if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
      {
        var sb = new StringBuilder();
        sb.Append(message).Append(Environment.NewLine).Append(AggregateMessages(exception));
        AddToQueue(sb.ToString(), "ERROR", memberClass, memberName, lineNumber);
      }
    }

    public void Error(string message)
    {
      if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
      {
        // This overload has no caller attributes, so the entry carries only the timestamp, the
        // type and the message.
        AddToQueue(message, "ERROR");
      }
    }

    public void Warn(Exception exception, [CallerFilePath]string memberClass = "", [CallerMemberName]string memberName = "", [CallerLineNumber]int lineNumber = 0)
    {
      if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
      {
        var sb = new StringBuilder();
        sb.Append(Environment.NewLine).Append(AggregateMessages(exception));
        AddToQueue(sb.ToString(), "WARN", memberClass, memberName, lineNumber);
      }
    }

    public void Warn(string message, Exception exception, [CallerFilePath]string memberClass = "", [CallerMemberName]string memberName = "", [CallerLineNumber]int lineNumber = 0)
    {
      if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
      {
        var sb = new StringBuilder();
        sb.Append(message).Append(Environment.NewLine).Append(AggregateMessages(exception));
        AddToQueue(sb.ToString(), "WARN", memberClass, memberName, lineNumber);
      }
    }

    public void Warn(string message)
    {
      if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
      {
        AddToQueue(message, "WARN");
      }
    }

    public void Info(string message)
    {
      if (LogLevel == LogLevel.All)
      {
        AddToQueue(message, "INFO");
      }
    }

    /// <summary>
    /// TryTake with Timeout.Infinite waits indefinitely. The loop only exits once the queue is
    /// marked complete and empty.
    /// </summary>
    private void WriteToFile()
    {
      while (!_logQueue.IsCompleted)
      {
        if (_logQueue.TryTake(out var message, Timeout.Infinite))
        {
          try
          {
            // A line break is added only if the entry doesn't already end with one.
            if (message.EndsWith(Environment.NewLine))
            {
              File.AppendAllText(_logFile, message);
            }
            else
            {
              File.AppendAllText(_logFile, message + Environment.NewLine);
            }
          }
          catch (Exception ex)
          {
            // The failed entry is dropped and the loop goes on with the next one.
            LogFailure?.Invoke(this, new LogFailureEventArgs(ex.Message));
          }
        }
      }
    }

    private void AddToQueue(string message, string messageType, string memberClass, string memberName, int lineNumber)
    {
      // Entry layout is local time with milliseconds after a colon and the UTC offset, then the
      // type, the caller file name without path or extension, the member and the line, each in
      // brackets, then the message.
      _logQueue.TryAdd(
          $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff zzz")} " +
          $"[{messageType}] " +
          $"[{Path.GetFileNameWithoutExtension(memberClass)}] " +
          $"[{memberName}] " +
          $"[{lineNumber}] " +
          $"{message}");
    }

    private void AddToQueue(string message, string messageType)
    {
      _logQueue.TryAdd(
          $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff zzz")} " +
          $"[{messageType}] {message}");
    }

    /// <summary>
    /// Collects messages in traversal order and drops repeats: an outer "Load failed" wrapping
    /// "Timeout", which wraps another "Load failed", gives "Load failed Timeout".
    /// </summary>
    private string AggregateMessages(Exception ex)
    {
      var all = new List<string>();
      foreach (var e in GetInnerExceptions(ex))
      {
        if (!all.Contains(e.Message))
        {
          all.Add(e.Message);
        }
      }
      return string.Join(" ", all);
    }

    /// <summary>
    /// Depth-first walk that yields the exception, then each child of an AggregateException, then
    /// InnerException. An AggregateException's InnerException is also its first child, so that
    /// branch is visited twice, and AggregateMessages removes the repeated text. maxDepth counts
    /// down per level, so with the default at most 8 levels are returned.
    /// </summary>
    private IEnumerable<Exception> GetInnerExceptions(Exception ex, int maxDepth = 8)
    {
      if (ex != null)
      {
        if (maxDepth <= 0) yield break; // Prevent infinite loop
        yield return ex;

        if (ex is AggregateException aggEx)
        {
          foreach (var innerEx in aggEx.InnerExceptions.SelectMany(x => GetInnerExceptions(x, maxDepth - 1)))
          {
            yield return innerEx;
          }
        }

        foreach (var innerEx in GetInnerExceptions(ex.InnerException, maxDepth - 1))
        {
          yield return innerEx;
        }
      }
    }
  }
}

/*
 * Gives tests an ILogger that writes nothing. It counts every call to an Error overload and keeps
 * the message of each Warn overload that takes one, so a test can assert on failures and warnings
 * without reading a log file.
 */
using System;
using System.Collections.Generic;
using wellevia.Logging;

namespace wellevia.Tests
{
    /// <summary>
    /// Counts the errors and keeps the warnings that the code under test logs.
    /// </summary>
    internal class FakeLog : ILogger
    {
        public int Errors;
        public readonly List<string> Warnings = [];
        /// <summary>
        /// Handlers are dropped, so LogFailure is never raised.
        /// </summary>
        public event EventHandler<LogFailureEventArgs> LogFailure { add { } remove { } }
        public LogLevel LogLevel { get; set; }
        public void Error(Exception exception, string memberClass = "", string memberName = "", int lineNumber = 0) => Errors++;
        public void Error(string message, Exception exception, string memberClass = "", string memberName = "", int lineNumber = 0) => Errors++;
        public void Error(string message) => Errors++;
        /// <summary>
        /// This Warn overload has no message, so nothing is recorded.
        /// </summary>
        public void Warn(Exception exception, string memberClass = "", string memberName = "", int lineNumber = 0) { }
        public void Warn(string message, Exception exception, string memberClass = "", string memberName = "", int lineNumber = 0) => Warnings.Add(message);
        public void Warn(string message) => Warnings.Add(message);
        public void Info(string message) { }
    }
}

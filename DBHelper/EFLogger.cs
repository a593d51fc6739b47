/*
 * Supplies EF Core with a logger that prints each executed database command to the console in
 * green. Every other category and level is discarded.
 */
using System;
using Microsoft.Extensions.Logging;

namespace DBHelper
{
    public class EFLoggerProvider : ILoggerProvider, IDisposable
    {
        public ILogger CreateLogger(string categoryName) => new EFLogger(categoryName);
        public void Dispose() { }
    }
    public class EFLogger : ILogger
    {
        private readonly string categoryName;

        public EFLogger(string categoryName) => this.categoryName = categoryName;

        /// <summary>
        /// Every level reports enabled, so the filtering happens inside Log.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;


        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Only the EF Core command category at Information level gets through, which is where
            // executed commands are logged.
            if (categoryName == "Microsoft.EntityFrameworkCore.Database.Command" && logLevel == LogLevel.Information)
            {
                var message = formatter(state, exception);
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(message);
                Console.ResetColor();
            }

        }
        /// <summary>
        /// No scope is tracked.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;
    }
}

/*
 * A small logging facade. The single LogManager instance exposes a LoggerLocator, and each Logger
 * it builds writes timestamped INFO lines to standard error under its name.
 */
using System;

namespace veldania.med.vbecs.Common.Log
{
    public interface ILogger
    {
        void Info(string message);
    }

    /// <summary>
    /// Hands out the named loggers.
    /// </summary>
    public class LogManager
    {
        private static readonly LogManager _instance = new LogManager();

        public static LogManager Instance()
        {
            return _instance;
        }

        public LoggerLocator LoggerLocator { get; } = new LoggerLocator();
    }

    public class LoggerLocator
    {
        public ILogger GetLogger(string name)
        {
            // There is no caching: two calls with the same name give two separate loggers.
            return new Logger(name);
        }
    }

    /// <summary>
    /// Writes one line per message to standard error.
    /// </summary>
    internal class Logger : ILogger
    {
        private readonly string _name;

        internal Logger(string name)
        {
            _name = name;
        }

        public void Info(string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO {_name}: {message}");
        }
    }
}

using System;

namespace VelreNor.Util
{
    public delegate void LogHandler(LogItem item);

    /// <summary>
    /// Raises Logging with a new LogItem for each call. A message given with no arguments is taken
    /// as it stands, so a text holding braces is not read as a format.
    /// </summary>
    public class Logger
    {
        public object Source { get; set; }
        public event LogHandler Logging;

        public void Log(string category)
        {
            Raise(false, false, null, category, null);
        }

        public void Log(string category, string format, params object[] args)
        {
            Raise(false, false, null, category, Format(format, args));
        }

        public void LogFine(string category, string format, params object[] args)
        {
            Raise(true, false, null, category, Format(format, args));
        }

        public void LogError(string category, Exception exception)
        {
            Raise(false, true, exception, category, exception.Message);
        }

        /// <summary>
        /// Passes on an item that came from another logger, as it stands.
        /// </summary>
        public void Log(LogItem item)
        {
            LogHandler handler = Logging;
            if (handler != null)
            {
                handler(item);
            }
        }

        private static string Format(string format, object[] args)
        {
            return args.Length == 0 ? format : String.Format(format, args);
        }

        private void Raise(bool fine, bool error, Exception exception, string category, string message)
        {
            LogItem item = new LogItem();
            item.Source = Source;
            item.Timestamp = DateTime.Now;
            item.Fine = fine;
            item.Error = error;
            item.Exception = exception;
            item.Category = category;
            item.Message = message;
            Log(item);
        }
    }
}

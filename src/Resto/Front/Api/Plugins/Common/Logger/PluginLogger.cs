/*
 * Writes one log line per call: local time, level, logger name and method, the order where one is
 * given, the message, then the exception on the lines below. Lines are appended to plugin.log in
 * the plugin data storage directory, or go to the console's error stream while the host has not
 * set that directory up. Writing never throws, so a catch block can always log.
 */
using System;
using System.IO;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Plugins.Common.Logger
{
    public class PluginLogger
    {
        private const string LogFileName = "plugin.log";
        /// <summary>
        /// Shared by all loggers, so lines from several threads are never interleaved in the file.
        /// </summary>
        private static readonly object writeLock = new object();
        private readonly string name;

        public PluginLogger(string name)
        {
            this.name = name;
        }

        public void Info(string message, string method = null) => Write("INFO", method, null, message, null);

        public void Warn(string message) => Write("WARN", null, null, message, null);

        public void Error(string message, Exception exception = null, string method = null) => Write("ERROR", method, null, message, exception);

        public void InfoOrder(string message, IOrder order, string method) => Write("INFO", method, Describe(order), message, null);

        public void InfoOrder(string message, Guid? orderId, string method) => Write("INFO", method, orderId?.ToString(), message, null);

        public void ErrorOrder(string message, IOrder order, Exception exception, string method = null) => Write("ERROR", method, Describe(order), message, exception);

        public void ErrorOrder(string message, IOrder order, string method) => Write("ERROR", method, Describe(order), message, null);

        private static string Describe(IOrder order) => order == null ? null : $"{order.Id} #{order.Number}";

        private void Write(string level, string method, string order, string message, Exception exception)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {name}"
                       + (string.IsNullOrEmpty(method) ? "" : "." + method)
                       + (order == null ? "" : $" [order {order}]")
                       + $": {message}"
                       + (exception == null ? "" : Environment.NewLine + exception);
            try
            {
                lock (writeLock)
                {
                    var directory = PluginContext.Integration?.GetDataStorageDirectoryPath();
                    if (string.IsNullOrEmpty(directory))
                    {
                        Console.Error.WriteLine(line);
                        return;
                    }

                    File.AppendAllText(Path.Combine(directory, LogFileName), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // A line that cannot be written is dropped rather than failing the caller.
            }
        }
    }
}

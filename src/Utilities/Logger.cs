/*
 * Appends one line per message to UpdateManager.log in DataDirectory: the local time to the
 * millisecond, the sender's type name (empty for null), then the message. The per-instance lock
 * stops writes made through DefaultInstance from interleaving, and any exception drops that
 * message.
 */
using System;
using System.Globalization;
using System.IO;

namespace Torlalor.UpdateManager.Utilities
{
    public sealed class Logger
    {
        public static readonly Logger DefaultInstance = new Logger();

        private readonly Object _lock = new Object();

        public void TryLog(Object sender, String message)
        {
            try
            {
                lock (this._lock)
                {
                    Directory.CreateDirectory(UpdateManagerConstants.DataDirectory);
                    File.AppendAllText(Path.Combine(UpdateManagerConstants.DataDirectory, "UpdateManager.log"), String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}{3}", DateTime.Now, sender == null ? String.Empty : sender.GetType().Name, message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
                // logging must never break the caller
            }
        }

        public void TryLog(Object sender, Exception exception)
        {
            // Logs the exception's full ToString text, stack trace included; a null exception logs
            // an empty message.
            this.TryLog(sender, Convert.ToString(exception, CultureInfo.InvariantCulture));
        }
    }
}

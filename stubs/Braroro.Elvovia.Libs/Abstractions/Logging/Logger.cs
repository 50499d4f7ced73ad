// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Abstractions.Logging: one console line per entry.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Trace(string message) => Write("TRACE", message);

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        /// <summary>
        /// Writes the message every few seconds until the token is cancelled.
        /// </summary>
        public static void Info(Func<string> message, CancellationToken token)
        {
            Task.Delay(TimeSpan.FromSeconds(5), token).ContinueWith(delay =>
            {
                if (!delay.IsCanceled)
                {
                    Info(message());
                    Info(message, token);
                }
            });
        }

        public static void Warn(string message, [CallerMemberName] string memberName = null) => Write("WARN", $"{memberName}: {message}");

        public static void Warn(string message, Exception exception) => Write("WARN", message, exception);

        public static void Warn(Exception exception, [CallerMemberName] string memberName = null) => Write("WARN", memberName, exception);

        public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

        public static void Error(Exception exception, [CallerMemberName] string memberName = null) => Write("ERROR", memberName, exception);

        private static void Write(string level, string message, Exception exception = null)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{(exception == null ? "" : " " + exception)}");
        }
    }
}

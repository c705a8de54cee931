/*
 * Every public method passes its message to the private Write, which compares the level with the
 * fixed Info threshold. When the level is high enough, Write prints the time, the level in upper
 * case, the tag and the message on one console line. Messages reach Write as functions, so the
 * Func overloads build their text only when the entry will be written. Unless a tag is given, it
 * is the calling member's name, through CallerMemberName.
 */
using System.Runtime.CompilerServices;

namespace Toolbox.Mobile.Core.Log.Loggers
{
    /// <summary>
    /// The program's logger: writes each entry at or above <see cref="LogLevel.Info"/> to the console.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// This is a const, so Debug entries are never written: IsEnabledFor(Debug) compares 0
        /// &gt;= 1, which is false.
        /// </summary>
        private const LogLevel Level = LogLevel.Info;

        public static bool IsEnabledFor(LogLevel level) => level >= Level;

        public static void Debug(string message, [CallerMemberName] string tag = null) => Write(LogLevel.Debug, () => message, tag);

        public static void Debug(Func<string> message, [CallerMemberName] string tag = null) => Write(LogLevel.Debug, message, tag);

        public static void Info(string message, [CallerMemberName] string tag = null) => Write(LogLevel.Info, () => message, tag);

        public static void Info(Func<string> message, [CallerMemberName] string tag = null) => Write(LogLevel.Info, message, tag);

        public static void Warn(string message, [CallerMemberName] string tag = null) => Write(LogLevel.Warn, () => message, tag);

        public static void Warn(Func<string> message, [CallerMemberName] string tag = null) => Write(LogLevel.Warn, message, tag);

        public static void Error(string message, [CallerMemberName] string tag = null) => Write(LogLevel.Error, () => message, tag);

        public static void Error(Func<string> message, [CallerMemberName] string tag = null) => Write(LogLevel.Error, message, tag);

        public static void Exception(Exception exception, [CallerMemberName] string tag = null) => Log(LogLevel.Error, exception, tag);

        /// <summary>
        /// A null exception still writes an entry, with an empty message after the tag.
        /// </summary>
        public static void Log(LogLevel level, Exception exception, [CallerMemberName] string tag = null) => Write(level, () => exception?.ToString(), tag);

        public static void Log(LogLevel level, string message, [CallerMemberName] string tag = null) => Write(level, () => message, tag);

        private static void Write(LogLevel level, Func<string> message, string tag)
        {
            if (IsEnabledFor(level))
            {
                // For example, Warn("Retry") called from Save writes "14:03:07.512 WARN [Save]
                // Retry".
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level.ToString().ToUpperInvariant()} [{tag}] {message?.Invoke()}");
            }
        }
    }
}

// Stand-in for the host program's log: writes each line to standard error. Not the real host.
namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message) => Write("INFO", message);

        public static void WriteInfo(string format, params object[] args) => Write("INFO", string.Format(format, args));

        public static void WriteError(string message) => Write("ERROR", message);

        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

        public static void WriteError(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private static void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {message}");
    }
}

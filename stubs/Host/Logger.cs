// Stand-in for the DordeTor Client host agent's logger: writes each line to stderr.
namespace Torritix.DordeTor.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new StderrLogger(type.Name);

        private sealed class StderrLogger(string name) : ILogger
        {
            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message) =>
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{name}] {message}");
        }
    }
}

namespace Torritix.DordeTor.Client.Common
{
    public static class Constants
    {
        public const string SystemUserName = "SYSTEM";
    }
}

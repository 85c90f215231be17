// Stand-in for the host's EPNetUtils library: logging, mode flags, load manager and event log.
using System;

namespace EPNetUtils.Helper.Log
{
    public enum LogLevel { Info, Error }

    public class CallbackLogManager
    {
        public static CallbackLogManager Instance = new();

        public void WriteLog(Type source, LogLevel level, string format, params object[] args) =>
            Console.WriteLine("{0} {1}: {2}", level, source.Name, string.Format(format, args));
    }
}

namespace EPNetUtils.Helper
{
    public static class EPSHelper
    {
        public static bool IsVerboseMode, IsZAARMode, IsZANGMode;
    }
}

namespace EPNetUtils.Core
{
    public class LoadManager
    {
        public static LoadManager Instance = new();

        public void Init()
        {
        }
    }

    public static class SmartLogReporter
    {
        public static void SendInfoEventLog(string name, string text) => Console.WriteLine("Event {0}: {1}", name, text);
    }
}

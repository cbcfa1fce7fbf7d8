// Stand-in for BepInEx.Logging.ManualLogSource: console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object writeLock = new object();
        internal static string LogFilePath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);

        /// <summary>Writes "[Level  :Source] text" to the console and appends it to LogOutput.log when the BepInEx folder exists.</summary>
        internal void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (writeLock)
            {
                Console.WriteLine(line);
                if (Directory.Exists(Paths.BepInExRootPath)) File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
    }
}

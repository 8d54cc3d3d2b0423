/*
 * Stand-in for BepInEx's log: each line carries the level and the source's name and goes to the
 * console and to BepInEx/LogOutput.log in the working folder, the file the menu's error notice
 * points at.
 */
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
    }
}

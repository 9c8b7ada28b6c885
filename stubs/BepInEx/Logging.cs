// Plain stand-in for the plug-in loader's logging part: each line goes to standard output as
// `[Level:Source] text`.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data) => Console.Out.WriteLine("[" + level + ":" + _sourceName + "] " + data);
    }
}

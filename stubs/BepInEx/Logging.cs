// Plain stand-in for the plug-in loader's logging part, written from its callers.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

using System;
using Claunia.PropertyList;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Mac.DebugLogSettings
{
    /// <summary>
    /// Reads the logging plist: LogLevel (a LogLevel name) and DebugFlags (an integer; -1 sets every flag).
    /// </summary>
    public class DebugLogSettings
    {
        public void LoadLogSettings(string plistPath)
        {
            var dict = (NSDictionary)PropertyListParser.Parse(plistPath);
            if (dict.TryGetValue("LogLevel", out NSObject level))
                LogManager.LogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), level.ToString(), true);
            if (dict.TryGetValue("DebugFlags", out NSObject flags))
                LogManager.DebugFlags = unchecked((ulong)((NSNumber)flags).ToLong());
        }
    }
}

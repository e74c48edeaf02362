using System;
using Foundation;

namespace Proxy.Mono.Utility.PrxConfig
{
    /// <summary>
    /// Reads configuration values from the application's Info.plist.
    /// </summary>
    public class ConfigHandler
    {
        /// <summary>Sets value to the key's text, or null when Info.plist has no such key.</summary>
        public void GetValue(string key, out string value)
        {
            NSObject obj = NSBundle.MainBundle.InfoDictionary[key];
            value = obj?.ToString();
        }
    }

    public static class Global
    {
        public static ConfigHandler Handler { get; } = new ConfigHandler();

        public static Version Version { get; set; }
    }
}

/*
 * Handler holds the program-wide IPlatformInfo and is set from outside. PrxPlatformInfoMac
 * supplies the macOS version from an int holding major times 100 plus minor.
 */
using System;

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
    public interface IPlatformInfo
    {
        Version PlatformVersion { get; }
    }

    public static class Global
    {
        public static IPlatformInfo Handler { get; set; }
    }

    /// <summary>
    /// The macOS version as major.minor, from Utilities.OSXMajorMinorVersion.
    /// </summary>
    public class PrxPlatformInfoMac : IPlatformInfo
    {
        public Version PlatformVersion
        {
            get
            {
                int v = Pha_Mac.Utilities.OSXMajorMinorVersion;
                // For example, 1015 gives 10.15, and 1402 gives 14.2.
                return new Version(v / 100, v % 100);
            }
        }
    }
}

// Stand-in for the macOS platform: the URL scheme registration with Launch Services and the native
// screen capture library. Both only log; the registration also writes what it registered to a file.
using System;
using System.IO;
using System.Linq;
using MacPlatform;

namespace Proxy.Mono.Mac.InstallerLogic
{
	public static class CoreFoundationMonoDevelop
	{
		// Writes "scheme<TAB>bundle path" for each CFBundleURLSchemes entry of Info.plist to
		// $HOME/Library/Preferences/LaunchServices.registrations.txt. Answers 0 on success.
		public static int RegisterApplication(string bundlePath)
		{
			try
			{
				string plist = Path.Combine(bundlePath, "Info.plist");
				var schemes = File.Exists(plist) && Claunia.PropertyList.PropertyListParser.Parse(plist) is Claunia.PropertyList.NSDictionary root
					&& root.TryGetValue("CFBundleURLTypes", out var types) && types is Claunia.PropertyList.NSArray a
					? a.OfType<Claunia.PropertyList.NSDictionary>()
						.Where(t => t.ContainsKey("CFBundleURLSchemes"))
						.SelectMany(t => ((Claunia.PropertyList.NSArray)t["CFBundleURLSchemes"]).OfType<Claunia.PropertyList.NSString>())
						.Select(s => s.Content).ToArray()
					: new string[0];
				string dir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Library", "Preferences");
				Directory.CreateDirectory(dir);
				File.WriteAllLines(Path.Combine(dir, "LaunchServices.registrations.txt"), schemes.Select(s => s + "\t" + bundlePath));
				Loop.Log($"registered URL schemes [{string.Join(", ", schemes)}] for {bundlePath}");
				return 0;
			}
			catch (Exception e)
			{
				Loop.Log($"URL scheme registration failed: {e.Message}");
				return -1;
			}
		}
	}
}

namespace Phs
{
	public static class RCMacNativeCapturing
	{
		public static void LoadNativeComponents() => Loop.Log("native capture components loaded");

		public static void UnloadNativeComponents() => Loop.Log("native capture components unloaded");

		public static void prxcap_trigger_screen_recording() => Loop.Log("screen recording permission requested");

		public static void StopDisplayCapture() => Loop.Log("display capture stopped");
	}
}

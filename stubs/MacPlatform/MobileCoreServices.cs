// Stand-in for the macOS platform: MobileCoreServices uniform type identifiers, plus the
// placeholder types that make the CoreFoundation and SystemConfiguration namespaces exist.
using System;
using System.Collections.Generic;
using Foundation;

namespace MobileCoreServices
{
	public static class UTType
	{
		// Each identifier's direct parents in the system's conformance hierarchy.
		static readonly Dictionary<string, string[]> parents = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
		{
			["public.file-url"] = new[] { "public.url" },
			["public.url"] = new[] { "public.data" },
			["public.html"] = new[] { "public.text" },
			["public.rtf"] = new[] { "public.text" },
			["public.utf8-plain-text"] = new[] { "public.plain-text" },
			["public.plain-text"] = new[] { "public.text" },
			["public.comma-separated-values-text"] = new[] { "public.delimited-values-text" },
			["public.delimited-values-text"] = new[] { "public.text" },
			["public.text"] = new[] { "public.data", "public.content" },
			["public.tiff"] = new[] { "public.image" },
			["public.image"] = new[] { "public.data", "public.content" },
			["public.data"] = new[] { "public.item" },
			["public.content"] = new string[0],
		};

		public static NSString FileURL => new NSString("public.file-url");
		public static NSString HTML => new NSString("public.html");
		public static NSString RTF => new NSString("public.rtf");
		public static NSString Text => new NSString("public.text");
		public static NSString UTF8PlainText => new NSString("public.utf8-plain-text");
		public static NSString TIFF => new NSString("public.tiff");
		public static NSString CommaSeparatedText => new NSString("public.comma-separated-values-text");
		public static NSString Content => new NSString("public.content");

		public static bool ConformsTo(string uti, string conformsToUti)
		{
			if (uti == null || conformsToUti == null)
				return false;
			if (string.Equals(uti, conformsToUti, StringComparison.OrdinalIgnoreCase))
				return true;
			if (parents.TryGetValue(uti, out var ps))
				foreach (var p in ps)
					if (ConformsTo(p, conformsToUti))
						return true;
			return false;
		}
	}
}

namespace CoreFoundation
{
	public static class CFRunLoop { }
}

namespace SystemConfiguration
{
	public static class NetworkReachability { }
}

// Stand-in for the macOS platform: AppKit workspace (URL opening, notifications) and the general
// pasteboard, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Foundation;
using MacPlatform;

namespace AppKit
{
	/// <summary>
	/// Logs URLs instead of opening them and keeps the general pasteboard in memory behind locks.
	/// An item's provided data is read lazily, and the provider is asked only once.
	/// </summary>
	public class NSWorkspace : NSObject
	{
		internal NSWorkspace() { }

		public static NSWorkspace SharedWorkspace => Loop.State.Workspace;

		public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();

		public bool OpenUrl(NSUrl url)
		{
			// Nothing is launched in this stub, unlike AppKit, which opens the URL in its default
			// app. A non-file URL always returns true, and a file URL returns whether the path
			// exists.
			if (!url.IsFileUrl)
			{
				Loop.Log($"open {url.AbsoluteString}");
				return true;
			}
			bool exists = File.Exists(url.Path) || Directory.Exists(url.Path);
			Loop.Log(exists ? $"opened the file {url.Path}" : $"cannot open {url.Path}: no such file");
			return exists;
		}
	}

	public interface INSPasteboardWriting { }

	public interface INSPasteboardItemDataProvider
	{
		void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type);
	}

	public class NSPasteboard : NSObject
	{
		internal const string StringType = "public.utf8-plain-text";
		readonly List<NSPasteboardItem> items = new List<NSPasteboardItem>();
		nint changeCount;

		internal NSPasteboard() { }

		public static NSPasteboard GeneralPasteboard => Loop.State.Pasteboard;

		public nint ChangeCount { get { lock (items) return changeCount; } }

		public NSPasteboardItem[] PasteboardItems { get { lock (items) return items.ToArray(); } }

		public nint ClearContents()
		{
			lock (items)
			{
				items.Clear();
				return ++changeCount;
			}
		}

		public bool WriteObjects(INSPasteboardWriting[] objects)
		{
			lock (items)
			{
				foreach (var item in objects.OfType<NSPasteboardItem>())
				{
					item.pasteboard = this;
					items.Add(item);
				}
			}
			return true;
		}
	}

	public class NSPasteboardItem : NSObject, INSPasteboardWriting
	{
		internal NSPasteboard pasteboard;
		readonly List<string> types = new List<string>();
		readonly Dictionary<string, object> data = new Dictionary<string, object>();
		readonly Dictionary<string, INSPasteboardItemDataProvider> providers = new Dictionary<string, INSPasteboardItemDataProvider>();

		public NSPasteboardItem() { }

		public string[] Types { get { lock (data) return types.ToArray(); } }

		void AddType(string type)
		{
			if (!types.Contains(type))
				types.Add(type);
		}

		// A type with a data provider and no data yet asks the provider once, when it is read.
		object Read(string type)
		{
			INSPasteboardItemDataProvider provider;
			lock (data)
			{
				if (data.TryGetValue(type, out var v))
					return v;
				if (!providers.Remove(type, out provider))
					return null;
			}
			provider.ProvideDataForType(pasteboard, this, type);
			lock (data)
				return data.TryGetValue(type, out var v) ? v : null;
		}

		public string GetStringForType(string type)
		{
			var v = Read(type);
			return v is byte[] b ? Encoding.UTF8.GetString(b) : (string)v;
		}

		public NSData GetDataForType(string type)
		{
			var v = Read(type);
			return v == null ? null : new NSData(v as byte[] ?? Encoding.UTF8.GetBytes((string)v));
		}

		public bool SetStringForType(string value, string type)
		{
			lock (data)
			{
				AddType(type);
				data[type] = value;
			}
			return true;
		}

		public bool SetDataProviderForTypes(INSPasteboardItemDataProvider dataProvider, string[] types)
		{
			lock (data)
			{
				foreach (var t in types)
				{
					AddType(t);
					providers[t] = dataProvider;
				}
			}
			return true;
		}
	}
}

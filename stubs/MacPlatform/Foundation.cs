// Stand-in for the macOS platform: Foundation (objects, strings, collections, URLs, timers, threads,
// user defaults, bundle, notifications, Apple events).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MacPlatform;
using ObjCRuntime;

namespace Foundation
{
	/// <summary>
	/// Imitates Foundation over managed state: observers, timers and Apple event handlers sit in
	/// locked lists and dictionaries, and main-thread work and shared singletons go through Loop.
	/// User defaults and Info.plist are read with Claunia.PropertyList. SetString writes all the
	/// defaults back as XML before the key's observers hear of the change.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		internal string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) { Selector = selector; }
		internal string Selector { get; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute(string selector) : base(selector) { }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class OutletAttribute : Attribute
	{
		public OutletAttribute() { }
	}

	public enum NSKeyValueObservingOptions : ulong { New = 1 }

	[Flags]
	public enum NSStringDrawingOptions : long { UsesLineFragmentOrigin = 1, UsesFontLeading = 2 }

	public enum NSRunLoopMode { Default, ModalPanel }

	public enum AEEventClass : uint { Internet = 0x4755524c }

	public enum AEEventID : uint { GetUrl = 0x4755524c }

	public class NSObject : IDisposable
	{
		readonly List<(NSObject observer, string key)> observers = new List<(NSObject, string)>();

		public NSObject() { Handle = NativeHandle.Next(); }

		public NativeHandle Handle { get; }

		public static NSString ChangeNewKey { get; } = new NSString("new");

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { }

		public virtual void AwakeFromNib() { }

		public void InvokeOnMainThread(Action action) => Loop.Invoke(action);

		public void BeginInvokeOnMainThread(Action action) => Loop.Post(action);

		public virtual string Description => $"<{GetType().Name}: 0x{((IntPtr)Handle).ToInt64():x}>";

		public override string ToString() => Description;

		public void AddObserver(NSObject observer, NSString keyPath, NSKeyValueObservingOptions options, IntPtr context)
		{
			// Options and context are ignored in this stub. Every change carries the new value and
			// a zero context, unlike KVO, which passes back the context that was given.
			lock (observers)
				observers.Add((observer, keyPath.ToString()));
		}

		public void RemoveObserver(NSObject observer, NSString keyPath)
		{
			lock (observers)
			{
				int i = observers.FindIndex(o => o.observer == observer && o.key == keyPath.ToString());
				if (i < 0)
					throw new InvalidOperationException($"Cannot remove an observer for the key path \"{keyPath}\" because it is not registered as an observer.");
				observers.RemoveAt(i);
			}
		}

		public virtual void ObserveValue(NSString keyPath, NSObject ofObject, NSDictionary change, IntPtr context) { }

		internal void DidChangeValue(string key, NSObject newValue)
		{
			List<NSObject> list;
			lock (observers)
				list = observers.Where(o => o.key == key).Select(o => o.observer).ToList();
			var change = newValue == null ? new NSDictionary() : NSDictionary.FromObjectsAndKeys(new[] { newValue }, new NSObject[] { ChangeNewKey });
			foreach (var o in list)
				o.ObserveValue(new NSString(key), this, change, IntPtr.Zero);
		}
	}

	public class NSString : NSObject
	{
		readonly string text;

		public NSString(string str) { text = str ?? ""; }

		public static explicit operator NSString(string str) => str == null ? null : new NSString(str);

		public static explicit operator string(NSString str) => str?.text;

		public override string Description => text;

		public override bool Equals(object obj) => obj is NSString s && s.text == text;

		public override int GetHashCode() => text.GetHashCode();
	}

	public class NSCoder : NSObject
	{
		internal NSCoder() { }
	}

	public class NSNotification : NSObject
	{
		internal NSNotification(string name, NSObject obj = null) { Name = name; Object = obj; }
		internal string Name { get; }
		internal NSObject Object { get; }
	}

	public class NSDictionary : NSObject
	{
		internal readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject>();

		internal NSDictionary() { }

		public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys)
		{
			var d = new NSDictionary();
			for (int i = 0; i < keys.Length; i++)
				d.items[keys[i]] = objects[i];
			return d;
		}

		public NSObject this[NSObject key] => items.TryGetValue(key, out var v) ? v : null;

		public NSObject this[string key] => this[new NSString(key)];

		public bool ContainsKey(NSObject key) => items.ContainsKey(key);
	}

	public class NSValue : NSObject
	{
		internal NSValue() { }
	}

	public class NSNumber : NSValue
	{
		internal readonly object value;

		internal NSNumber(object value) { this.value = value; }

		public static NSNumber FromBoolean(bool value) => new NSNumber(value);

		public override string Description => value is bool b ? (b ? "1" : "0") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
	}

	public class NSData : NSObject
	{
		readonly byte[] bytes;

		internal NSData(byte[] bytes) { this.bytes = bytes ?? new byte[0]; }

		public byte[] ToArray() => (byte[])bytes.Clone();
	}

	public class NSUrl : NSObject
	{
		readonly string text;
		readonly Uri uri;

		public NSUrl(string urlString)
		{
			text = urlString ?? throw new ArgumentNullException(nameof(urlString));
			Uri.TryCreate(text, UriKind.Absolute, out uri);
		}

		public static NSUrl FromString(string s) => s != null && Uri.TryCreate(s, UriKind.Absolute, out _) ? new NSUrl(s) : null;

		public static NSUrl CreateFileUrl(string[] pathComponents)
		{
			string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(pathComponents));
			return new NSUrl(new Uri(path).AbsoluteUri);
		}

		public string AbsoluteString => text;

		public NSUrl AbsoluteUrl => this;

		public bool IsFileUrl => uri != null && uri.IsFile;

		public string Query
		{
			get
			{
				int q = text.IndexOf('?');
				if (q < 0)
					return null;
				int h = text.IndexOf('#', q);
				return h < 0 ? text.Substring(q + 1) : text.Substring(q + 1, h - q - 1);
			}
		}

		public string Path => uri == null ? null : (uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath));

		public string LastPathComponent
		{
			get
			{
				string p = Path;
				if (string.IsNullOrEmpty(p))
					return "";
				string t = p.TrimEnd('/');
				return t.Length == 0 ? "/" : t.Substring(t.LastIndexOf('/') + 1);
			}
		}

		public override string Description => text;
	}

	public class NSTimer : NSObject
	{
		internal readonly double interval;
		internal readonly bool repeats;
		internal readonly Action<NSTimer> action;
		internal DateTime due;
		internal readonly HashSet<NSRunLoopMode> modes = new HashSet<NSRunLoopMode>();

		NSTimer(double seconds, bool repeats, Action<NSTimer> action)
		{
			interval = Math.Max(seconds, 0.0001);
			this.repeats = repeats;
			this.action = action;
			due = DateTime.UtcNow.AddSeconds(interval);
			IsValid = true;
		}

		public static NSTimer CreateScheduledTimer(double seconds, Action<NSTimer> action) => Schedule(new NSTimer(seconds, false, action));

		public static NSTimer CreateRepeatingScheduledTimer(double seconds, Action<NSTimer> action) => Schedule(new NSTimer(seconds, true, action));

		static NSTimer Schedule(NSTimer t)
		{
			NSRunLoop.Current.AddTimer(t, NSRunLoopMode.Default);
			return t;
		}

		public bool IsValid { get; private set; }

		public void Invalidate()
		{
			IsValid = false;
			Loop.RemoveTimer(this);
		}
	}

	public class NSRunLoop : NSObject
	{
		static readonly NSRunLoop main = new NSRunLoop();

		NSRunLoop() { }

		/// <summary>
		/// There is one shared loop for every thread here, unlike Foundation, which gives each
		/// thread its own run loop.
		/// </summary>
		public static NSRunLoop Current => main;

		public void AddTimer(NSTimer timer, NSRunLoopMode forMode)
		{
			if (!timer.IsValid)
				return;
			lock (timer.modes)
				timer.modes.Add(forMode);
			Loop.AddTimer(timer);
		}
	}

	public class NSThread : NSObject
	{
		readonly Thread thread;

		NSThread(Thread thread) { this.thread = thread; }

		public static NSThread Current => new NSThread(Thread.CurrentThread);

		public bool IsMainThread => thread == Loop.MainThread;
	}

	public class NSUserDefaults : NSObject
	{
		readonly string file;
		Claunia.PropertyList.NSDictionary values;

		internal NSUserDefaults(string file)
		{
			this.file = file;
			try
			{
				values = File.Exists(file) ? Claunia.PropertyList.PropertyListParser.Parse(file) as Claunia.PropertyList.NSDictionary : null;
			}
			catch (Exception e)
			{
				Loop.Log($"user defaults {file} unreadable: {e.Message}");
			}
			values = values ?? new Claunia.PropertyList.NSDictionary();
		}

		public static NSUserDefaults StandardUserDefaults => Loop.State.Defaults;

		public string StringForKey(string defaultName)
		{
			// A stored number or any other non-string value gives null here, whereas
			// NSUserDefaults turns numbers into strings.
			lock (values)
				return values.TryGetValue(defaultName, out var v) && v is Claunia.PropertyList.NSString s ? s.Content : null;
		}

		internal void SetString(string key, string value)
		{
			lock (values)
			{
				if (value == null)
					values.Remove(key);
				else
					values[key] = new Claunia.PropertyList.NSString(value);
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
				Claunia.PropertyList.PropertyListParser.SaveAsXml(values, new FileInfo(file));
			}
			DidChangeValue(key, value == null ? null : new NSString(value));
		}
	}

	public class NSProcessInfo : NSObject
	{
		NSProcessInfo() { }

		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

		public string OperatingSystemVersionString =>
			Environment.GetEnvironmentVariable("MACOS_VERSION_STRING") is string v && v.Length > 0 ? v : "Version 14.5 (Build 23F79)";

		public int ProcessIdentifier => Environment.ProcessId;
	}

	public class NSBundle : NSObject
	{
		NSDictionary info;

		NSBundle() { }

		public static NSBundle MainBundle { get; } = new NSBundle();

		/// <summary>
		/// The bundle is the application's base directory, and Info.plist sits directly in it. A
		/// real bundle is the .app folder, with Info.plist under Contents.
		/// </summary>
		public string BundlePath => AppContext.BaseDirectory.TrimEnd('/', '\\');

		internal string InfoPlistPath => System.IO.Path.Combine(BundlePath, "Info.plist");

		public NSDictionary InfoDictionary
		{
			get
			{
				if (info != null)
					return info;
				var d = new NSDictionary();
				if (File.Exists(InfoPlistPath) && Claunia.PropertyList.PropertyListParser.Parse(InfoPlistPath) is Claunia.PropertyList.NSDictionary root)
				{
					foreach (var kv in root)
					{
						// Only strings and numbers are kept. Arrays, dictionaries, dates and data
						// are dropped, which NSBundle would keep.
						if (kv.Value is Claunia.PropertyList.NSString s)
							d.items[new NSString(kv.Key)] = new NSString(s.Content);
						else if (kv.Value is Claunia.PropertyList.NSNumber n)
							d.items[new NSString(kv.Key)] = new NSNumber(n.isBoolean() ? n.ToBool() : n.isInteger() ? n.ToLong() : (object)n.ToDouble());
					}
				}
				return info = d;
			}
		}
	}

	public class NSNotificationCenter : NSObject
	{
		readonly List<(NSObject observer, string selector, string name)> observers = new List<(NSObject, string, string)>();

		internal NSNotificationCenter() { }

		public void AddObserver(NSObject observer, Selector aSelector, NSString aName, NSObject anObject)
		{
			// anObject is ignored, so an observer hears every poster of the name, unlike
			// NSNotificationCenter, which filters by the sending object.
			lock (observers)
				observers.Add((observer, aSelector.Name, aName?.ToString()));
		}

		public void RemoveObserver(NSObject observer, string aName, NSObject anObject)
		{
			lock (observers)
				observers.RemoveAll(o => o.observer == observer && (aName == null || o.name == aName));
		}

		internal int Post(string name)
		{
			List<(NSObject observer, string selector, string name)> list;
			lock (observers)
				list = observers.Where(o => o.name == null || o.name == name).ToList();
			var note = new NSNotification(name);
			foreach (var o in list)
				Objc.Send(o.observer, o.selector, note);
			return list.Count;
		}
	}

	public class NSAppleEventDescriptor : NSObject
	{
		readonly List<NSAppleEventDescriptor> items = new List<NSAppleEventDescriptor>();

		internal NSAppleEventDescriptor(string stringValue, params string[] items)
		{
			StringValue = stringValue;
			foreach (var s in items)
				this.items.Add(new NSAppleEventDescriptor(s));
		}

		public nint NumberOfItems => items.Count;

		public NSAppleEventDescriptor DescriptorAtIndex(nint index) => index >= 1 && index <= items.Count ? items[(int)index - 1] : null;

		public string StringValue { get; }
	}

	public class NSAppleEventManager : NSObject
	{
		internal readonly Dictionary<(AEEventClass, AEEventID), (NSObject handler, string selector)> handlers = new Dictionary<(AEEventClass, AEEventID), (NSObject, string)>();

		internal NSAppleEventManager() { }

		public static NSAppleEventManager SharedAppleEventManager => Loop.State.AppleEvents;

		public void SetEventHandler(NSObject handler, Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID)
		{
			lock (handlers)
				handlers[(eventClass, eventID)] = (handler, handleEventSelector.Name);
		}

		internal bool SendGetUrl(string url)
		{
			(NSObject handler, string selector) h;
			lock (handlers)
				if (!handlers.TryGetValue((AEEventClass.Internet, AEEventID.GetUrl), out h))
					return false;
			return Objc.Send(h.handler, h.selector, new NSAppleEventDescriptor(null, url), new NSAppleEventDescriptor(null));
		}
	}
}

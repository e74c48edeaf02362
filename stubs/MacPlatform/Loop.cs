// Stand-in for the macOS platform: the main run loop (posted work, timers, modal sessions), the
// main thread's SynchronizationContext and the Objective-C style dispatch by selector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace MacPlatform
{
	// Everything one run of NSApplication.Main owns; a new run starts with a new one.
	internal sealed class PlatformState
	{
		internal readonly NSApplication App = new NSApplication();
		internal readonly NSAppleEventManager AppleEvents = new NSAppleEventManager();
		internal readonly NSWorkspace Workspace = new NSWorkspace();
		internal readonly NSPasteboard Pasteboard = new NSPasteboard();
		internal readonly List<NSWindow> Windows = new List<NSWindow>();
		internal readonly List<NSWindow> Order = new List<NSWindow>();
		internal readonly List<NSTimer> Timers = new List<NSTimer>();
		internal readonly Queue<Action> Queue = new Queue<Action>();
		internal readonly List<ModalSession> Modal = new List<ModalSession>();
		internal NSWindow Key;
		internal bool Terminating;
		NSUserDefaults defaults;

		// $HOME/Library/Preferences/<CFBundleIdentifier>.plist
		internal NSUserDefaults Defaults => defaults ??= new NSUserDefaults(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "",
			"Library", "Preferences", (NSBundle.MainBundle.InfoDictionary["CFBundleIdentifier"]?.ToString() ?? "app") + ".plist"));
	}

	internal sealed class ModalSession
	{
		internal NSWindow Window;
		internal bool Stopped;
		internal nint Code;
	}

	internal sealed class LoopContext : SynchronizationContext
	{
		// What escapes posted work (an async void method's exception) is unhandled: Main ends with it.
		public override void Post(SendOrPostCallback d, object state) => Loop.Post(() => { try { d(state); } catch (Exception e) { Loop.Crash(e); } });
		public override void Send(SendOrPostCallback d, object state) => Loop.Invoke(() => d(state));
		public override SynchronizationContext CreateCopy() => this;
	}

	internal static class Loop
	{
		internal static readonly object gate = new object();
		static PlatformState state;
		static int generation;
		static bool idle;
		internal static Thread MainThread;
		internal static TextWriter Out = Console.Out;
		internal static bool ConsoleInput = true;
		internal static Action Launched;
		internal static readonly List<Exception> Errors = new List<Exception>();

		internal static PlatformState State
		{
			get { lock (gate) return state ??= new PlatformState(); }
		}

		internal static bool IsMain => Thread.CurrentThread == MainThread;

		internal static void Log(string message)
		{
			lock (gate)
				Out.WriteLine("(macOS stand-in) " + message);
		}

		static Exception crash;

		internal static void Crash(Exception e)
		{
			Report(e);
			lock (gate)
			{
				crash = e;
				state.Terminating = true;
				Monitor.PulseAll(gate);
			}
		}

		internal static void Report(Exception e)
		{
			lock (gate)
				Errors.Add(e);
			Console.Error.WriteLine("Unhandled exception on the main thread: " + e);
		}

		internal static void RunMain(string[] args)
		{
			lock (gate)
			{
				if (MainThread != null)
					throw new InvalidOperationException("NSApplication.Main is already running");
				MainThread = Thread.CurrentThread;
				crash = null;
				state = new PlatformState();
				generation++;
			}
			var previous = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(new LoopContext());
			try
			{
				var app = state.App;
				Nib.LoadMain(NSBundle.MainBundle.InfoDictionary["NSMainNibFile"]?.ToString() ?? "MainMenu", app);
				// Read before the launch calls: an alert that the launch shows waits for its answer.
				if (ConsoleInput)
					Screen.StartReader();
				app.Delegate?.WillFinishLaunching(new NSNotification("NSApplicationWillFinishLaunchingNotification", app));
				// Opened for a URL: macOS sends its GetURL event between the two launch calls.
				if (Environment.GetEnvironmentVariable("MACOS_OPEN_URL") is string url && url.Length > 0)
					state.AppleEvents.SendGetUrl(url);
				app.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification", app));
				Launched?.Invoke();
				RunUntil(() => false);
				if (crash != null)
					ExceptionDispatchInfo.Capture(crash).Throw();
			}
			finally
			{
				foreach (var w in state.Windows)
					w.Reset();
				lock (gate)
				{
					state.Terminating = true;
					MainThread = null;
					state = null;
					Monitor.PulseAll(gate);
				}
				SynchronizationContext.SetSynchronizationContext(previous);
			}
		}

		internal static void Post(Action action)
		{
			lock (gate)
			{
				if (MainThread == null || state.Terminating)
					return;
				state.Queue.Enqueue(action);
				Monitor.PulseAll(gate);
			}
		}

		// Runs on the main thread and waits; inline when called there or when no loop runs.
		internal static void Invoke(Action action)
		{
			if (IsMain || MainThread == null)
			{
				action();
				return;
			}
			Exception error = null;
			bool done = false;
			int gen = generation;
			Post(() =>
			{
				try { action(); }
				catch (Exception e) { error = e; }
				finally { lock (gate) { done = true; Monitor.PulseAll(gate); } }
			});
			lock (gate)
				while (!done && MainThread != null && gen == generation)
					Monitor.Wait(gate, 100);
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		// Runs on the main thread and waits until it is done, or until it waits in a nested loop
		// (a modal session or alert it opened); then until the loop is idle (at most settleMs).
		internal static void Send(Action action, int settleMs = 2000)
		{
			if (IsMain)
			{
				action();
				return;
			}
			Exception error = null;
			bool started = false, done = false;
			int gen;
			lock (gate)
			{
				if (MainThread == null)
					throw new InvalidOperationException("the application is not running");
				gen = generation;
			}
			Post(() =>
			{
				lock (gate)
					started = true;
				try { action(); }
				catch (Exception e) { error = e; }
				finally { lock (gate) { done = true; Monitor.PulseAll(gate); } }
			});
			var until = DateTime.UtcNow.AddMilliseconds(settleMs);
			lock (gate)
			{
				while (!done && !(started && idle) && MainThread != null && gen == generation)
					Monitor.Wait(gate, 50);
				while (!(idle && state.Queue.Count == 0) && MainThread != null && gen == generation && DateTime.UtcNow < until)
					Monitor.Wait(gate, 20);
			}
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		static NSRunLoopMode Mode => state.Modal.Count > 0 ? NSRunLoopMode.ModalPanel : NSRunLoopMode.Default;

		internal static void RunUntil(Func<bool> stop)
		{
			var st = State;
			while (!stop() && !st.Terminating)
				Step(st);
		}

		static void Step(PlatformState st)
		{
			Action work = null;
			var mode = Mode;
			lock (gate)
			{
				if (st.Queue.Count == 0)
				{
					var next = st.Timers.Where(t => t.modes.Contains(mode)).Select(t => (DateTime?)t.due).Min();
					int wait = next == null ? 1000 : (int)Math.Ceiling(Math.Min(1000, (next.Value - DateTime.UtcNow).TotalMilliseconds));
					if (wait > 0)
					{
						idle = true;
						Monitor.PulseAll(gate);
						Monitor.Wait(gate, wait);
						idle = false;
					}
				}
				if (st.Queue.Count > 0)
					work = st.Queue.Dequeue();
			}
			if (work != null)
				Run(work);
			FireTimers(st, mode);
			foreach (var w in st.Order.ToArray())
				Run(w.Update);
		}

		static void Run(Action a)
		{
			try { a(); }
			catch (Exception e) { Report(e); }
		}

		static void FireTimers(PlatformState st, NSRunLoopMode mode)
		{
			var now = DateTime.UtcNow;
			List<NSTimer> due;
			lock (gate)
				due = st.Timers.Where(t => t.IsValid && t.due <= now && t.modes.Contains(mode)).OrderBy(t => t.due).ToList();
			foreach (var t in due)
			{
				if (!t.IsValid)
					continue;
				if (t.repeats)
					t.due = t.due.AddSeconds(t.interval) > now ? t.due.AddSeconds(t.interval) : now.AddSeconds(t.interval);
				else
					t.Invalidate();
				Run(() => t.action?.Invoke(t));
			}
		}

		internal static void AddTimer(NSTimer t)
		{
			lock (gate)
			{
				var st = State;
				if (!st.Timers.Contains(t))
					st.Timers.Add(t);
				Monitor.PulseAll(gate);
			}
		}

		internal static void RemoveTimer(NSTimer t)
		{
			lock (gate)
				state?.Timers.Remove(t);
		}

		internal static nint RunModal(NSWindow window)
		{
			var st = State;
			var s = new ModalSession { Window = window, Code = -1001 };
			st.Modal.Add(s);
			Show(window, true);
			try
			{
				RunUntil(() => s.Stopped);
			}
			finally
			{
				st.Modal.Remove(s);
			}
			return s.Code;
		}

		// Stops the innermost session (or the one of window); does nothing without one.
		internal static void StopModal(NSWindow window, nint code)
		{
			var st = State;
			var s = window == null ? st.Modal.LastOrDefault() : st.Modal.LastOrDefault(m => m.Window == window);
			if (s == null || s.Stopped)
				return;
			s.Stopped = true;
			s.Code = code;
		}

		internal static void Terminate()
		{
			if (MainThread == null)
				return;
			if (!IsMain)
			{
				Post(Terminate);
				return;
			}
			var st = State;
			if (st.Terminating)
				return;
			try
			{
				st.App.Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification", st.App));
			}
			finally
			{
				lock (gate)
				{
					st.Terminating = true;
					Monitor.PulseAll(gate);
				}
			}
		}

		internal static void Show(NSWindow w, bool makeKey)
		{
			var st = State;
			if (!st.Windows.Contains(w))
			{
				st.Windows.Add(w);
				w.Number = st.Windows.Count;
			}
			bool wasVisible = w.Visible;
			w.Visible = true;
			w.closed = false;
			st.Order.Remove(w);
			st.Order.Add(w);
			if (makeKey || st.Key == null)
				st.Key = w;
			if (!wasVisible)
			{
				// As in an event cycle, the window is updated before it is drawn.
				Run(w.Update);
				Screen.Print(w);
			}
		}

		internal static void Hide(NSWindow w)
		{
			var st = State;
			if (w.Visible)
				lock (gate)
					Out.WriteLine($"[{w.Number}] {(w.IsAlert ? "alert" : "window")} closed");
			w.Visible = false;
			st.Order.Remove(w);
			if (st.Key == w)
				st.Key = st.Order.LastOrDefault();
		}
	}

	internal static class Objc
	{
		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

		static MethodInfo Find(Type t, string selector)
		{
			for (; t != null; t = t.BaseType)
				foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.GetCustomAttribute<ExportAttribute>()?.Selector == selector)
						return m;
			return null;
		}

		internal static bool Responds(object target, string selector) => target != null && Find(target.GetType(), selector) != null;

		// Calls the [Export]/[Action] method of target for selector with as many of args as it takes.
		internal static bool Send(object target, string selector, params object[] args)
		{
			var m = target == null ? null : Find(target.GetType(), selector);
			if (m == null)
				return false;
			var ps = m.GetParameters();
			var a = new object[ps.Length];
			Array.Copy(args, a, Math.Min(args.Length, a.Length));
			m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, a, null);
			return true;
		}

		// The type registered under name in the loaded assemblies, else one named so.
		internal static Type FindType(string name)
		{
			lock (types)
			{
				if (types.TryGetValue(name, out var t))
					return t;
				var all = Assemblies().SelectMany(a =>
				{
					try { return a.GetTypes(); }
					catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); }
				}).ToList();
				t = all.FirstOrDefault(x => x.GetCustomAttribute<RegisterAttribute>(false)?.Name == name)
					?? all.FirstOrDefault(x => x.Namespace == "AppKit" && x.Name == name && x.Assembly == typeof(Objc).Assembly)
					?? all.FirstOrDefault(x => x.Name == name && typeof(NSObject).IsAssignableFrom(x));
				if (t != null)
					types[name] = t;
				return t;
			}
		}

		// The loaded assemblies and, transitively, the ones they reference (not yet loaded until used).
		static IEnumerable<Assembly> Assemblies()
		{
			var seen = new HashSet<string>();
			var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic));
			if (types.Count == 0)
				// First lookup: also the libraries beside the executable that nothing has loaded yet.
				foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
				{
					try
					{
						var n = AssemblyName.GetAssemblyName(f);
						if (!n.Name.StartsWith("System") && !n.Name.StartsWith("Microsoft") && !n.Name.StartsWith("xunit") && !n.Name.StartsWith("testhost"))
							queue.Enqueue(Assembly.Load(n));
					}
					catch (Exception) { }
				}
			while (queue.Count > 0)
			{
				var a = queue.Dequeue();
				if (!seen.Add(a.FullName))
					continue;
				yield return a;
				foreach (var r in a.GetReferencedAssemblies())
				{
					if (seen.Contains(r.FullName) || r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || r.Name == "netstandard" || r.Name == "mscorlib")
						continue;
					Assembly loaded = null;
					try { loaded = Assembly.Load(r); }
					catch (Exception) { }
					if (loaded != null)
						queue.Enqueue(loaded);
				}
			}
		}

		// Through the (NativeHandle) constructor where there is one, as a nib does, else ().
		internal static object Create(Type t)
		{
			var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var c = t.GetConstructor(flags, null, new[] { typeof(NativeHandle) }, null);
			if (c != null)
				return c.Invoke(BindingFlags.DoNotWrapExceptions, null, new object[] { NativeHandle.Next() }, null);
			return Activator.CreateInstance(t, true);
		}
	}

	internal static class Responders
	{
		static readonly string[] editing = { "cut:", "copy:", "paste:", "undo:", "redo:", "selectAll:" };

		// A nil target goes along the responder chain: the key window's field editor for the editing
		// actions, then the sender's (or key) window, its delegate and controller, the application
		// and its delegate.
		internal static bool SendAction(string selector, NSObject target, NSObject sender)
		{
			if (target != null)
				return Objc.Send(target, selector, sender);
			var st = Loop.State;
			var window = (sender as NSView)?.Window ?? st.Key;
			if (editing.Contains(selector))
			{
				var field = st.Key?.FirstResponder ?? window?.FirstResponder ?? sender as NSTextField;
				if (field != null && field.PerformEdit(selector))
					return true;
			}
			foreach (var r in new NSObject[] { window, window?.Delegate, window?.WindowController, st.App, st.App.Delegate })
				if (Objc.Send(r, selector, sender))
					return true;
			return false;
		}
	}
}

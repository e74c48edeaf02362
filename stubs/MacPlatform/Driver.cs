// Stand-in for the macOS platform: the public test driver. It runs the program on the stand-in
// and does by call what a person does on the text console.
//
// API (namespace MacPlatform, static class Driver):
//   StartApp(string[] args)  Runs NSApplication.Main(args) on a new thread, which becomes the main
//                            thread; returns once DidFinishLaunching has returned (an async one at
//                            its first await). The console does not read stdin under the driver.
//                            Throws if Main fails before that.
//   StopApp()                NSApplication.Terminate (WillTerminate runs) and waits for Main to
//                            return. Main may then run again with fresh platform state (windows,
//                            timers, pasteboard, notification observers, Apple event handlers,
//                            user defaults reread from $HOME).
//   Running                  true while Main runs.
//   OnMain(Action) / T OnMain<T>(Func<T>)   Runs on the main thread and waits (inline there).
//   WaitFor(Func<bool> cond, int ms = 5000) Checks cond on the main thread until true; throws
//                            TimeoutException after ms.
//   Windows                  The windows on screen, back to front (NSWindow[]).
//   Find(id)                 The control with that xib id (or alert button title): key window first.
//   Click(id), Type(id, text), Pick(id, n), DoubleClick(id, row), Slide(id, value),
//   bool Key(id, "cmd+c"), NSWindow Drag(dx, dy), Close(n) / Close(window), bool Url(url),
//   int Notify(name), Defaults(key, value)
//                            The console commands by call. Each runs on the main thread and
//                            returns when it is done, or when it waits in a nested loop it opened
//                            (a modal window or alert), then lets posted work settle (up to 2 s).
//                            A control that is missing, hidden or disabled throws.
//   Render(window)           The text the console prints for the window.
//   Errors                   Exceptions that escaped work on the main thread (e.g. async void).
//   Output                   Where the console text goes (default Console.Out).
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using AppKit;

namespace MacPlatform
{
	public static class Driver
	{
		static Thread main;

		public static System.IO.TextWriter Output { get => Loop.Out; set => Loop.Out = value ?? System.IO.TextWriter.Null; }

		public static bool Running => Loop.MainThread != null;

		public static Exception[] Errors { get { lock (Loop.gate) return Loop.Errors.ToArray(); } }

		public static void StartApp(string[] args)
		{
			if (Running)
				throw new InvalidOperationException("the application is already running");
			var launched = new ManualResetEventSlim();
			Exception error = null;
			Loop.ConsoleInput = false;
			Loop.Launched = launched.Set;
			main = new Thread(() =>
			{
				try { NSApplication.Main(args); }
				// A failure after the launch (e.g. an async void's) is in Errors, not thrown here.
				catch (Exception e) { if (!launched.IsSet) error = e; }
				finally { launched.Set(); }
			}) { Name = "main", IsBackground = true };
			main.Start();
			launched.Wait();
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		public static void StopApp(int ms = 10000)
		{
			var t = main;
			if (t == null)
				return;
			Loop.Terminate();
			if (!t.Join(ms))
				throw new TimeoutException("NSApplication.Main did not return");
			main = null;
		}

		public static void OnMain(Action action) => Loop.Invoke(action);

		public static T OnMain<T>(Func<T> func)
		{
			T result = default;
			Loop.Invoke(() => result = func());
			return result;
		}

		public static void WaitFor(Func<bool> cond, int ms = 5000)
		{
			var until = DateTime.UtcNow.AddMilliseconds(ms);
			while (!OnMain(cond))
			{
				if (DateTime.UtcNow > until)
					throw new TimeoutException("condition not met within " + ms + " ms");
				Thread.Sleep(20);
			}
		}

		public static NSWindow[] Windows => OnMain(() => Loop.State.Order.ToArray());

		public static NSView Find(string id) => OnMain(() => Commands.Find(id));

		public static void Click(string id) => Loop.Send(() => Commands.Click(id));

		public static void Type(string id, string text) => Loop.Send(() => Commands.Type(id, text));

		public static void Pick(string id, int n) => Loop.Send(() => Commands.Pick(id, n));

		public static void DoubleClick(string id, int row) => Loop.Send(() => Commands.DoubleClick(id, row));

		public static void Slide(string id, double value) => Loop.Send(() => Commands.Slide(id, value));

		public static bool Key(string id, string keys)
		{
			bool r = false;
			Loop.Send(() => r = Commands.Key(id, keys));
			return r;
		}

		public static NSWindow Drag(double dx, double dy)
		{
			NSWindow w = null;
			Loop.Send(() => w = Commands.Drag(dx, dy));
			return w;
		}

		public static void Close(int number) => Loop.Send(() => Commands.Close(Commands.Window(number)));

		public static void Close(NSWindow window) => Loop.Send(() => Commands.Close(window));

		public static bool Url(string url)
		{
			bool r = false;
			Loop.Send(() => r = Commands.Url(url));
			return r;
		}

		public static int Notify(string name)
		{
			int r = 0;
			Loop.Send(() => r = Commands.Notify(name));
			return r;
		}

		public static void Defaults(string key, string value) => Loop.Send(() => Commands.Defaults(key, value));

		public static string Render(NSWindow window) => OnMain(() => Screen.Render(window));
	}
}

// Stand-in for the macOS platform: AppKit application, responders, windows, window controllers,
// alerts, screens and events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CoreGraphics;
using Foundation;
using MacPlatform;
using ObjCRuntime;

namespace AppKit
{
	/// <summary>
	/// Keeps windows, sheets, alerts and window controllers in memory, and hands showing, hiding,
	/// modal runs and termination to Loop. A window holds at most one attached sheet and queues the
	/// rest; the next one starts only after EndSheet has run the finished sheet's handler. An
	/// alert's buttons return 1000 plus their index, either through its sheet or through the modal
	/// run it is in.
	/// </summary>
	public enum NSAlertStyle : ulong { Warning = 0, Informational = 1, Critical = 2 }

	[Flags]
	public enum NSWindowCollectionBehavior : ulong { CanJoinAllSpaces = 1 }

	public enum NSWindowLevel : long { ModalPanel = 8 }

	public enum NSEventType : ulong { LeftMouseDown = 1, LeftMouseDragged = 6, KeyDown = 10 }

	[Flags]
	public enum NSEventModifierMask : ulong
	{
		AlphaShiftKeyMask = 1 << 16,
		ShiftKeyMask = 1 << 17,
		CommandKeyMask = 1 << 20,
	}

	public class NSResponder : NSObject
	{
		internal NSResponder() { }

		public virtual void MouseDown(NSEvent theEvent) { }

		public virtual void MouseDragged(NSEvent theEvent) { }

		public virtual bool PerformKeyEquivalent(NSEvent theEvent) => false;
	}

	public class NSEvent : NSObject
	{
		internal NSEvent(NSEventType type, string characters, NSEventModifierMask modifiers, CGPoint location)
		{
			Type = type;
			CharactersIgnoringModifiers = characters;
			ModifierFlags = modifiers;
			LocationInWindow = location;
		}

		public NSEventType Type { get; }
		public string CharactersIgnoringModifiers { get; }
		public NSEventModifierMask ModifierFlags { get; }
		public CGPoint LocationInWindow { get; }
	}

	public class NSApplicationDelegate : NSObject
	{
		public NSApplicationDelegate() { }
		public virtual void WillFinishLaunching(NSNotification notification) { }
		public virtual void DidFinishLaunching(NSNotification notification) { }
		public virtual void WillTerminate(NSNotification notification) { }
		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
	}

	public class NSApplication : NSResponder
	{
		internal NSApplication() { }

		public NSApplicationDelegate Delegate { get; internal set; }

		public static NSApplication SharedApplication => Loop.State.App;

		public static void Init() { }

		public static void Main(string[] args) => Loop.RunMain(args);

		public bool SendAction(Selector action, NSObject target, NSObject sender) => Responders.SendAction(action.Name, target, sender);

		public void StopModal() => Loop.StopModal(null, -1000);

		public nint RunModalForWindow(NSWindow window) => Loop.RunModal(window);

		/// <summary>
		/// The body is empty in this stub, unlike AppKit, which brings the application to the
		/// front.
		/// </summary>
		public void ActivateIgnoringOtherApps(bool flag) { }

		public void Terminate(NSObject sender) => Loop.Terminate();
	}

	public class NSScreen : NSObject
	{
		NSScreen() { }

		public static NSScreen MainScreen { get; } = new NSScreen();

		/// <summary>
		/// Both frames are fixed in this stub, unlike AppKit, which reports the real display's size
		/// and the area left by the menu bar and Dock.
		/// </summary>
		public CGRect Frame => new CGRect(0, 0, 1920, 1080);

		public CGRect VisibleFrame => new CGRect(0, 0, 1920, 1055);
	}

	public class NSWindow : NSResponder
	{
		[ThreadStatic] internal static CGRect? pendingFrame;
		CGRect frame;
		internal readonly List<NSView> views = new List<NSView>();
		internal readonly List<(NSWindow sheet, Action<nint> handler)> pendingSheets = new List<(NSWindow, Action<nint>)>();
		internal NSObject Delegate;
		internal NSTextField FirstResponder;
		internal NSWindow AttachedSheet;
		internal Action<nint> sheetHandler;
		internal bool Visible, closed;
		internal int Number;
		internal bool IsAlert;

		protected NSWindow(NativeHandle handle) { Init(); }

		public NSWindow(NSCoder coder) { Init(); }

		internal NSWindow() { Init(); }

		void Init()
		{
			frame = pendingFrame ?? new CGRect(0, 0, 480, 270);
			pendingFrame = null;
		}

		// Off screen and detached, as at the end of a run of Main.
		internal void Reset()
		{
			Visible = false;
			Number = 0;
			AttachedSheet = null;
			SheetParent = null;
			sheetHandler = null;
			pendingSheets.Clear();
			FirstResponder = null;
		}

		internal void AddView(NSView view)
		{
			view.Window = this;
			views.Add(view);
		}

		public CGRect Frame => frame;

		public NSScreen Screen => NSScreen.MainScreen;

		/// <summary>
		/// The window's top-left is placed at the point, lowered no further than the visible frame
		/// allows. That same top-left is returned unshifted, unlike AppKit, which returns a point
		/// offset for cascading the next window.
		/// </summary>
		public CGPoint CascadeTopLeftFromPoint(CGPoint topLeftPoint)
		{
			NFloat y = topLeftPoint.Y - frame.Height;
			if (y < NSScreen.MainScreen.VisibleFrame.Y)
				y = NSScreen.MainScreen.VisibleFrame.Y;
			frame = new CGRect(topLeftPoint.X, y, frame.Width, frame.Height);
			return new CGPoint(frame.X, frame.Y + frame.Height);
		}

		public void SetFrameOrigin(CGPoint point) => frame = new CGRect(point.X, point.Y, frame.Width, frame.Height);

		public virtual void Update() { }

		public NSWindowController WindowController { get; internal set; }

		public NSWindowCollectionBehavior CollectionBehavior { internal get; set; }

		public string Title { internal get; set; } = "";

		public NSColor BackgroundColor { internal get; set; }

		public NSWindowLevel Level { internal get; set; }

		public virtual void MakeKeyAndOrderFront(NSObject sender) => Loop.Show(this, true);

		public virtual void OrderFrontRegardless() => Loop.Show(this, false);

		public virtual void Close()
		{
			if (closed)
				return;
			closed = true;
			WillClose?.Invoke(this, EventArgs.Empty);
			Objc.Send(Delegate, "windowWillClose:", new NSNotification("NSWindowWillCloseNotification", this));
			Loop.Hide(this);
			SheetParent?.EndSheet(this);
			var app = NSApplication.SharedApplication;
			if (Loop.State.Order.Count == 0 && app.Delegate != null && app.Delegate.ApplicationShouldTerminateAfterLastWindowClosed(app))
				app.Terminate(this);
		}

		public NSWindow SheetParent { get; private set; }

		public void BeginSheet(NSWindow sheetWindow, Action<nint> completionHandler)
		{
			if (AttachedSheet != null)
			{
				pendingSheets.Add((sheetWindow, completionHandler));
				return;
			}
			sheetWindow.SheetParent = this;
			sheetWindow.sheetHandler = completionHandler;
			AttachedSheet = sheetWindow;
			Loop.Show(sheetWindow, true);
		}

		public void EndSheet(NSWindow sheetWindow) => EndSheet(sheetWindow, -1000);

		internal void EndSheet(NSWindow sheetWindow, nint returnCode)
		{
			if (sheetWindow == null || sheetWindow.SheetParent != this)
				return;
			var handler = sheetWindow.sheetHandler;
			sheetWindow.SheetParent = null;
			sheetWindow.sheetHandler = null;
			AttachedSheet = null;
			Loop.Hide(sheetWindow);
			handler?.Invoke(returnCode);
			if (AttachedSheet == null && pendingSheets.Count > 0)
			{
				var next = pendingSheets[0];
				pendingSheets.RemoveAt(0);
				BeginSheet(next.sheet, next.handler);
			}
		}

		public event EventHandler WillClose;
	}

	public class NSPanel : NSWindow
	{
		internal NSPanel() { }
	}

	public class NSWindowController : NSResponder
	{
		readonly string nibName;
		NSWindow window;
		bool loading;

		public NSWindowController(NativeHandle handle) { }

		public NSWindowController(NSCoder coder) { }

		public NSWindowController(string windowNibName) { nibName = windowNibName; }

		public NSWindow Window
		{
			get
			{
				if (window == null && nibName != null && !loading)
				{
					loading = true;
					try
					{
						Nib.LoadWindow(this, nibName);
					}
					finally
					{
						loading = false;
					}
				}
				return window;
			}
		}

		internal void SetWindow(NSWindow w) => window = w;

		public virtual void Close() => window?.Close();
	}

	public class NSAlert : NSObject
	{
		readonly NSPanel panel = new NSPanel { IsAlert = true, Title = "Alert" };
		readonly NSTextField message = new NSTextField { Id = "message" };
		readonly NSTextField informative = new NSTextField { Id = "informative" };
		readonly List<NSButton> buttons = new List<NSButton>();

		public NSAlert()
		{
			panel.AddView(message);
			panel.AddView(informative);
		}

		public string MessageText { set { message.SetText(value); panel.Title = value ?? ""; } }

		public string InformativeText { set => informative.SetText(value); }

		public NSAlertStyle AlertStyle { internal get; set; }

		public NSButton AddButton(string title)
		{
			var b = new NSButton { Id = title, Title = title, KeyEquivalent = buttons.Count == 0 ? "\r" : "" };
			nint code = 1000 + buttons.Count;
			b.Clicked = () => Finish(code);
			buttons.Add(b);
			panel.AddView(b);
			return b;
		}

		public NSButton[] Buttons => buttons.ToArray();

		public NSPanel Window => panel;

		void Finish(nint code)
		{
			if (panel.SheetParent != null)
				panel.SheetParent.EndSheet(panel, code);
			else
				Loop.StopModal(panel, code);
		}

		public nint RunModal()
		{
			if (buttons.Count == 0)
				AddButton("OK");
			nint r = Loop.RunModal(panel);
			Loop.Hide(panel);
			return r;
		}

		public Task<nint> BeginSheetAsync(NSWindow sheetWindow)
		{
			if (buttons.Count == 0)
				AddButton("OK");
			var tcs = new TaskCompletionSource<nint>(TaskCreationOptions.RunContinuationsAsynchronously);
			sheetWindow.BeginSheet(panel, code => tcs.TrySetResult(code));
			return tcs.Task;
		}
	}
}

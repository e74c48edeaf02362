// Stand-in for the macOS platform: the text console that takes the place of the screen, mouse and
// keyboard. It prints windows as they are shown and runs one command a line (see Help).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using AppKit;
using CoreGraphics;
using Foundation;

namespace MacPlatform
{
	internal static class Screen
	{
		internal const string Help = "commands: windows | show [N] (N becomes key) | click ID | type ID TEXT | pick ID N | double ID ROW | slide ID VALUE | key ID cmd+[shift+]X | drag DX DY | close [N] | url URL | notify NAME | defaults KEY VALUE | quit";
		static Thread reader;

		internal static void Print(NSWindow w)
		{
			lock (Loop.gate)
				Loop.Out.Write(Render(w));
		}

		static string Q(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";

		internal static string Render(NSWindow w)
		{
			var st = Loop.State;
			var sb = new StringBuilder();
			sb.Append($"[{w.Number}] {Q(w.Title)} ({w.GetType().Name})");
			if (st.Key == w) sb.Append(" key");
			if (w.SheetParent != null) sb.Append($" sheet-of [{w.SheetParent.Number}]");
			if (st.Modal.Any(m => m.Window == w)) sb.Append(" modal");
			if (!w.Visible) sb.Append(" hidden");
			sb.Append($" at {(double)w.Frame.X},{(double)w.Frame.Y}");
			if (w.BackgroundColor?.PatternImage is NSImage bg) sb.Append(" background=" + bg.Name);
			sb.AppendLine();
			foreach (var v in w.views)
			{
				sb.Append("  ").Append(v.Id).Append(' ');
				switch (v)
				{
					case NSButton b:
						sb.Append(b.Kind == ButtonKind.Push ? "button" : b.Kind == ButtonKind.Check ? "check" : "radio").Append(' ').Append(Q(b.Title));
						if (b.Kind != ButtonKind.Push) sb.Append(b.State == NSCellStateValue.On ? " on" : " off");
						if (b.Image != null) sb.Append(" image=" + b.Image.Name);
						break;
					case NSComboBox cb:
						sb.Append("combo ").Append(Q(cb.StringValue)).Append(" items: ")
							.Append(string.Join(" | ", cb.items.Select((x, i) => $"{i}:{x}" + (i == cb.SelectedIndex ? "*" : ""))));
						break;
					case NSTextField tf:
						sb.Append(tf.GetType() == typeof(NSTextField) ? "text " : tf.GetType().Name + " ").Append(Q(tf.StringValue));
						break;
					case NSSlider sl:
						sb.Append($"slider {sl.Value.ToString(CultureInfo.InvariantCulture)} ({sl.Min}..{sl.Max})");
						break;
					case NSSegmentedControl seg:
						sb.Append("segments ").Append(string.Join(" ", seg.labels.Select((l, i) =>
							$"{i}:{l}" + (seg.Cell.disabled.Contains(i) ? "(disabled)" : "") + (i == seg.SelectedSegment ? "*" : ""))));
						break;
					case NSProgressIndicator pi:
						sb.Append(pi.Indeterminate ? "progress indeterminate" : $"progress {pi.DoubleValue} ({pi.MinValue}..{pi.MaxValue})");
						break;
					case NSTableView tv:
						sb.Append("table ").Append(string.Join(" | ", tv.columns.Select(c => c.Identifier))).Append($" selected={tv.SelectedRow}");
						for (int r = 0; r < tv.rows.Count; r++)
							sb.AppendLine().Append($"    {r}: ").Append(string.Join(" | ", tv.rows[r].Select(x => x?.ToString() ?? "")));
						break;
				}
				if (v is NSControl ctl && !ctl.Enabled) sb.Append(" disabled");
				if (v.Hidden) sb.Append(" hidden");
				sb.AppendLine();
			}
			return sb.ToString();
		}

		internal static void StartReader()
		{
			if (reader != null)
				return;
			reader = new Thread(() =>
			{
				string line;
				while ((line = Console.In.ReadLine()) != null)
				{
					if (line.Trim().Length == 0)
						continue;
					try
					{
						Loop.Send(() => Execute(line));
					}
					catch (Exception e)
					{
						lock (Loop.gate)
							Loop.Out.WriteLine("error: " + e.Message);
					}
				}
				try { Loop.Send(() => Loop.Terminate()); } catch (InvalidOperationException) { }
				reader = null;
			}) { IsBackground = true, Name = "console" };
			reader.Start();
		}

		static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

		// Runs one console line on the main thread.
		internal static void Execute(string line)
		{
			var parts = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
			string a1 = parts.Length > 1 ? parts[1] : null;
			string rest = parts.Length > 1 ? line.Trim().Substring(parts[0].Length).Trim() : "";
			string a2 = parts.Length > 2 ? parts[2] : "";
			var st = Loop.State;
			void Say(string s) { lock (Loop.gate) Loop.Out.WriteLine(s); }
			switch (parts[0])
			{
				case "windows":
					foreach (var w in st.Order.AsEnumerable().Reverse())
						Say($"[{w.Number}] {Q(w.Title)} ({w.GetType().Name})" + (st.Key == w ? " key" : ""));
					break;
				case "show":
					if (a1 != null)
					{
						var w = Commands.Window(Int(a1));
						Loop.Show(w, true);
						Print(w);
					}
					else
						foreach (var w in st.Order)
							Print(w);
					break;
				case "click": Commands.Click(rest); break;
				case "type": Commands.Type(a1, a2); break;
				case "pick": Commands.Pick(a1, Int(a2)); break;
				case "double": Commands.DoubleClick(a1, Int(a2)); break;
				case "slide": Commands.Slide(a1, double.Parse(a2, CultureInfo.InvariantCulture)); break;
				case "key": if (!Commands.Key(a1, a2)) Say("key not handled"); break;
				case "drag":
					var d = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					var moved = Commands.Drag(double.Parse(d[0], CultureInfo.InvariantCulture), double.Parse(d[1], CultureInfo.InvariantCulture));
					Say($"[{moved.Number}] at {(double)moved.Frame.X},{(double)moved.Frame.Y}");
					break;
				case "close": Commands.Close(a1 == null ? st.Key : Commands.Window(Int(a1))); break;
				case "url": if (!Commands.Url(rest)) Say("no GetURL handler"); break;
				case "notify": Say($"{Commands.Notify(a1)} observer(s) notified"); break;
				case "defaults": Commands.Defaults(a1, a2); break;
				case "quit": Loop.Terminate(); break;
				default: Say(Help); break;
			}
		}
	}

	// The console's operations; the console and Driver call them on the main thread.
	internal static class Commands
	{
		internal static NSWindow Window(int number) =>
			Loop.State.Windows.FirstOrDefault(w => w.Number == number && w.Visible) ?? throw new ArgumentException($"no window {number} on screen");

		// ID in the key window first, then in the other windows on screen, front to back.
		internal static NSView Find(string id)
		{
			var st = Loop.State;
			var order = new[] { st.Key }.Concat(st.Order.AsEnumerable().Reverse()).Where(w => w != null && w.Visible);
			return order.SelectMany(w => w.views).FirstOrDefault(v => v.Id == id)
				?? order.SelectMany(w => w.views).FirstOrDefault(v => v is NSButton b && b.Title == id);
		}

		static T Get<T>(string id) where T : NSView
		{
			var v = Find(id) ?? throw new ArgumentException($"no control {id} on screen");
			if (v is not T t)
				throw new ArgumentException($"{id} is not a {typeof(T).Name}");
			if (t.Hidden || (t is NSControl c && !c.Enabled))
				throw new InvalidOperationException($"{id} is {(t.Hidden ? "hidden" : "disabled")}");
			var w = t.Window;
			var modal = Loop.State.Modal.LastOrDefault()?.Window;
			if (w.AttachedSheet != null || (modal != null && w.Number < modal.Number))
				throw new InvalidOperationException($"window [{w.Number}] is blocked by a sheet or modal window");
			Loop.Show(w, true);
			return t;
		}

		internal static void Click(string id)
		{
			var b = Get<NSButton>(id);
			if (b.Kind == ButtonKind.Check)
				b.State = b.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			else if (b.Kind == ButtonKind.Radio)
			{
				// AppKit groups radio buttons that share a superview and an action. This stub
				// instead turns off every radio button in the whole window whose action has the
				// same name.
				foreach (var o in b.Window.views.OfType<NSButton>().Where(o => o.Kind == ButtonKind.Radio && o.Action?.Name == b.Action?.Name))
					o.State = NSCellStateValue.Off;
				b.State = NSCellStateValue.On;
			}
			b.SendClick();
		}

		internal static void Type(string id, string text)
		{
			var f = Get<NSTextField>(id);
			f.Window.FirstResponder = null;
			f.UserEdit(text ?? "");
			f.EndEditing();
			if (f.Action != null)
				Responders.SendAction(f.Action.Name, f.Target, f);
		}

		internal static void Pick(string id, int n)
		{
			switch (Get<NSView>(id))
			{
				case NSComboBox cb:
					if (n < 0 || n >= cb.items.Count)
						throw new ArgumentException($"{id} has no item {n}");
					cb.SelectItem(n);
					break;
				case NSTableView tv:
					if (n < -1 || n >= tv.rows.Count)
						throw new ArgumentException($"{id} has no row {n}");
					tv.SelectRow(n, false);
					break;
				case NSSegmentedControl seg:
					if (n < 0 || n >= seg.labels.Count || seg.Cell.disabled.Contains(n))
						throw new ArgumentException($"{id} has no enabled segment {n}");
					seg.SelectedSegment = n;
					seg.SendClick();
					break;
				default:
					throw new ArgumentException($"{id} is not a combo box, table or segmented control");
			}
		}

		internal static void DoubleClick(string id, int row)
		{
			var tv = Get<NSTableView>(id);
			if (row < 0 || row >= tv.rows.Count)
				throw new ArgumentException($"{id} has no row {row}");
			tv.SelectRow(row, false);
			tv.RaiseDoubleClick();
		}

		internal static void Slide(string id, double value)
		{
			var s = Get<NSSlider>(id);
			s.SetText(value.ToString(CultureInfo.InvariantCulture));
			s.SendClick();
		}

		// keys: "cmd+c", "cmd+shift+z" (also "caps"); goes to the control, then the rest of its window.
		internal static bool Key(string id, string keys)
		{
			var v = Get<NSView>(id);
			var parts = keys.ToLowerInvariant().Split('+');
			NSEventModifierMask mods = 0;
			ulong device = 0;
			foreach (var p in parts.Take(parts.Length - 1))
			{
				switch (p)
				{
					case "cmd": mods |= NSEventModifierMask.CommandKeyMask; device |= 0x8; break;
					case "shift": mods |= NSEventModifierMask.ShiftKeyMask; device |= 0x2; break;
					case "caps": mods |= NSEventModifierMask.AlphaShiftKeyMask; break;
					default: throw new ArgumentException($"unknown modifier {p}");
				}
			}
			string ch = parts.Last();
			if (mods.HasFlag(NSEventModifierMask.ShiftKeyMask))
				ch = ch.ToUpperInvariant();
			var w = v.Window;
			if (v is NSTextField f && w.FirstResponder != f)
			{
				w.FirstResponder = f;
				f.allSelected = true;
			}
			var e = new NSEvent(NSEventType.KeyDown, ch, mods | (NSEventModifierMask)(device | 0x100), new CGPoint(0, 0));
			// The key event goes to the control first, then to the window's other views, then to
			// the window, and stops at the first that handles it. AppKit instead offers key
			// equivalents from the window down its view hierarchy.
			return new NSResponder[] { v }.Concat(w.views.Where(x => x != v)).Append(w).Any(r => r.PerformKeyEquivalent(e));
		}

		// A mouse down at (10,10) in the key window and a drag to (10+dx,10+dy).
		internal static NSWindow Drag(double dx, double dy)
		{
			var w = Loop.State.Key ?? throw new InvalidOperationException("no key window");
			// Mouse events go straight to the window's handlers here. In AppKit they arrive
			// through the application's event queue and sendEvent.
			w.MouseDown(new NSEvent(NSEventType.LeftMouseDown, "", 0, new CGPoint(10, 10)));
			w.MouseDragged(new NSEvent(NSEventType.LeftMouseDragged, "", 0, new CGPoint((System.Runtime.InteropServices.NFloat)(10 + dx), (System.Runtime.InteropServices.NFloat)(10 + dy))));
			return w;
		}

		internal static void Close(NSWindow w)
		{
			if (w == null)
				throw new InvalidOperationException("no window to close");
			if (w.IsAlert || w.SheetParent != null)
				throw new InvalidOperationException($"{(w.IsAlert ? "an alert" : "a sheet")} closes by its buttons");
			w.Close();
		}

		internal static bool Url(string url) => Loop.State.AppleEvents.SendGetUrl(url);

		internal static int Notify(string name) => Loop.State.Workspace.NotificationCenter.Post(name);

		internal static void Defaults(string key, string value) => NSUserDefaults.StandardUserDefaults.SetString(key, value);
	}
}

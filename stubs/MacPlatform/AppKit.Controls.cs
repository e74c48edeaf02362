// Stand-in for the macOS platform: AppKit views, controls, cells, tables, images and string drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using MacPlatform;
using ObjCRuntime;

namespace AppKit
{
	/// <summary>
	/// Controls keep their value as text, and subclasses reinterpret it: a slider parses and clamps
	/// it, and a combo box clears its selection whenever text is set. SendClick raises the
	/// control's event, then the cell's event, the Clicked hook and the action, in that order. A
	/// text field runs the standard editing actions against the general pasteboard, with its own
	/// undo and redo stacks.
	/// </summary>
	public enum NSCellStateValue : long { Off = 0, On = 1 }

	public class NSView : NSResponder
	{
		internal string Id;
		internal NSWindow Window;
		/// <summary>
		/// A new view starts at 100 by 22 points in this stub, where a plain AppKit init gives a
		/// zero frame.
		/// </summary>
		CGRect frame = new CGRect(0, 0, 100, 22);

		internal NSView() { }

		internal NSView(NativeHandle handle) { }

		public CGRect Frame { get => frame; internal set => frame = value; }

		public void SetFrameOrigin(CGPoint newOrigin) => frame = new CGRect(newOrigin.X, newOrigin.Y, frame.Width, frame.Height);

		public bool Hidden { internal get; set; }
	}

	public class NSControl : NSView
	{
		internal NSCell cell;
		internal NSObject Target;
		internal Action Clicked;
		bool enabled = true;
		string text = "";

		internal NSControl() { }

		internal NSControl(NativeHandle handle) : base(handle) { }

		public bool Enabled
		{
			internal get => enabled;
			set
			{
				enabled = value;
				if (cell != null)
					cell.enabled = value;
			}
		}

		internal virtual string GetText() => text;

		internal virtual void SetText(string value) => text = value ?? "";

		public string StringValue { get => GetText(); set => SetText(value); }

		public int IntValue
		{
			get
			{
				string s = GetText().Trim();
				int n = 0;
				while (n < s.Length && (char.IsDigit(s[n]) || (n == 0 && (s[0] == '-' || s[0] == '+'))))
					n++;
				if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
					return (int)d;
				return int.TryParse(s.Substring(0, n), out int i) ? i : 0;
			}
			set => SetText(value.ToString(CultureInfo.InvariantCulture));
		}

		public Selector Action { internal get; set; }

		public event EventHandler Activated;

		// What a user's click or pick sends: Activated, the cell's Activated and the action.
		internal void SendClick()
		{
			Activated?.Invoke(this, EventArgs.Empty);
			(cell as NSActionCell)?.RaiseActivated();
			Clicked?.Invoke();
			if (Action != null)
				Responders.SendAction(Action.Name, Target, this);
		}
	}

	internal enum ButtonKind { Push, Check, Radio }

	public class NSButton : NSControl
	{
		internal ButtonKind Kind;

		internal NSButton() { Init(); }

		internal NSButton(NativeHandle handle) : base(handle) { Init(); }

		void Init()
		{
			cell = new NSButtonCell { control = this };
		}

		public string Title { internal get; set; } = "";

		public NSImage Image { internal get; set; }

		public NSCellStateValue State { get => Cell.State; set => Cell.State = value; }

		public NSButtonCell Cell => (NSButtonCell)cell;

		public string KeyEquivalent { internal get; set; } = "";
	}

	public class NSTextField : NSControl
	{
		readonly Stack<string> undo = new Stack<string>(), redo = new Stack<string>();
		internal bool allSelected;

		internal NSTextField() { }

		protected NSTextField(NativeHandle handle) : base(handle) { }

		public NSObject WeakDelegate { internal get; set; }

		public event EventHandler EditingEnded;

		internal void UserEdit(string value)
		{
			undo.Push(GetText());
			redo.Clear();
			SetText(value);
		}

		internal void EndEditing() => EditingEnded?.Invoke(this, EventArgs.Empty);

		// The field editor's part of the responder chain: the standard editing actions.
		internal bool PerformEdit(string selector)
		{
			if (!Enabled)
				return false;
			var pb = NSPasteboard.GeneralPasteboard;
			switch (selector)
			{
				case "selectAll:":
					allSelected = true;
					return true;
				case "copy:":
				case "cut:":
					if (allSelected && GetText().Length > 0)
					{
						pb.ClearContents();
						var item = new NSPasteboardItem();
						item.SetStringForType(GetText(), NSPasteboard.StringType);
						pb.WriteObjects(new INSPasteboardWriting[] { item });
						if (selector == "cut:")
						{
							UserEdit("");
							allSelected = false;
						}
					}
					return true;
				case "paste:":
					string s = pb.PasteboardItems.Select(i => i.GetStringForType(NSPasteboard.StringType)).FirstOrDefault(t => t != null);
					if (s != null)
					{
						UserEdit(allSelected ? s : GetText() + s);
						allSelected = false;
					}
					return true;
				case "undo:":
				case "redo:":
					var from = selector == "undo:" ? undo : redo;
					var to = selector == "undo:" ? redo : undo;
					if (from.Count > 0)
					{
						to.Push(GetText());
						SetText(from.Pop());
						allSelected = false;
					}
					return true;
			}
			return false;
		}
	}

	public class NSComboBox : NSTextField
	{
		internal readonly List<NSObject> items = new List<NSObject>();
		nint selected = -1;

		internal NSComboBox() { }

		public void Add(NSObject value) => items.Add(value);

		public void Select(NSObject value) => SelectItem(items.IndexOf(value));

		public void SelectItem(nint index)
		{
			selected = index >= 0 && index < items.Count ? index : -1;
			if (selected >= 0)
				base.SetText(items[(int)selected].ToString());
			Objc.Send(WeakDelegate, "comboBoxSelectionDidChange:", new NSNotification("NSComboBoxSelectionDidChangeNotification", this));
		}

		internal override void SetText(string value)
		{
			base.SetText(value);
			selected = -1;
		}

		public nint SelectedIndex => selected;

		public NSObject SelectedValue => selected >= 0 ? items[(int)selected] : null;
	}

	public class NSSlider : NSControl
	{
		internal double Min, Max = 100, Value;

		internal NSSlider() { }

		internal override string GetText() => Value.ToString(CultureInfo.InvariantCulture);

		internal override void SetText(string value)
		{
			double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
			Value = Math.Max(Min, Math.Min(Max, d));
		}
	}

	public class NSSegmentedControl : NSControl
	{
		internal readonly List<string> labels = new List<string>();

		internal NSSegmentedControl() { cell = new NSSegmentedCell { control = this }; }

		public nint SelectedSegment { get; internal set; } = -1;

		public NSSegmentedCell Cell => (NSSegmentedCell)cell;
	}

	public class NSProgressIndicator : NSView
	{
		internal NSProgressIndicator() { }
		public double MinValue { internal get; set; }
		public double MaxValue { internal get; set; } = 100;
		public double DoubleValue { internal get; set; }
		public bool Indeterminate { internal get; set; }
	}

	public interface INSTableViewDataSource { }

	public interface INSTableViewDelegate { }

	public class NSTableViewDataSource : NSObject, INSTableViewDataSource
	{
		public NSTableViewDataSource() { }
		public virtual nint GetRowCount(NSTableView tableView) => 0;
		public virtual NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
	}

	public class NSTableViewDelegate : NSObject, INSTableViewDelegate
	{
		public NSTableViewDelegate() { }
		public virtual void SelectionDidChange(NSNotification notification) { }
	}

	public class NSTableColumn : NSObject
	{
		internal NSTableColumn(string identifier, string title, NFloat width)
		{
			Identifier = identifier;
			Title = title;
			Width = width;
		}

		internal string Title { get; }
		public string Identifier { get; }
		public NSCell DataCell { get; } = new NSCell();
		public NFloat Width { get; set; }
	}

	public class NSTableView : NSControl
	{
		internal readonly List<NSTableColumn> columns = new List<NSTableColumn>();
		internal readonly List<NSObject[]> rows = new List<NSObject[]>();
		nint selected = -1;

		internal NSTableView() { }

		INSTableViewDataSource dataSource;

		// Like AppKit, a table shows its data source's rows as soon as it has one.
		public INSTableViewDataSource DataSource { internal get => dataSource; set { dataSource = value; ReloadData(); } }

		public INSTableViewDelegate Delegate { internal get; set; }

		public event EventHandler DoubleClick;

		internal void RaiseDoubleClick() => DoubleClick?.Invoke(this, EventArgs.Empty);

		public void ReloadData()
		{
			rows.Clear();
			if (DataSource is NSTableViewDataSource ds)
			{
				nint n = ds.GetRowCount(this);
				for (nint r = 0; r < n; r++)
					rows.Add(columns.Select(c => ds.GetObjectValue(this, c, r)).ToArray());
			}
			if (selected >= rows.Count)
				selected = -1;
		}

		public nint SelectedRow => selected;

		/// <summary>
		/// byExtendingSelection is ignored, so only one row is ever selected, unlike AppKit, which
		/// adds to a multiple selection.
		/// </summary>
		public void SelectRow(nint row, bool byExtendingSelection)
		{
			if (row == selected)
				return;
			selected = row;
			(Delegate as NSTableViewDelegate)?.SelectionDidChange(new NSNotification("NSTableViewSelectionDidChangeNotification", this));
		}

		public NSCell GetCell(nint column, nint row)
		{
			if (row < 0 || row >= rows.Count || column < 0 || column >= columns.Count)
				return null;
			return new NSCell { StringValue = rows[(int)row][(int)column]?.ToString() ?? "" };
		}
	}

	public class NSCell : NSObject
	{
		internal NSControl control;
		internal bool enabled = true;

		internal NSCell() { }

		public string StringValue { get; internal set; } = "";

		public NSFont Font => NSFont.SystemFont;

		public bool Enabled
		{
			set
			{
				enabled = value;
				if (control != null && control.cell == this)
					control.Enabled = value;
			}
		}

		public NSCellStateValue State { get; set; }
	}

	public class NSActionCell : NSCell
	{
		internal NSActionCell() { }

		public event EventHandler Activated;

		internal void RaiseActivated() => Activated?.Invoke(this, EventArgs.Empty);
	}

	public class NSButtonCell : NSActionCell
	{
		internal NSButtonCell() { }
		public bool ImageDimsWhenDisabled { internal get; set; }
	}

	public class NSSegmentedCell : NSActionCell
	{
		internal readonly HashSet<nint> disabled = new HashSet<nint>();

		internal NSSegmentedCell() { }

		public void SetEnabled(bool enabled, nint segment)
		{
			if (enabled)
				disabled.Remove(segment);
			else
				disabled.Add(segment);
		}
	}

	public class NSImage : NSObject
	{
		internal readonly string Name;

		NSImage(string name) { Name = name; }

		/// <summary>
		/// Only a file of exactly that name under the bundle's Resources folder is found. AppKit
		/// also matches names without an extension and named system images.
		/// </summary>
		public static NSImage ImageNamed(string name) =>
			name != null && File.Exists(Path.Combine(NSBundle.MainBundle.BundlePath, "Resources", name)) ? new NSImage(name) : null;

		public override string Description => "image " + Name;
	}

	public class NSColor : NSObject
	{
		internal readonly NSImage PatternImage;

		NSColor(NSImage image) { PatternImage = image; }

		public static NSColor FromPatternImage(NSImage image) => new NSColor(image);
	}

	public class NSFont : NSObject
	{
		internal static readonly NSFont SystemFont = new NSFont();

		NSFont() { }
	}

	public class NSStringAttributes : NSObject
	{
		public NSStringAttributes() { }
		public NSFont Font { internal get; set; }
	}

	public class NSStringDrawingContext : NSObject
	{
		internal NSStringDrawingContext() { }
	}

	public static class NSExtendedStringDrawing
	{
		// A fixed character width of 7 and line height of 17 points: there is no text layout here.
		public static CGRect GetBoundingRect(this NSString This, CGSize size, NSStringDrawingOptions options, NSStringAttributes attributes, NSStringDrawingContext context)
		{
			var lines = This.ToString().Split('\n');
			return new CGRect(0, 0, lines.Max(l => l.Length) * 7, lines.Length * 17);
		}
	}
}

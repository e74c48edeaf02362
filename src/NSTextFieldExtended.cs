/*
 * Text field that handles Command shortcuts itself. Cut, copy, paste, undo, select all and
 * Command-Shift redo are sent as the standard action selectors with no target, so AppKit delivers
 * them along the responder chain. It returns true so the key counts as handled; anything else goes
 * to the base implementation.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac
{
	[Register("NSTextFieldExtended")]
	public class NSTextFieldExtended : NSTextField
    {
        public NSTextFieldExtended(NativeHandle handle) : base(handle)
        {
        }

		public override bool PerformKeyEquivalent(NSEvent e)
		{
			if (e.Type == NSEventType.KeyDown)
			{
				// Lower-casing makes Caps Lock or Shift produce the same letter, so "Z" with
				// Command-Shift still matches "z".
				var inputChar = e.CharactersIgnoringModifiers.ToLower();
				// The mask keeps only the device-independent modifier bits, so left and right
				// Command give the same value.
				var modifierKey = (long)e.ModifierFlags & 0xFFFF0000;

				// Caps Lock is tolerated alongside Command, but any other extra modifier such as
				// Option fails both comparisons and falls through to the base.
				if (modifierKey == (long)NSEventModifierMask.CommandKeyMask || modifierKey == (long)(NSEventModifierMask.CommandKeyMask | NSEventModifierMask.AlphaShiftKeyMask))
				{
					switch (inputChar)
					{
						case "x":
							NSApplication.SharedApplication.SendAction(new Selector("cut:"), null, this);
							return true;

						case "c":
							NSApplication.SharedApplication.SendAction(new Selector("copy:"), null, this);
							return true;

						case "v":
							NSApplication.SharedApplication.SendAction(new Selector("paste:"), null, this);
							return true;

						case "z":
							NSApplication.SharedApplication.SendAction(new Selector("undo:"), null, this);
							return true;

						case "a":
							NSApplication.SharedApplication.SendAction(new Selector("selectAll:"), null, this);
							return true;
					}
				}
				else if (modifierKey == (long)(NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ShiftKeyMask) || modifierKey == (long)(NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ShiftKeyMask | NSEventModifierMask.AlphaShiftKeyMask))
				{
					switch (inputChar)
					{
						case "z":
							NSApplication.SharedApplication.SendAction(new Selector("redo:"), null, this);
							return true;
					}
				}
			}

			return base.PerformKeyEquivalent(e);
		}
    }
}

/*
 * Shows a window with a question and one to three buttons, and lets the caller await which button
 * was pressed. GetAnswer waits on an AutoResetEvent that is set either by a button action or by
 * the window closing. The buttons give 1, 2 or 3, while closing the window without a button leaves
 * the answer at 0.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using AppKit;
using Foundation;
using CoreGraphics;
using ObjCRuntime;

namespace Pha_Mac {

	[Register ("AskUserAsyncController")]
	public partial class AskUserAsyncController : NSWindowController {
		private AutoResetEvent ButtonPress;
		private string Title;
		private string Question;
		private NSAlertStyle Style;
		private string[] Buttons;
		private int Answer;

		public AskUserAsyncController (NativeHandle handle) : base (handle) {}

		[Export ("initWithCoder:")]
		public AskUserAsyncController (NSCoder coder) : base (coder) {}

		/// <summary>
		/// WaitOne blocks a thread-pool thread instead of the main thread, so the window stays
		/// responsive while the caller awaits.
		/// </summary>
		public async Task<int> GetAnswer()
		{
			// wait for user to press button before continuing
			await Task.Run<bool>(() => { return ButtonPress.WaitOne();});
			return Answer;
		}

		public AskUserAsyncController (string title, string question, NSAlertStyle style, string[] buttons)
		: base("AskUserAsync")
		{
			// Starting at 0 means a window closed without any button press yields 0.
			Answer = 0;
			ButtonPress = new AutoResetEvent(false);

			Title = title; Question = question; Style = style;
			// A null or empty button list falls back to a single Ok button, so Buttons always has
			// at least one entry.
			if (buttons == null || buttons.Length == 0)
			{
				Buttons = new string[]{"Ok"};
			}
			else
			{
				Buttons = buttons;
			}
		}

		public new AskUserAsync Window 
		{
			get { return (AskUserAsync)base.Window; }
		}

		public override void AwakeFromNib ()
		{
			this.Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
			this.Window.Title = this.Title;
			this.Window.WillClose += OnWillClose;

			this.txtQuestion.StringValue = this.Question;

			// setup the buttons
			var btnCount = (Buttons == null) ? 1 : Buttons.Length;
			btnButton1.Title = Buttons[0];
			CGRect cgRect1 = btnButton1.Frame;
			CGRect cgRect2 = btnButton2.Frame;
			CGRect cgRect3 = btnButton3.Frame;

			// Buttons are centred at k/(n+1) of the window width. For example, width 400 with two
			// buttons puts the centres at about 133 and 267. With more than three entries no case
			// matches, so the nib layout stays and only the first title is set.
			switch (btnCount) {
					case 1: 
						{
							btnButton1.Title = Buttons[0];
							btnButton1.SetFrameOrigin(new CGPoint((Window.Frame.Width/2) - (cgRect1.Width/2), cgRect1.Top));
							btnButton2.Hidden = true;
							btnButton3.Hidden = true;
							break;
						}
					case 2:
						{
							btnButton1.Title = Buttons[0];
							btnButton1.SetFrameOrigin(new CGPoint((Window.Frame.Width/3) - (cgRect1.Width/2), cgRect1.Top));

							btnButton2.Title = Buttons[1];
							btnButton2.SetFrameOrigin(new CGPoint((2 * Window.Frame.Width/3) - (cgRect2.Width/2), cgRect2.Top));
							btnButton3.Hidden = true;
							break;
						}
					case 3:
						{
							btnButton1.Title = Buttons[0];
							btnButton1.SetFrameOrigin(new CGPoint((Window.Frame.Width/4) - (cgRect1.Width/2), cgRect1.Top));

							btnButton2.Title = Buttons[1];
							btnButton2.SetFrameOrigin(new CGPoint((2 * Window.Frame.Width/4) - (cgRect2.Width/2), cgRect2.Top));

							btnButton3.Title = Buttons[2];
							btnButton3.SetFrameOrigin(new CGPoint((3 * Window.Frame.Width/4) - (cgRect3.Width/2), cgRect3.Top));
							break;
						}
				}
		}

		private void OnWillClose (object sender, EventArgs e)
		{
            ButtonPress.Set ();
		}

		private void Terminate (int answer)
		{
			// Answer is set before the event so the awaiting task reads the chosen value. Closing
			// the window then raises WillClose, which sets the event again.
			this.Answer = answer;
            ButtonPress.Set ();
			this.Window.Close ();
		}

		[Action ("actionButton1:")]
		void actionButton1 (Foundation.NSObject sender)
		{
			Terminate(1);
		}

		[Action ("actionButton2:")]
		void actionButton2 (Foundation.NSObject sender)
		{
			Terminate(2);
		}

		[Action ("actionButton3:")]
		void actionButton3 (Foundation.NSObject sender)
		{
			Terminate(3);
		}
	}
}

/*
 * A custom window that centres itself horizontally on the main screen when constructed, passes
 * each Update pass on to its controller's UpdateState, and can be dragged from any point of its
 * background. MouseDown records where the pointer went down in window coordinates. MouseDragged
 * then shifts the frame origin by how far the pointer has moved from that point, so it relies on a
 * MouseDown coming first.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac
{
    [Register("MainWindow")]
    public class MainWindow : NSWindow
    {
        /// <summary>
        /// Pointer position in window coordinates at the last mouse-down, which MouseDragged
        /// measures each drag step against.
        /// </summary>
        CGPoint draggingInitilaLocation = new CGPoint(0, 0);

        #region Constructors

        // Called when created from unmanaged code
        public MainWindow(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainWindow(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            // X is the screen's left edge plus half the spare width, e.g. a screen starting at 0
            // that is 1440 wide and a window 400 wide gives 0 + (1440 - 400) / 2 = 520.
            CGPoint loc = new CGPoint(NSScreen.MainScreen.Frame.Left + (NSScreen.MainScreen.Frame.Width - this.Frame.Width) / 2, 0);
            CascadeTopLeftFromPoint(loc);
        }

        public void AppClosing()
        {

        }

        #endregion

        public override void Update()
        {
            // The controller is absent until one is attached, and the cast assumes it is always a
            // MainWindowController.
            if (WindowController != null)
            {
                ((MainWindowController)WindowController).UpdateState();
            }

            base.Update();
        }

		public override void MouseDown(NSEvent theEvent)
        {
			this.draggingInitilaLocation.X = theEvent.LocationInWindow.X;
			this.draggingInitilaLocation.Y = theEvent.LocationInWindow.Y;

			base.MouseDown(theEvent);
		}

        public override void MouseDragged(NSEvent theEvent)
        {
            // The pointer location is relative to the window, which moves with the drag, so each
            // event's offset from the initial point is one step: frame X 100, down at 50, pointer
            // now at 60 gives 100 - (50 - 60) = 110.
            var pt = new CGPoint(Frame.X - (this.draggingInitilaLocation.X - theEvent.LocationInWindow.X),
                Frame.Y - (this.draggingInitilaLocation.Y - theEvent.LocationInWindow.Y));
            SetFrameOrigin(pt);

            base.MouseDragged(theEvent);
        }

        void ReleaseDesignerOutlets()
        {
        }
	}
}
